/*
 * Startup wiring for the desktop app. Settings are loaded once, and language, text resources,
 * cursors and theme are set from them before any window exists. Under a classic desktop lifetime,
 * two audio archives are pruned in the background, the audio output is opened, and the main window
 * gets a view model built from the store, settings, engine and audio outcome. If audio fails,
 * startup continues with a null engine and the error message.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using System;
using SELVIMEX.App.Services;
using SELVIMEX.App.ViewModels;
using SELVIMEX.App.Views;
using SELVIMEX.Audio;
using SELVIMEX.Core;
using SELVIMEX.Core.Settings;

namespace SELVIMEX.App;

public class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // testi e cursori registrati prima di creare la finestra (i dati vecchi li sposta Program.Main)
        var store = new SettingsStore(AppPaths.SettingsPath);
        // This single settings instance goes to the view model together with its store.
        var settings = store.Load();
        SELVIMEX.Core.I18n.L.Init(settings.Language);
        SELVIMEX.App.TestiLibrerie.Usa(this);
        SELVIMEX.App.Views.Cursori.Registra();
        ApplicaTema(settings.Theme);
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // pulizia degli archivi audio all'avvio
            System.Threading.Tasks.Task.Run(() => new SELVIMEX.Core.Audio.ArchivioAudio(AppPaths.AudioDir, null).Pulisci(TimeSpan.FromDays(60)));
            // Fire-and-forget: startup does not wait for either prune, which uses a 60-day age
            // limit.
            System.Threading.Tasks.Task.Run(() => new SELVIMEX.Core.Audio.ArchivioAudio(AppPaths.ElaboratiDir, null).Pulisci(TimeSpan.FromDays(60)));
            // uscita audio dalle impostazioni: non blocca l'avvio se non si apre
            var (motore, esitoAudio) = ApriAudio(settings.UscitaAudio);
            // The exit handler is attached only when an engine opened, so there is nothing to
            // dispose otherwise.
            if (motore != null)
                desktop.Exit += (_, _) => motore.Dispose();
            var window = new MainWindow();
            var vm = new MainWindowViewModel(store, settings, new Dialoghi(window), motore, esitoAudio, null);
            window.DataContext = vm;
            desktop.MainWindow = window;
            // avviato via file: quel progetto lo apre la finestra stessa (MainWindow.OnOpened)
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Returns either the started engine with the output name, or null with the exception message.
    /// </summary>
    static (SELVIMEX.Audio.Riproduttore? Motore, string Esito) ApriAudio(string scelta)
    {
        IUscitaAudio? uscita = null;
        SELVIMEX.Audio.Riproduttore? motore = null;
        try
        {
            var (u, nome) = SELVIMEX.Audio.UsciteAudio.Apri(scelta);
            uscita = u;
            motore = new SELVIMEX.Audio.Riproduttore(uscita);
            motore.Avvia();
            SELVIMEX.Core.Registro.Scrivi("Uscita audio: " + nome);
            return (motore, nome);
        }
        catch (Exception ex)
        {
            // If the constructor or Apri threw, motore is null here, so only uscita needs
            // disposing.
            motore?.Dispose();
            if (motore == null) uscita?.Dispose();   // se il Riproduttore esiste è lui il proprietario
            SELVIMEX.Core.Registro.Scrivi("Audio non disponibile", ex);
            return (null, ex.Message);   // niente audio
        }
    }

    public static void ApplicaTema(string theme)
    {
        if (Avalonia.Application.Current == null) return;   // a runtime, globale
        // Unknown or null values fall back to Dark, while "system" follows the OS.
        Avalonia.Application.Current.RequestedThemeVariant =
            theme switch { "light" => Avalonia.Styling.ThemeVariant.Light,
                           "system" => Avalonia.Styling.ThemeVariant.Default,
                           _ => Avalonia.Styling.ThemeVariant.Dark };
    }
}
