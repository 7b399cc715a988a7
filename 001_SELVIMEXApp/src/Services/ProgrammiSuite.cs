using SELVIMEX.Core.I18n;
using Microsoft.Win32;

namespace SELVIMEX.App.Services;

/// <summary>Un programma della suite di Ixletia's Karaoke Studio.</summary>
public sealed record ProgrammaSuite(string Nome, string AppId, string[] Exe, string Pagina, string[] Estensioni)
{
    /// <summary>Se la suite lo apre (nessuna scelta per le estensioni vuole dire: sempre).</summary>
    public bool Apre(string file) => Estensioni.Length == 0 || Estensioni.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase);

    /// <summary>La pagina per installarlo.</summary>
    public string Indirizzo => "https://" + ProgrammiSuite.Sito + "/" + Pagina;
}

/// <summary>I programmi della suite: li apriamo noi, quando serve lui.</summary>
public static class ProgrammiSuite
{
    /// <summary>
    /// Host of the pages built by Indirizzo.
    /// </summary>
    public const string Sito = "karaoke-suite.example";

    /// <summary>Il primo programma della suite che apre il file per modificarlo (null se nessuno).</summary>
    public static ProgrammaSuite? PerModificare(string file) =>
        new[] { Creator, EditorMidi }.FirstOrDefault(p => p.Apre(file));

    /// <summary>
    /// An empty extension list means Apre accepts any file.
    /// </summary>
    public static readonly ProgrammaSuite Player =
        new("Ixletia Karaoke Player", "{5BAA63CA-5B0F-4495-933C-709224D6DB17}",
            new[] { "IxletiaKaraokePlayer.exe" }, "player.html", []);

    /// <summary>
    /// Exe candidates are tried in order, so the first one present under the install folder wins.
    /// </summary>
    public static readonly ProgrammaSuite Creator =
        new("Ixletia Karaoke Creator", "{6F1C3A52-8E4B-4D7A-9C21-5B0E7D3F9A18}",
            new[] { @"app\IxletiaKaraokeCreator.exe", @"app\IxletiaKaraokeStudio.exe" }, "creator.html",
            [".mp3"]);

    public static readonly ProgrammaSuite EditorMidi =
        new("Ixletia Midi Editor", "{C3E6216A-E88B-4EBF-8EA4-1B20F2DBC023}",
            new[] { "IxletiaMidiEditor.exe" }, "editor.html", [".mid", ".midi", ".kar", ".rmi"]);

    /// <summary>Il percorso dell'eseguibile, da come è installato (null se non c'è).</summary>
    public static string? Percorso(ProgrammaSuite programma)
    {
        if (!OperatingSystem.IsWindows()) return null;

        // The uninstaller key is the AppId followed by "_is1"; the per-user hive is checked before
        // the machine-wide one.
        var sottochiave = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + programma.AppId + "_is1";
        foreach (var radice in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            using var chiave = radice.OpenSubKey(sottochiave);
            // A key without a string InstallLocation is skipped, and the search goes on to the
            // next hive.
            if (chiave?.GetValue("InstallLocation") is not string cartella) continue;

            var exe = programma.Exe.Select(e => Path.Combine(cartella, e)).FirstOrDefault(File.Exists);
            if (exe is not null) return exe;
        }
        return null;
    }
}
