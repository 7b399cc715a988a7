using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace SELVIMEX.Core.Audio;

/// <summary>
/// La chiave del contenuto di un file, per dare nome ai file delle cache: lo SHA-256 dei suoi byte
/// in esadecimale, tagliato alla lunghezza chiesta. Il percorso non conta: lo stesso audio copiato
/// altrove ritrova la sua cache.
/// </summary>
public static class ChiaveCache
{
    /// <summary>
    /// Le chiavi già calcolate, per percorso, lunghezza e ora di modifica del file: i chiamanti la
    /// chiedono a ogni giro del timer, e rileggere un brano intero ogni volta non si può.
    /// </summary>
    private static readonly ConcurrentDictionary<(string, long, DateTime), string> Calcolate = new();

    /// <summary>IOException o UnauthorizedAccessException se il file non si legge.</summary>
    public static string Di(string file, int lunghezza)
    {
        var info = new FileInfo(file);
        if (!info.Exists) throw new FileNotFoundException(null, file);
        var versione = (info.FullName, info.Length, info.LastWriteTimeUtc);
        if (!Calcolate.TryGetValue(versione, out var chiave))
        {
            using (var f = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024))
                chiave = Convert.ToHexString(SHA256.HashData(f));
            Calcolate[versione] = chiave;
        }
        return chiave[..Math.Min(lunghezza, chiave.Length)];
    }
}
