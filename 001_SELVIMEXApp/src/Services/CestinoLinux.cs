using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace SELVIMEX.App.Services;

/// <summary>
/// Il cestino freedesktop per Linux: prima `gio trash`, altrimenti lo spostamento
/// secondo la specifica XDG Trash.
/// </summary>
public static class CestinoLinux
{
    /// <summary>
    /// Sposta nel cestino un file o una cartella; se non esiste non fa nulla.
    /// </summary>
    public static async Task Sposta(string percorso)
    {
        // The trailing slash is trimmed so that GetFileName of a folder path returns the folder's
        // name, not an empty string.
        percorso = Path.GetFullPath(percorso).TrimEnd('/');
        if (!Directory.Exists(percorso) && !File.Exists(percorso))
        {
            return;
        }

        // The manual fallback runs only if gio is missing, fails, or leaves the item in place.
        if (await ConGio(percorso))
        {
            return;
        }

        NelCestinoDellUtente(percorso, CartellaCestino());
    }

    private static async Task<bool> ConGio(string percorso)
    {
        try
        {
            // `gio` scrive nel cestino secondo la specifica, allo stesso modo del file manager.
            var ps = new ProcessStartInfo("gio") { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
            ps.ArgumentList.Add("trash");
            // The "--" marker keeps a path that starts with '-' from being read as an option.
            ps.ArgumentList.Add("--");
            ps.ArgumentList.Add(percorso);
            using var p = Process.Start(ps);
            if (p == null)
            {
                return false;
            }
            await p.WaitForExitAsync();
            // A zero exit code alone is not enough. The item must also be gone from its old place.
            return p.ExitCode == 0 && !Directory.Exists(percorso) && !File.Exists(percorso);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // `gio` non è installato.
            return false;
        }
    }

    public static string CartellaCestino()
    {
        var dati = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // A relative XDG_DATA_HOME is ignored just like an unset one, and ~/.local/share is used
        // instead.
        if (string.IsNullOrEmpty(dati) || !Path.IsPathRooted(dati))
        {
            dati = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        }

        return Path.Combine(dati, "Trash");
    }

    /// <summary>
    /// La specifica XDG Trash: il file vero nella cartella `files`, e accanto in `info`
    /// il suo .trashinfo con percorso e data; in caso di omonimi si aggiunge `.N` al nome.
    /// Il percorso nel .trashinfo va codificato in percentuale (UTF-8), e la data è
    /// l'ora locale senza fuso.
    /// </summary>
    public static void NelCestinoDellUtente(string percorso, string cestino)
    {
        var files = Directory.CreateDirectory(Path.Combine(cestino, "files")).FullName;
        var info = Directory.CreateDirectory(Path.Combine(cestino, "info")).FullName;
        var nome = Path.GetFileName(percorso);
        var chiave = nome;
        FileStream trashinfo = null!;
        int numero;
        // A free name is looked for with a numbered suffix. If "song.mp3" is taken, the next tries
        // are "song.2.mp3", "song.3.mp3" and so on, up to a cap of 10000.
        for (numero = 2; trashinfo == null; numero++)
        {
            // Il .trashinfo creato in esclusiva riserva il nome.
            var destinazione = Path.Combine(files, chiave);
            if (!File.Exists(destinazione) && !Directory.Exists(destinazione))
            {
                try
                {
                    // CreateNew fails if the file already exists, so creating the .trashinfo also
                    // reserves the name against other processes.
                    trashinfo = new FileStream(Path.Combine(info, chiave + ".trashinfo"), FileMode.CreateNew, FileAccess.Write);
                }
                catch (IOException) when (File.Exists(Path.Combine(info, chiave + ".trashinfo")))
                {
                    // Un .trashinfo omonimo esiste già: si riprova col suffisso.
                }
            }

            if (trashinfo == null)
            {
                chiave = $"{Path.GetFileNameWithoutExtension(nome)}.{numero}{Path.GetExtension(nome)}";
            }
            if (numero > 10000) throw new IOException("Cestino: nessun nome libero per " + nome);
        }

        var percorsoTrashinfo = Path.Combine(info, chiave + ".trashinfo");
        // The .trashinfo is written and closed before the item is moved.
        using (trashinfo)
        {
            var dati = new StringBuilder()
                .Append("[Trash Info]\n")
                .Append("Path=").Append(Codifica(percorso)).Append('\n')
                .Append("DeletionDate=").Append(DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture)).Append('\n');
            var contenuto = Encoding.UTF8.GetBytes(dati.ToString());
            trashinfo.Write(contenuto);
        }

        try
        {
            var dest = Path.Combine(files, chiave);
            if (Directory.Exists(percorso))
            {
                Directory.Move(percorso, dest);
            }
            else
            {
                File.Move(percorso, dest);
            }
        }
        catch
        {
            // A failed move would leave an entry with no file behind it, so that entry is removed
            // before the error is rethrown.
            File.Delete(percorsoTrashinfo); // Si toglie anche il .trashinfo orfano se lo spostamento non riesce.
            throw;
        }
    }

    /// <summary>Codifica percentuale del percorso per il .trashinfo (Path=): UTF-8, separatori di percorso lasciati.</summary>
    internal static string Codifica(string percorso)
        => string.Join('/', percorso.Split('/').Select(Uri.EscapeDataString));
}
