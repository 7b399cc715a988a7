/*
 * Builds the real main window on Avalonia's headless test platform and checks it as a user would
 * meet it. It covers the welcome view without binding warnings, the right view behind each lower
 * tab, and theme and language changes. Those changes must apply at once and be saved to the
 * settings file. Apri and Chiudi frame every test, and the theme and language tests set their
 * values back at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Logging;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SELVIMEX.App.ViewModels;
using SELVIMEX.App.Views;
using SELVIMEX.Core;
using SELVIMEX.Core.I18n;
using SELVIMEX.Core.Settings;
using SELVIMEX.Core.Viste;

namespace SELVIMEX.Tests;

/// <summary>La finestra principale, le viste dei pannelli, il tema e la lingua.</summary>
public class FinestraTests
{
    /// <summary>Come App.axaml.cs: impostazioni dal file, nessun motore audio, un IDialoghi senza finestre.</summary>
    private static (MainWindow Finestra, MainWindowViewModel Vm) Apri()
    {
        var store = new SettingsStore(AppPaths.SettingsPath);
        var finestra = new MainWindow();
        var vm = new MainWindowViewModel(store, store.Load(), new DialoghiDiProva(), null, "audio non disponibile", null);
        finestra.DataContext = vm;
        finestra.Show();
        // RunJobs runs the queued UI-thread work, so bindings and layout have settled before
        // anything is checked.
        Dispatcher.UIThread.RunJobs();
        return (finestra, vm);
    }

    private static void Chiudi(MainWindow finestra, MainWindowViewModel vm)
    {
        finestra.Close();
        vm.Dispose();
    }

    /// <summary>Raccoglie gli avvisi dei legami (Binding) scritti nel registro di Avalonia.</summary>
    private sealed class RegistroLegami : ILogSink
    {
        public List<string> Errori { get; } = new();
        /// <summary>
        /// Only warnings and errors from the Binding area pass, so no other log traffic lands in
        /// Errori.
        /// </summary>
        public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning && area == LogArea.Binding;
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) => Log(level, area, source, messageTemplate, []);
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
        {
            // Each entry records the source, the message template and its values, which is enough
            // to tell which binding failed.
            if (IsEnabled(level, area)) Errori.Add($"{source}: {messageTemplate} [{string.Join(", ", propertyValues)}]");
        }
    }

    [AvaloniaFact]
    public void LaFinestraSiApreSulBenvenutoSenzaErroriDiLegame()
    {
        var registro = new RegistroLegami();
        // Logger.Sink is static and shared, so the previous sink is kept and put back in finally,
        // even when an assertion fails.
        var prima = Logger.Sink;
        Logger.Sink = registro;
        try
        {
            var (finestra, vm) = Apri();
            Assert.True(finestra.IsVisible);
            Assert.True(vm.InBenvenuto);
            Assert.True(finestra.GetVisualDescendants().OfType<BenvenutoView>().Single().IsEffectivelyVisible);
            // Closing before the check means warnings raised while closing are counted too.
            Chiudi(finestra, vm);
            Assert.Empty(registro.Errori);
        }
        finally { Logger.Sink = prima; }
    }

    [AvaloniaFact]
    public void OgniPannelloMostraLaSuaVista()
    {
        var (finestra, vm) = Apri();
        // Maps each pane's view model type to the view its content template must produce.
        var attese = new Dictionary<Type, Type>
        {
            [typeof(TracceViewModel)] = typeof(TracceView),
            [typeof(MixerViewModel)] = typeof(MixerView),
            [typeof(EffettiViewModel)] = typeof(EffettiView),
            [typeof(RigheViewModel)] = typeof(RigheView),
            [typeof(ProveViewModel)] = typeof(ProveView),
            [typeof(MasterViewModel)] = typeof(MasterView),
        };
        // Le schede in basso della finestra: titolo e contenuto dai loro modelli.
        var schede = finestra.GetLogicalDescendants().OfType<TabControl>().Single(t => t.Classes.Contains("Sotto"));
        Assert.Equal(vm.PannelliSotto, schede.ItemsSource!.Cast<PannelloVista>());
        // A pane with no content, added after the real ones, covers the other branch: it must show
        // its TestoFase text.
        var segnaposto = new PannelloVista(ElencoViste.Master, null);
        foreach (var p in vm.Pannelli.Append(segnaposto))
        {
            // Both templates are built by hand and placed in a shown window, so the test sees
            // exactly what each template yields for that pane.
            var titolo = Assert.IsType<TextBlock>(schede.ItemTemplate!.Build(p));
            var contenuto = schede.ContentTemplate!.Build(p)!;
            var prova = new Window { DataContext = p, Content = new StackPanel { Children = { titolo, contenuto } } };
            prova.Show();
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(p.Title, titolo.Text);
            var visti = prova.GetVisualDescendants().ToList();
            // With content, exactly one control of the expected view type must exist and carry
            // that view model as its DataContext.
            if (p.Contenuto is { } c)
                Assert.Single(visti, v => v.GetType() == attese[c.GetType()] && ((Control)v).DataContext == c);
            else
                Assert.Contains(visti.OfType<TextBlock>(), t => t.Text == p.TestoFase && t.IsEffectivelyVisible);
            prova.Close();
        }
        Chiudi(finestra, vm);
    }

    [AvaloniaFact]
    public void IlTemaCambiaSubito()
    {
        var (finestra, vm) = Apri();
        // Each theme change must switch ActualThemeVariant and the background brush colour, and
        // the choice is written to the settings file.
        vm.ScegliTemaCommand.Execute("dark");
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(ThemeVariant.Dark, finestra.ActualThemeVariant);
        var scuro = ((ISolidColorBrush)finestra.Background!).Color;

        vm.ScegliTemaCommand.Execute("light");
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(ThemeVariant.Light, finestra.ActualThemeVariant);
        Assert.NotEqual(scuro, ((ISolidColorBrush)finestra.Background!).Color);
        Assert.Equal("light", new SettingsStore(AppPaths.SettingsPath).Load().Theme);

        vm.ScegliTemaCommand.Execute("dark");
        Chiudi(finestra, vm);
    }

    [AvaloniaFact]
    public void LaLinguaCambiaSubito()
    {
        var (finestra, vm) = Apri();
        // The starting language is kept so that finally can restore it, since the choice is saved
        // to the settings file, as the last assertion shows.
        var iniziale = L.CurrentCode;
        try
        {
            // I testi delle viste in XAML e i titoli dei pannelli seguono la lingua.
            var benvenuto = finestra.GetVisualDescendants().OfType<BenvenutoView>().Single();
            string[] Testi() => [.. benvenuto.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "")];
            PannelloVista Righe() => vm.PannelliSotto.Single(p => p.Vista == ElencoViste.Righe);
            vm.ScegliLinguaCommand.Execute("it");
            Dispatcher.UIThread.RunJobs();
            Assert.Contains("Nuovo progetto", Testi());
            Assert.Equal("Righe del testo", Righe().Title);

            vm.ScegliLinguaCommand.Execute("en");
            Dispatcher.UIThread.RunJobs();
            Assert.Contains("New project", Testi());
            // After switching to English, no Italian text may remain in the welcome view.
            Assert.DoesNotContain("Nuovo progetto", Testi());
            Assert.Equal("Lyric lines", Righe().Title);
            Assert.Equal("en", new SettingsStore(AppPaths.SettingsPath).Load().Language);
        }
        finally
        {
            vm.ScegliLinguaCommand.Execute(iniziale);
            Chiudi(finestra, vm);
        }
    }
}
