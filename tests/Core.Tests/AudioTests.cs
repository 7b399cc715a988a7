/*
 * Tests ArchivioAudio, which returns a path the program can read as WAV: a WAV comes back as it
 * is, while any other file is decoded once into a cache file named after a content key from
 * ChiaveCache, and a failure leaves nothing in the cache. A fake decoder counts its calls, writes
 * a short stereo WAV and then throws when told to fail. Each test instance works in its own
 * temporary folder, removed on Dispose.
 */
using SELVIMEX.Core.Audio;

namespace SELVIMEX.Tests;

public sealed class AudioTests : IDisposable
{
    const int F = 44100;
    readonly string _dir = Directory.CreateTempSubdirectory("lanvilix-audio").FullName;
    string Cache => Path.Combine(_dir, "cache");

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Writes 0.1 s (4410 samples) of one constant value as a mono WAV.
    /// </summary>
    string Wav(string nome, float valore = 0.25f)
    {
        var p = Path.Combine(_dir, nome);
        using (var w = new ScrittoreWav(p, F, 1)) w.Scrivi(Enumerable.Repeat(valore, F / 10).ToArray());
        return p;
    }

    /// <summary>
    /// A short fixed byte sequence under the given name, which the archive must not take as a WAV.
    /// </summary>
    string NonWav(string nome)
    {
        var p = Path.Combine(_dir, nome);
        File.WriteAllBytes(p, [0xFF, 0xFB, 0x90, 0x00, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12]);
        return p;
    }

    /// <summary>Scrive un WAV al posto dell'audio, o getta come un decodificatore che non sa leggere.</summary>
    sealed class Decodificatore(bool riesce) : IDecodificatore
    {
        public int Chiamate;
        /// <summary>
        /// The WAV is written before the possible throw, so after a failure a partial output exists
        /// and the archive must remove it.
        /// </summary>
        public void Decodifica(string sorgente, string destinazione, CancellationToken annulla)
        {
            Chiamate++;
            using (var w = new ScrittoreWav(destinazione, F, 2)) w.Scrivi(new float[F / 5]);
            if (!riesce) throw new NotSupportedException(sorgente);
        }
    }

    [Fact]
    public void UnWavSiLeggeComE()
    {
        var wav = Wav("voce.wav");
        // A WAV is returned at its own path, and no cache folder is even created.
        Assert.Equal(wav, new ArchivioAudio(Cache, new Decodificatore(true)).Leggibile(wav, default));
        Assert.False(Directory.Exists(Cache));
    }

    [Fact]
    public void UnAltroFormatoSiDecodificaUnaVoltaSola()
    {
        var mp3 = NonWav("brano.mp3");
        var d = new Decodificatore(true);
        var archivio = new ArchivioAudio(Cache, d);
        var letto = archivio.Leggibile(mp3, default);
        // The second call returns the same path without decoding again, so Chiamate stays at 1.
        Assert.Equal(letto, archivio.Leggibile(mp3, default));
        Assert.Equal(1, d.Chiamate);
        // The cache file is named with ChiaveCache.Di of the source, passing 24, plus ".wav".
        Assert.Equal(Path.Combine(Cache, ChiaveCache.Di(mp3, 24) + ".wav"), letto);
        using var r = new LettoreWav(letto);
        // It reads with 2 channels, so it is the decoder's output and not the source.
        Assert.Equal(2, r.Canali);
    }

    [Fact]
    public void CioCheNonSiSaDecodificareSiRifiutaSenzaLasciareNulla()
    {
        var mp3 = NonWav("brano.mp3");
        // Both a missing decoder (null) and a failing one end in NotSupportedException.
        Assert.Throws<NotSupportedException>(() => new ArchivioAudio(Cache, null).Leggibile(mp3, default));
        Assert.Throws<NotSupportedException>(() => new ArchivioAudio(Cache, new Decodificatore(false)).Leggibile(mp3, default));
        // The cache folder may exist but must hold no files.
        Assert.Empty(Directory.GetFiles(Cache));
    }

    [Fact]
    public void LaChiaveSegueIlContenutoENonIlPercorso()
    {
        var a = Wav("a.wav");
        var b = Path.Combine(_dir, "b.wav");
        File.Copy(a, b);
        // A byte-for-byte copy gets the same key; rewriting b with 0.5 changes it.
        Assert.Equal(ChiaveCache.Di(a, 24), ChiaveCache.Di(b, 24));
        Wav("b.wav", 0.5f);
        Assert.NotEqual(ChiaveCache.Di(a, 24), ChiaveCache.Di(b, 24));
    }

    [Fact]
    public void PulisciTogliSoloIFileVecchi()
    {
        var vecchio = Wav("vecchio.wav");
        var nuovo = Wav("nuovo.wav");
        // 61 days old against a 60-day limit: only that file goes.
        File.SetLastWriteTimeUtc(vecchio, DateTime.UtcNow.AddDays(-61));
        new ArchivioAudio(_dir, null).Pulisci(TimeSpan.FromDays(60));
        Assert.False(File.Exists(vecchio));
        Assert.True(File.Exists(nuovo));
    }
}
