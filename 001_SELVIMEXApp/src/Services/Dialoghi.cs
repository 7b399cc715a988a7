/*
 * Implements the app's dialogs and system actions on top of one owner window. File and folder
 * pickers use its StorageProvider, and folders and web pages open through its Launcher. Suite
 * programs start as processes, and items go to the platform's recycle bin. Questions, notices and
 * text input appear in modal windows over the owner. ApriCon reports a failed start through
 * Avvisa, and when no executable is found it asks through Chiedi whether to open the download
 * page.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using SELVIMEX.App.Views;
using SELVIMEX.Core;
using SELVIMEX.Core.Audio;
using SELVIMEX.Core.I18n;
namespace SELVIMEX.App.Services;

/// <summary>Finestre e selettori, sopra la finestra principale.</summary>
public sealed class Dialoghi : IDialoghi
{
    private readonly Window _finestra;

    public Dialoghi(Window owner) => _finestra = owner;

    public async Task<string?> ScegliCartella()
    {
        var cartelle = await _finestra.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = L.T("Apri una registrazione"),
            AllowMultiple = false,
        });
        // A cancelled picker yields an empty list, hence null; a chosen item with no local
        // file-system path also gives null.
        return cartelle.Count > 0 ? cartelle[0].TryGetLocalPath() : null;
    }

    public async Task<string?> ScegliBrano()
    {
        var file = await _finestra.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = L.T("Il file del brano cantato"),
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType(L.T("Brani karaoke"))
                {
                    Patterns = ["*.kar", "*.mid", "*.midi", "*.rmi", "*.kfn", "*.mkf", "*.mp3", "*.lrc"]
                },
                FilePickerFileTypes.All
            ]
        });
        return file.Count > 0 ? file[0].TryGetLocalPath() : null;
    }

    public async Task<string?> ScegliRiferimento()
    {
        var file = await _finestra.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = L.T("Il brano di riferimento"),
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType(L.T("File audio"))
                {
                    // Each extension from FormatiAudio.Estensioni gets a leading asterisk, so an
                    // entry such as ".wav" becomes "*.wav".
                    Patterns = [.. FormatiAudio.Estensioni.Select(e => "*" + e)]
                },
                FilePickerFileTypes.All
            ]
        });
        return file.Count > 0 ? file[0].TryGetLocalPath() : null;
    }

    public async Task<IReadOnlyList<string>> ScegliAudio()
    {
        var file = await _finestra.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = L.T("Aggiungi file audio…"),
            AllowMultiple = true,
            FileTypeFilter =
            [
                new FilePickerFileType(L.T("File audio"))
                {
                    // Unlike the single-file pickers, this filter offers no "all files" choice.
                    Patterns = [.. FormatiAudio.Estensioni.Select(e => "*" + e)]
                }
            ]
        });
        // Items without a local path are dropped rather than returned as null, so the list can be
        // shorter than the selection and is empty on cancel.
        return [.. file.Select(f => f.TryGetLocalPath()).OfType<string>()];
    }

    public async Task ApriCartella(string cartella)
    {
        // A folder that does not exist is skipped silently instead of being handed to the
        // launcher.
        if (!Directory.Exists(cartella)) return;
        await _finestra.Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(cartella));
    }

    public async Task ApriCon(ProgrammaSuite programma, string file)
    {
        // Percorso gives null off Windows or when no installed executable is found; that case
        // falls through to the download question.
        var percorso = ProgrammiSuite.Percorso(programma);
        if (percorso is not null)
        {
            try
            {
                // ArgumentList passes the file as a single argument, so paths with spaces need no
                // quoting. The working directory is the program's own folder, and UseShellExecute
                // false starts the executable directly.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(percorso)
                {
                    ArgumentList = { file },
                    WorkingDirectory = Path.GetDirectoryName(percorso),
                    UseShellExecute = false
                });
            }
            catch (Exception e) { await Avvisa(e.Message); }
            // Returning here, even after a failed start, means the download question appears only
            // when no executable was found.
            return;
        }

        var scarica = await Chiedi(L.T("{0} non è installato su questo PC. Vuoi aprire la pagina da cui scaricarlo?", programma.Nome),
            L.T("Apri la pagina"));
        // Only Si opens the page; Chiedi got no second label, so the only other button is Annulla,
        // which does nothing.
        if (scarica == Risposta.Si) await _finestra.Launcher.LaunchUriAsync(new Uri(programma.Indirizzo));
    }

    public Task Cestina(string percorso)
    {
        // Linux and macOS use their own helpers; the macOS call is wrapped in a thread-pool task.
        if (OperatingSystem.IsLinux()) return CestinoLinux.Sposta(percorso);
        if (OperatingSystem.IsMacOS()) return Task.Run(() => CestinoMac.Sposta(percorso));
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException(L.T("Il cestino per ora c'è solo su Windows."));

        // On Windows, folders or files go to the recycle bin with only error dialogs shown, and a
        // path that no longer exists is skipped. This work runs synchronously, so the returned
        // task is already complete.
        if (Directory.Exists(percorso))
            Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(percorso,
                Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
        else if (File.Exists(percorso))
            Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(percorso,
                Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);

        return Task.CompletedTask;
    }

    public Task<Risposta> Chiedi(string testo, string si, string? no = null)
    {
        // Buttons are built in this order: Si, then No only when a label is given, then Annulla
        // every time. With no left null, the window shows two buttons.
        var bottoni = new List<(string Etichetta, Risposta Valore)> { (si, Risposta.Si) };
        if (no is not null) bottoni.Add((no, Risposta.No));
        bottoni.Add((L.T("Annulla"), Risposta.Annulla));
        return new DomandaWindow(testo, bottoni).ShowDialog<Risposta>(_finestra);
    }

    public Task Avvisa(string testo)
    {
        Registro.Scrivi("Avviso: " + testo);           // così le finestre di servizio restano anche nel registro
        // The single OK button maps to Si, but callers receive only a plain Task.
        return new DomandaWindow(testo, [(L.T("OK"), Risposta.Si)]).ShowDialog<Risposta>(_finestra);
    }

    public Task ApriIndirizzo(Uri indirizzo) => _finestra.Launcher.LaunchUriAsync(indirizzo);

    /// <summary>
    /// Passes the question and the current value to TestoWindow and returns the string it closes
    /// with.
    /// </summary>
    public Task<string?> ChiediTesto(string domanda, string valore) => new TestoWindow(domanda, valore).ShowDialog<string?>(_finestra);
}
