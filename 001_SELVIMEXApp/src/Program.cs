using System;
using Avalonia;
using SELVIMEX.Core;
using SELVIMEX.App.Services;
using System.Threading.Tasks;

namespace SELVIMEX.App;

internal static class Program
{
    // Il punto d'ingresso dell'applicazione Avalonia.
    // Cattura anche eventi non gestiti e apre il registro attività (log).
    [STAThread]
    public static void Main(string[] args)
    {
        // Dati vecchi spostati prima che qualcosa legga (e così crei) la cartella nuova.
        AppPaths.SpostaDatiVecchi();
        // Registro attività: tiene traccia di avvio/chiusura ed errori.
        Registro.Avvia(AppPaths.LogDir);
        Registro.Scrivi($"LanviLix {Aggiornamenti.TestoAttuale}, {Environment.OSVersion}, .NET {Environment.Version}");

        // Cattura gli errori non gestiti e li scrive nel log.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Registro.Scrivi($"Errore non gestito: {e.ExceptionObject}");
        // Only fires when a faulted task is collected unobserved, so the entry may appear long
        // after the failure.
        TaskScheduler.UnobservedTaskException += (_, e) =>
            Registro.Scrivi("Errore in un'attività", e.Exception);

        try
        {
            // Blocks until the last window closes.
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            Registro.Scrivi("Il programma si è chiuso", ex);
            // Rethrowing keeps the crash visible to the runtime after it is logged; the finally
            // block still runs first, so the exit line and log shutdown happen either way.
            throw;
        }
        finally
        {
            Registro.Scrivi("Chiuso");
            Registro.Ferma();
        }
    }

    /// <summary>
    /// Also used by the Avalonia designer, so it must stay public and free of side effects.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
