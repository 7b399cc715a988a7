namespace SELVIMEX.Core;

/// <summary>
/// Un registro delle cose non previste: le eccezioni che altrimenti sparirebbero
/// dentro al programma finiscono in un file dove ci si possa mettere il naso.
///
/// A ogni avvio il registro precedente diventa <c>.1</c>, quello prima <c>.2</c>,
/// e il più vecchio si cancella; oltre <see cref="Massimo"/> non si scrive più.
/// </summary>
public static class Registro
{
    /// <summary>
    /// Only the numbered backups use this name; the current file in F(0) is spelled out in full.
    /// </summary>
    private const string Nome = "LanviLix";

    /// <summary>Oltre questo non si scrive più: tenere tutto sarebbe un file lungo per sempre.</summary>
    public const long Massimo = 16L * 1024 * 1024;

    private static readonly System.Threading.Lock Chiave = new();
    private static System.IO.StreamWriter? _file;

    /// <summary>Dove sta il file: per far arrivare l'utente al punto giusto.</summary>
    public static string? Percorso { get; private set; }

    /// <summary>
    /// Apre il registro. A ogni avvio i registri precedenti vengono messi da parte
    /// con un numero: così un errore vecchio non viene coperto dall'avvio dopo.
    /// </summary>
    public static void Avvia(string cartella)
    {
        // F(0) is the current log, F(1) and F(2) earlier runs: at most three files ever exist.
        string F(int n) => System.IO.Path.Combine(cartella, n == 0 ? "LanviLix.log" : $"{Nome}.{n}.log");

        lock (Chiave)
        {
            // Closing first releases the current file, which the Move below would otherwise find
            // still open.
            Ferma();
            try
            {
                System.IO.Directory.CreateDirectory(cartella);
                // File.Delete on a missing file does not throw, so a first run passes straight
                // through.
                System.IO.File.Delete(F(2));
                // Order matters: .1 moves to .2 before the current log takes .1, or the newer one
                // would be lost.
                if (System.IO.File.Exists(F(1)))
                    System.IO.File.Move(F(1), F(2));
                if (System.IO.File.Exists(F(0)))
                    System.IO.File.Move(F(0), F(1));
                _file = new System.IO.StreamWriter(
                    new System.IO.FileStream(F(0), System.IO.FileMode.Create, System.IO.FileAccess.Write,
                        System.IO.FileShare.Read))
                {
                    // Each line reaches disk at once, so a crash still leaves the lines written
                    // just before it.
                    AutoFlush = true,
                };
                Percorso = F(0);
            }
            catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException)
            {
                // niente registro stavolta non è un problema, peggio sarebbe
                // non poter aprire l'app
                _file = null;
                // Percorso goes null with the file, so nobody is pointed at a log that is not
                // being written.
                Percorso = null;
            }
        }
    }

    /// <summary>Una riga: l'ora e il testo.</summary>
    public static void Scrivi(string testo)
    {
        lock (Chiave)
        {
            // Past 16 MiB (16 × 1024 × 1024 bytes) further lines are dropped silently until the
            // next Avvia.
            if (_file is null || _file.BaseStream.Length >= Massimo) return;
            try
            {
                // The timestamp uses local time with milliseconds.
                _file.WriteLine($"{System.DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {testo}");
            }
            catch (System.IO.IOException) { }
        }
    }

    /// <summary>Un testo seguito da tutta l'eccezione, con il suo punto di caduta.</summary>
    public static void Scrivi(string testo, System.Exception e) => Scrivi($"{testo}: {e}");

    /// <summary>
    /// Safe to call more than once: after the first call _file is null and Dispose is skipped.
    /// </summary>
    public static void Ferma()
    {
        lock (Chiave)
        {
            _file?.Dispose();
            _file = null;
        }
    }
}
