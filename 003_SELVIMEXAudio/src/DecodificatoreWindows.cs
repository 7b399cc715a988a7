using SELVIMEX.Core.Audio;
using NAudio.MediaFoundation;
using NAudio.Wave;

namespace SELVIMEX.Audio;

// Media Foundation legge i formati di Windows senza librerie; gli AIFF li
// legge NAudio.
//
// Le eccezioni di libreria diventano NotSupportedException: il controller
// le sa raccontare e passa al file successivo, e risparmia all'utente la
// traccia di diagnostica.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class DecodificatoreWindows : IDecodificatore
{
    public void Decodifica(string sorgente, string destinazione, CancellationToken annulla)
    {
        try
        {
            Scrivi(sorgente, destinazione, annulla);
        }
        catch (Exception x) when (x is System.Runtime.InteropServices.COMException
                                    or FormatException
                                    or InvalidOperationException
                                    or ArgumentException
                                    or EndOfStreamException
                                    or InvalidDataException)
        {
            throw new NotSupportedException(
                Path.GetFileName(sorgente) + ": formato che Windows non sa leggere (" + x.Message + ").", x);
        }
    }

    private static void Scrivi(string sorgente, string destinazione, CancellationToken annulla)
    {
        string est = Path.GetExtension(sorgente).ToLowerInvariant();
        // Only AIFF goes to NAudio, chosen by lowercased extension; every other extension, WAV
        // included, goes to Media Foundation.
        using WaveStream reader = est is ".aif" or ".aiff" or ".aifc"
            ? new AiffFileReader(sorgente)
            : new MediaFoundationReader(sorgente,
                new MediaFoundationReader.MediaFoundationReaderSettings
                {
                    // Campioni a virgola mobile, come il WAV che si scrive.
                    RequestFloatOutput = true
                });
        // If a constructor above throws, there is nothing to dispose and the exception goes to the
        // filter in Decodifica.
        var provider = reader.ToSampleProvider();
        var f        = provider.WaveFormat;
        int ch       = f.Channels;

        using var w = new ScrittoreWav(destinazione, f.SampleRate, ch, FormatoWav.Float32);

        // A tenth of a second per read: at 44,100 Hz stereo, 4,410 × 2 = 8,820 floats.
        var buffer = new float[f.SampleRate / 10 * ch];
        int n;
        while ((n = provider.Read(buffer, 0, buffer.Length)) > 0)
        {
            annulla.ThrowIfCancellationRequested();
            // A partial frame at the end of a read is dropped to keep the WAV on whole frames.
            w.Scrivi(buffer.AsSpan(0, n - (n % ch)));
        }
    }
}
