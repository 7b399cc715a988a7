using NAudio.MediaFoundation;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace SELVIMEX.Audio;

// Scrive un MP3 dal WAV passando per i campioni, non lasciando a MF di
// leggersi le intestazioni del WAV. I WAV che non sono a 44,1 o 48 kHz si
// ricampionano a 48 kHz prima della codifica.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class CodificatoreWindows
{
    public static void Mp3(string wav, string mp3)
    {
        var tmp = Path.ChangeExtension(mp3, ".tmp.mp3");

        try
        {
            MediaFoundationApi.Startup();
            using var r = new WaveFileReader(wav);
            // 320_000 bits per second, the same 320 kbps as the LAME path; samples are turned into
            // 16-bit PCM for the encoder.
            MediaFoundationEncoder.EncodeToMp3(new SampleToWaveProvider16(Sorgente(r)), tmp, 320_000);
            File.Move(tmp, mp3, true);
        }
        catch (Exception x) when (x is System.Runtime.InteropServices.COMException
                                  or InvalidOperationException or ArgumentException)
        {
            Elimina(tmp);
            throw new NotSupportedException(x.Message, x);
        }
        catch
        {
            Elimina(tmp);
            throw;
        }
    }

    private static ISampleProvider Sorgente(WaveFileReader r)
    {
        var s = r.ToSampleProvider();
        // Only 44,100 and 48,000 Hz pass through unchanged; e.g. 96 kHz or 22,050 Hz become 48
        // kHz.
        return s.WaveFormat.SampleRate is 44_100 or 48_000 ? s : new WdlResamplingSampleProvider(s, 48_000);
    }

    private static void Elimina(string f)
    {
        try { File.Delete(f); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
