using Avalonia;
using Avalonia.Headless;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(SELVIMEX.Tests.TestApp))]
// The language and the theme are global: tests that read texts must not run beside one that changes them.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SELVIMEX.Tests;

/// <summary>
/// L'applicazione vera (App.axaml: stili, palette, modelli delle viste) su piattaforma headless.
/// I dati vanno in una cartella temporanea, non in quella dell'utente.
/// </summary>
public static class TestApp
{
    /// <summary>La cartella dei dati dei test (SELVIMEX_DATA_DIR).</summary>
    public static readonly string Dati =
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lanvilix-test-" + System.Environment.ProcessId);

    public static AppBuilder BuildAvaloniaApp()
    {
        System.IO.Directory.CreateDirectory(Dati);
        System.Environment.SetEnvironmentVariable("SELVIMEX_DATA_DIR", Dati);
        // Finiti i test la cartella se ne va; se qualcosa la tiene ancora, resta nella temporanea.
        System.AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { System.IO.Directory.Delete(Dati, true); }
            catch (System.IO.IOException) { }
        };
        // Il controllo degli aggiornamenti di oggi risulta fatto: le finestre aperte nei test non chiedono al sito.
        SELVIMEX.Core.Aggiornamenti.Annuncio.ÈOra(Dati);
        return AppBuilder.Configure<SELVIMEX.App.App>()
            .UseSkia()
            .WithInterFont()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }
}
