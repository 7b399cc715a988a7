using SELVIMEX.Core.Audio;
using NAudio.Wave;

namespace SELVIMEX.Audio;

// Il decodificatore di Linux e macOS: mp3 e aiff, non wma.
//
// AIFF lo legge NAudio, compreso AIFC: era già nei riferimenti.
//
// MP3 si passa per NLayer, scritto in C#: in NuGet c'è, e così il plugin
// resta un'unica distribuzione.
public sealed class DecodificatoreLibero : IDecodificatore
{
    public void Decodifica(string sorgente, string destinazione, CancellationToken annulla)
    {
        // Lowercased, so "Song.MP3" and "x.AIFF" match the cases below.
        string est = Path.GetExtension(sorgente).ToLowerInvariant();
        try
        {
            switch (est)
            {
                case ".mp3":
                    Mp3(sorgente, destinazione, annulla);
                    break;

                case ".aif" or ".aiff" or ".aifc":
                    Aiff(sorgente, destinazione, annulla);
                    break;

                default:
                    throw new NotSupportedException(Path.GetFileName(sorgente)
                        + ": per ora su questo sistema si leggono solo WAV, MP3 e AIFF.");
            }
        }
        catch (Exception x) when (x is not NotSupportedException
                                    and not OperationCanceledException
                                    and not FileNotFoundException
                                    and not DirectoryNotFoundException
                                    and not UnauthorizedAccessException)
        {
            throw new NotSupportedException(
                Path.GetFileName(sorgente) + ": file che non si sa leggere (" + x.Message + ").", x);
        }
    }

    private static void Mp3(string sorgente, string destinazione, CancellationToken annulla)
    {
        using var file = new NLayer.MpegFile(sorgente);
        int canali = file.Channels;
        int rate = file.SampleRate;

        // Checked before sizing the buffer, which for 44,100 Hz stereo is 4,410 × 2 = 8,820
        // floats, a tenth of a second.
        if (canali is < 1 or > 2 || rate <= 0)
            throw new NotSupportedException(Path.GetFileName(sorgente) + ": non è un MP3.");

        // Un decimo di secondo per volta, senza tenere il brano in memoria.
        var buffer = new float[rate / 10 * canali];
        // Counts samples actually written; it stays zero if no whole frame was decoded.
        long tot = 0;

        using var w = new ScrittoreWav(destinazione, rate, canali, FormatoWav.Float32);
        int n;
        while ((n = file.ReadSamples(buffer, 0, buffer.Length)) > 0)
        {
            annulla.ThrowIfCancellationRequested();

            // Il pavimento sui multipli del numero di canali, come su
            // Windows: il resto di una lettura parziale non si vede.
            int letti = n - (n % canali);
            w.Scrivi(buffer.AsSpan(0, letti));
            tot += letti;
        }

        // A file that opens but yields no samples is rejected rather than leaving an empty WAV.
        if (tot == 0)
            throw new NotSupportedException(Path.GetFileName(sorgente) + ": non è un MP3.");
    }

    private static void Aiff(string sorgente, string destinazione, CancellationToken annulla)
    {
        using var r    = new AiffFileReader(sorgente);
        var provider   = r.ToSampleProvider();
        var f          = provider.WaveFormat;
        int ch         = f.Channels;

        using var w = new ScrittoreWav(destinazione, f.SampleRate, ch, FormatoWav.Float32);

        // A tenth of a second: at 48,000 Hz stereo, 4,800 × 2 = 9,600 floats.
        var buffer = new float[f.SampleRate / 10 * ch];
        int n;
        while ((n = provider.Read(buffer, 0, buffer.Length)) > 0)
        {
            annulla.ThrowIfCancellationRequested();
            // A trailing partial frame is dropped so the WAV stays aligned on whole frames.
            w.Scrivi(buffer.AsSpan(0, n - (n % ch)));
        }
    }
}
