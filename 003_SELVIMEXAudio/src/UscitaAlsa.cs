/*
 * Plays interleaved stereo float samples through libasound. The constructor opens and configures
 * the PCM device, Avvia starts a highest-priority thread that asks the callback for one period at
 * a time and writes it, and Dispose stops that thread and closes the device. Write errors go to
 * snd_pcm_recover, and the loop ends if recovery fails.
 */
using System.Runtime.InteropServices;

namespace SELVIMEX.Audio;

/// <summary>
/// Uscita su ALSA direttamente: un thread ad alta priorità chiede i campioni
/// e li scrive sul dispositivo un periodo alla volta.
/// </summary>
public sealed partial class UscitaAlsa : IUscitaAudio
{
    private const string Lib = "libasound.so.2";
    private const int StreamPlayback = 0, FormatFloatLe = 14, AccessRwInterleaved = 3;

    [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)] private static partial int snd_pcm_open(
        out nint pcm, string name, int stream, int mode);
    [LibraryImport(Lib)] private static partial int snd_pcm_set_params(
        nint pcm, int format, int access, uint channels, uint rate, int softResample, uint latencyUs);
    [LibraryImport(Lib)] private static partial int snd_pcm_get_params(
        nint pcm, out nuint bufferSize, out nuint periodSize);
    [LibraryImport(Lib)] private static unsafe partial nint snd_pcm_writei(nint pcm, float* buffer, nuint frames);
    [LibraryImport(Lib)] private static partial int snd_pcm_recover(nint pcm, int err, int silent);
    [LibraryImport(Lib)] private static partial int snd_pcm_drop(nint pcm);
    [LibraryImport(Lib)] private static partial int snd_pcm_close(nint pcm);
    [LibraryImport(Lib)] private static partial nint snd_strerror(int err);

    private nint _pcm;
    private readonly int _periodo;
    private Thread? _thread;
    private volatile bool _ferma;

    public UscitaAlsa(string dispositivo = "default", int sampleRate = 48000)
    {
        // Every negative ALSA return code throws through Check; if configuration fails after
        // opening, the handle is closed before the exception is rethrown.
        Check(snd_pcm_open(out _pcm, dispositivo, StreamPlayback, 0), $"apertura di {dispositivo}");
        try
        {
            // Stereo output, with software resampling allowed and a requested latency of 50000
            // microseconds.
            Check(snd_pcm_set_params(_pcm, FormatFloatLe, AccessRwInterleaved, 2,
                                     (uint)sampleRate, 1, 50_000), "impostazione");
            Check(snd_pcm_get_params(_pcm, out var buffer, out var period), "lettura dei parametri");
            // The period chosen by ALSA sets the chunk size, with a floor of 64 frames. Latenza is
            // the whole buffer in seconds; e.g. 2400 frames at 48000 Hz is 0.05 s.
            _periodo = (int)Math.Max(64, period);
            Latenza = (double)buffer / sampleRate;
        }
        catch { snd_pcm_close(_pcm); throw; }
        SampleRate = sampleRate;
        NomeDispositivo = dispositivo;
    }

    public int SampleRate { get; }
    public double Latenza { get; }
    public string NomeDispositivo { get; }

    public void Avvia(RiempiAudio riempi)
    {
        // Only one start is allowed per instance.
        if (_thread is not null) throw new InvalidOperationException("Uscita già avviata.");
        _thread = new Thread(() => Ciclo(riempi)) { IsBackground = true, Name = "Uscita ALSA",
                                                    Priority = ThreadPriority.Highest };
        _thread.Start();
    }

    private unsafe void Ciclo(RiempiAudio riempi)
    {
        var dati = new float[_periodo * 2];
        while (!_ferma)
        {
            // A throwing callback yields a period of silence instead of ending the thread.
            try { riempi(dati); }
            catch { Array.Clear(dati); }
            // The array is pinned while ALSA writes from it. Writes may be partial, so the pointer
            // advances by two floats per frame written.
            fixed (float* buffer = dati)
            {
                int fatti = 0;
                while (fatti < _periodo && !_ferma)
                {
                    nint rs = snd_pcm_writei(_pcm, buffer + fatti * 2, (nuint)(_periodo - fatti));
                    if (rs < 0)
                    {
                        // A failed write is recovered silently and retried; if recovery fails, the
                        // thread ends and output stops.
                        if (snd_pcm_recover(_pcm, (int)rs, 1) < 0) return;
                        continue;
                    }
                    fatti += (int)rs;
                }
            }
        }
    }

    public void Dispose()
    {
        // Stops the loop and waits up to one second for it before dropping and closing; a second
        // call returns early because _pcm is 0.
        _ferma = true;
        if (_pcm == 0) return;
        _thread?.Join(1000);
        snd_pcm_drop(_pcm);                       // scarta i dati ancora in coda
        snd_pcm_close(_pcm);
        _pcm = 0;
    }

    private static void Check(int err, string what)
    {
        if (err < 0) throw new InvalidOperationException(
            $"ALSA, {what}: {Marshal.PtrToStringUTF8(snd_strerror(err))}");
    }
}
