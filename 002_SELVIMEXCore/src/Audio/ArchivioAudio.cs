namespace SELVIMEX.Core.Audio;

/// <summary>
/// Cache dei file audio decodificati: ogni audio che non è un WAV leggibile si decodifica una volta
/// sola in un WAV della cartella, col nome dalla chiave di cache del suo contenuto.
/// </summary>
public sealed class ArchivioAudio
{
    private readonly IDecodificatore? _decodificatore;

    /// <summary>Senza decodificatore l'archivio sa solo fare pulizia e passare i WAV.</summary>
    public ArchivioAudio(string cartella, IDecodificatore? decodificatore)
    {
        Cartella = cartella;
        _decodificatore = decodificatore;
    }

    public string Cartella { get; }

    /// <summary>
    /// Un WAV che <see cref="LettoreWav"/> legge: il file stesso se lo è già, altrimenti la sua
    /// copia decodificata. NotSupportedException per ciò che non si sa decodificare.
    /// </summary>
    public string Leggibile(string file, CancellationToken annulla = default)
    {
        try
        {
            using (new LettoreWav(file)) return file;
        }
        catch (Exception e) when (e is InvalidDataException or NotSupportedException) { }

        if (_decodificatore is null)
            throw new NotSupportedException(Path.GetFileName(file) + ": non è un WAV che si sappia leggere.");
        var percorso = Path.Combine(Cartella, ChiaveCache.Di(file, 24) + ".wav");
        if (File.Exists(percorso)) return percorso;

        Directory.CreateDirectory(Cartella);
        // Decodificato in un file provvisorio e poi spostato: un WAV a metà non finisce mai in
        // cache. Il nome è unico perché lo stesso brano può arrivare da due lavori insieme.
        var temp = percorso + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            _decodificatore.Decodifica(file, temp, annulla);
            File.Move(temp, percorso, true);
        }
        catch
        {
            try { File.Delete(temp); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            throw;
        }
        return percorso;
    }

    /// <summary>Toglie i file della cartella non riscritti da più di <paramref name="eta"/>.</summary>
    public void Pulisci(TimeSpan eta)
    {
        if (!Directory.Exists(Cartella)) return;
        var limite = DateTime.UtcNow - eta;
        foreach (var file in Directory.EnumerateFiles(Cartella))
        {
            try
            {
                if (File.GetLastWriteTimeUtc(file) < limite) File.Delete(file);
            }
            // Un file in uso resta per la prossima volta.
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}
