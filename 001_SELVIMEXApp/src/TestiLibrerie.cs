/*
 * Replaces the fixed texts of the built-in text-box context menu, scroll bars and managed file
 * chooser. It writes translations from L.T into the application's resources under the library's
 * own keys. Usa writes them once and adds a handler that rewrites them on every L.Changed. Calling
 * Usa twice adds a second handler, and then each change writes the texts twice.
 */
using SELVIMEX.Core.I18n;
namespace SELVIMEX.App;

/// <summary>I testi fissi delle librerie Avalonia: con la lingua giusta, anche se l'italiano non è tra gli incluse.</summary>
public static class TestiLibrerie
{
    /// <summary>
    /// The pairs are produced lazily, so L.T runs again on each enumeration and every Applica picks
    /// up the texts of the language in force at that moment.
    /// </summary>
    private static IEnumerable<(string Chiave, string Testo)> Testi()
    {
        // Il menu di click destro sulle caselle di testo.
        yield return ("StringTextFlyoutCutText", L.T("Taglia"));
        yield return ("StringTextFlyoutCopyText", L.T("Copia"));
        yield return ("StringTextFlyoutPasteText", L.T("Incolla"));

        // Le barre di scorrimento.
        yield return ("StringScrollBarScrollHere", L.T("Scorri qui"));
        yield return ("StringScrollBarTop", L.T("In cima"));
        yield return ("StringScrollBarBottom", L.T("In fondo"));
        yield return ("StringScrollBarPageUp", L.T("Pagina su"));
        yield return ("StringScrollBarPageDown", L.T("Pagina giù"));
        yield return ("StringScrollBarScrollUp", L.T("Scorri su"));
        yield return ("StringScrollBarScrollDown", L.T("Scorri giù"));
        yield return ("StringScrollBarLeftEdge", L.T("Bordo sinistro"));
        yield return ("StringScrollBarRightEdge", L.T("Bordo destro"));
        yield return ("StringScrollBarPageLeft", L.T("Pagina a sinistra"));
        yield return ("StringScrollBarPageRight", L.T("Pagina a destra"));
        yield return ("StringScrollBarScrollLeft", L.T("Scorri a sinistra"));
        yield return ("StringScrollBarScrollRight", L.T("Scorri a destra"));

        // L'apri-file integrato (Linux e Mac).
        yield return ("StringManagedFileChooserFileNamePlaceholder", L.T("Nome del file"));
        yield return ("StringManagedFileChooserShowHiddenFilesText", L.T("Mostra i file nascosti"));
        yield return ("StringManagedFileChooserOkText", L.T("OK"));
        yield return ("StringManagedFileChooserCancelText", L.T("Annulla"));
        yield return ("StringManagedFileChooserNameColumn", L.T("Nome"));
        yield return ("StringManagedFileChooserDateModifiedColumn", L.T("Ultima modifica"));
        yield return ("StringManagedFileChooserTypeColumn", L.T("Tipo"));
        yield return ("StringManagedFileChooserSizeColumn", L.T("Dimensione"));
        yield return ("StringManagedFileChooserOverwritePromptFileAlreadyExistsText", L.T("{0} esiste già. Vuoi sostituirlo?"));
        yield return ("StringManagedFileChooserOverwritePromptConfirmText", L.T("Sì"));
        yield return ("StringManagedFileChooserOverwritePromptCancelText", L.T("No"));
    }

    public static void Usa(Avalonia.Application app)
    {
        Applica(app);
        // The handler keeps app alive for as long as the subscription exists, and nothing here
        // removes it.
        L.Changed += () => Applica(app);    // a ogni cambio di lingua
    }

    public static void Applica(Avalonia.Application app)
    {
        // Setting through the indexer overwrites an entry with the same key, so repeated calls
        // replace the texts instead of adding duplicates.
        foreach (var (chiave, testo) in Testi()) app.Resources[chiave] = testo;
    }
}
