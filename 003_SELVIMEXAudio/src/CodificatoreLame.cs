using System.Runtime.InteropServices;
using SELVIMEX.Core.Audio;

namespace SELVIMEX.Audio;

// Codifica MP3 con libmp3lame, fuori da Windows.
//
// La libreria non si installa con il programma: chi vuole il MP3 installa
// quella del suo sistema (brew install lame, apt install libmp3lame0), e
// se c'è la si carica a runtime.
//
// Le funzioni si prendono a mano con NativeLibrary.GetExport, come
// puntatori a funzione.
public static partial class CodificatoreLame
{
    // I nomi con cui la libreria si trova di solito. Il nome senza numero
    // esiste solo se si sono installati i pacchetti di sviluppo.
    private static readonly string[] Nomi = OperatingSystem.IsMacOS()
        ? ["libmp3lame.0.dylib", "libmp3lame.dylib",
           "/opt/homebrew/lib/libmp3lame.dylib", "/usr/local/lib/libmp3lame.dylib"]
        : ["libmp3lame.so.0", "libmp3lame.so"];

    // Il metodo congiunto stereo, per lame_set_mode.
    private const int JointStereo = 1;

    // Il bitrate del MP3.
    private const int Kbps = 320;

    /// <summary>
    /// Lazy runs Carica once and keeps its result, a null one included, so a library installed
    /// later is only seen after a restart.
    /// </summary>
    private static readonly Lazy<Funzioni?> _funzioni = new(Carica);

    // Disponibile se la libreria c'è; su Windows mai.
    public static bool Disponibile => _funzioni.Value is not null;

    // Scrive un MP3 dal WAV. Si scrive prima su un file temporaneo, che
    // poi prende il posto del MP3; se qualcosa va storto il temporaneo si
    // cancella.
    public static void Mp3(string wav, string mp3, CancellationToken annulla = default)
    {
        // Without the library the encoder cannot start; the caller sees NotSupportedException
        // before any file is touched.
        var lame = _funzioni.Value
            ?? throw new NotSupportedException("La libreria LAME (libmp3lame) non è installata.");

        // The temporary file sits beside the target, e.g. "mix.mp3" gives "mix.tmp.mp3", so the
        // final move stays in one directory.
        var tmp = Path.ChangeExtension(mp3, ".tmp.mp3");

        try
        {
            // The block closes the reader before the move.
            using (var r = new LettoreWav(wav))
                Codifica(lame, r, tmp, annulla);

            // This is reached only after encoding ends, so a failed or cancelled run leaves an
            // earlier MP3 untouched; an existing one is overwritten here.
            File.Move(tmp, mp3, true);
        }
        catch
        {
            Elimina(tmp);
            // The original exception, cancellation included, goes on unchanged after cleanup.
            throw;
        }
    }

    // Codifica i campioni del WAV in tmp, un blocco alla volta. LAME si
    // chiude in ogni caso, anche se la codifica si annulla o fallisce.
    private static unsafe void Codifica(Funzioni lame, LettoreWav r, string tmp, CancellationToken annulla)
    {
        const int Blocco = 8192;

        nint gf = lame.Init();
        if (gf == 0) throw new NotSupportedException("LAME, avvio: memoria insufficiente.");
        try
        {
            Controlla(lame.SetInSamplerate(gf, r.Frequenza), "frequenza");
            Controlla(lame.SetOutSamplerate(gf, r.Frequenza), "frequenza");
            Controlla(lame.SetNumChannels(gf, r.Canali), "canali");
            Controlla(lame.SetMode(gf, JointStereo), "modo");
            Controlla(lame.SetBrate(gf, Kbps), "bitrate");
            // 2 is LAME's high-quality setting (-h); 0 is far slower for little gain.
            Controlla(lame.SetQuality(gf, 2), "qualità");
            Controlla(lame.InitParams(gf), "impostazione");

            var pcm = new float[Blocco * 2];
            // The worst case LAME documents for a buffer of n samples is 1.25·n + 7200 bytes;
            // the flush and the tag frame fit in it too.
            var mp3 = new byte[Blocco * 5 / 4 + 7200];
            using var f = new FileStream(tmp, FileMode.Create, FileAccess.Write);
            fixed (float* p = pcm)
            fixed (byte* m = mp3)
            {
                int n;
                while ((n = r.Leggi(pcm.AsSpan(0, Blocco * r.Canali))) > 0)
                {
                    annulla.ThrowIfCancellationRequested();
                    // The interleaved call always reads pairs, and takes the left one of each for
                    // mono, so a mono block is spread to pairs.
                    if (r.Canali == 1)
                        for (int i = n - 1; i >= 0; i--) pcm[2 * i] = pcm[2 * i + 1] = pcm[i];
                    int b = lame.EncodeInterleavedFloat(gf, p, n, m, mp3.Length);
                    Controlla(b, "codifica");
                    f.Write(mp3, 0, b);
                }

                int c = lame.Flush(gf, m, mp3.Length);
                Controlla(c, "chiusura del flusso");
                f.Write(mp3, 0, c);

                // The tag frame (length, encoder delay, padding) goes over the first frame,
                // which LAME left empty for it.
                int t = (int)lame.LametagFrame(gf, m, (nuint)mp3.Length);
                if (t > 0 && t <= mp3.Length)
                {
                    f.Seek(0, SeekOrigin.Begin);
                    f.Write(mp3, 0, t);
                }
            }
        }
        finally
        {
            lame.Close(gf);
        }
    }

    // LAME ritorna negativo in caso di errore e positivo per il numero di
    // byte prodotti.
    private static void Controlla(int esito, string cosa)
    {
        // Zero is not an error: it means no bytes were produced on this call.
        if (esito < 0)
            throw new NotSupportedException($"LAME, {cosa}: errore {esito}.");
    }

    /// <summary>
    /// A failed cleanup is ignored so it never hides the exception being handled.
    /// </summary>
    private static void Elimina(string f)
    {
        try { File.Delete(f); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    // Carica le funzioni. Su Windows non serve, perché lì c'è MF, e
    // ritorna subito null; altrove ritorna null se non trova la libreria.
    private static Funzioni? Carica()
    {
        if (OperatingSystem.IsWindows()) return null;

        foreach (var nome in Nomi)
        {
            if (!NativeLibrary.TryLoad(nome, out var lib)) continue;
            // GetExport throws if any export is missing, so a library without one is freed and
            // passed over, and the next name is tried.
            try { return new Funzioni(lib); }
            catch (EntryPointNotFoundException) { NativeLibrary.Free(lib); continue; }
        }
        return null;
    }

    // I puntatori alle funzioni, presi con GetExport.
    private sealed unsafe class Funzioni
    {
        /// <summary>
        /// Each pointer type must match the C signature exactly: a wrong argument or return type is
        /// not caught at load and corrupts the call.
        /// </summary>
        public readonly delegate* unmanaged[Cdecl]<nint> Init;             // lame_init
        public readonly delegate* unmanaged[Cdecl]<nint, int, int> SetInSamplerate;
        public readonly delegate* unmanaged[Cdecl]<nint, int, int> SetOutSamplerate;
        public readonly delegate* unmanaged[Cdecl]<nint, int, int> SetNumChannels;
        public readonly delegate* unmanaged[Cdecl]<nint, int, int> SetMode;
        public readonly delegate* unmanaged[Cdecl]<nint, int, int> SetBrate;
        public readonly delegate* unmanaged[Cdecl]<nint, int, int> SetQuality;
        public readonly delegate* unmanaged[Cdecl]<nint, int> InitParams;
        public readonly delegate* unmanaged[Cdecl]<nint, float*, int, byte*, int, int> EncodeInterleavedFloat;
        public readonly delegate* unmanaged[Cdecl]<nint, byte*, int, int> Flush;
        /// <summary>
        /// nuint stands for the C size_t of lame_get_lametag_frame.
        /// </summary>
        public readonly delegate* unmanaged[Cdecl]<nint, byte*, nuint, nuint> LametagFrame;
        public readonly delegate* unmanaged[Cdecl]<nint, int> Close;

        public Funzioni(nint lib)
        {
            Init = (delegate* unmanaged[Cdecl]<nint>)NativeLibrary.GetExport(lib, "lame_init");
            SetInSamplerate = (delegate* unmanaged[Cdecl]<nint, int, int>)NativeLibrary.GetExport(lib, "lame_set_in_samplerate");
            SetOutSamplerate = (delegate* unmanaged[Cdecl]<nint, int, int>)NativeLibrary.GetExport(lib, "lame_set_out_samplerate");
            SetNumChannels = (delegate* unmanaged[Cdecl]<nint, int, int>)NativeLibrary.GetExport(lib, "lame_set_num_channels");
            SetMode = (delegate* unmanaged[Cdecl]<nint, int, int>)NativeLibrary.GetExport(lib, "lame_set_mode");
            SetBrate = (delegate* unmanaged[Cdecl]<nint, int, int>)NativeLibrary.GetExport(lib, "lame_set_brate");
            SetQuality = (delegate* unmanaged[Cdecl]<nint, int, int>)NativeLibrary.GetExport(lib, "lame_set_quality");
            InitParams = (delegate* unmanaged[Cdecl]<nint, int>)NativeLibrary.GetExport(lib, "lame_init_params");
            EncodeInterleavedFloat = (delegate* unmanaged[Cdecl]<nint, float*, int, byte*, int, int>)NativeLibrary.GetExport(lib, "lame_encode_buffer_interleaved_ieee_float");
            Flush = (delegate* unmanaged[Cdecl]<nint, byte*, int, int>)NativeLibrary.GetExport(lib, "lame_encode_flush");
            LametagFrame = (delegate* unmanaged[Cdecl]<nint, byte*, nuint, nuint>)NativeLibrary.GetExport(lib, "lame_get_lametag_frame");
            Close = (delegate* unmanaged[Cdecl]<nint, int>)NativeLibrary.GetExport(lib, "lame_close");
        }
    }
}
