using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SELVIMEX.Audio;

/// <inheritdoc cref="IUscitaAudio"/>
public sealed unsafe partial class UscitaAudio : IUscitaAudio
{
    /// <summary>
    /// PortAudio host API type id for WASAPI, passed to Pa_HostApiTypeIdToHostApiIndex.
    /// </summary>
    private const int SupportoWindows = PortAudio.TypeWasapi;   // WASAPI

    /// <summary>
    /// Shared by all instances and the static members: only the first Inizia calls Pa_Initialize
    /// and only the last Termina calls Pa_Terminate.
    /// </summary>
    private static int _inizializzazioni;

    private IntPtr _stream;
    private GCHandle _self;
    private RiempiAudio? _riempi;
    private readonly double _latenzaChiesta;
    private bool _chiusa;

    /// <param name="nome">
    /// Il dispositivo, per il nome con cui lo conosce. <see langword="null"/> indica quello
    /// predefinito, ed il supporto attivo — su Windows si preferisce WASAPI.
    /// </param>
    public UscitaAudio(string? nome = null)
    {
        // The constructor holds one reference; on failure the catch releases it, because Dispose
        // will not run.
        Inizia();
        try
        {
            Dispositivo = ScegliDispositivo(nome);
            if (Dispositivo < 0)
            {
                throw new InvalidOperationException("Nessuna uscita audio.");
            }

            var info = PortAudio.Pa_GetDeviceInfo(Dispositivo);
            NomeDispositivo = PortAudio.Text(info->Name);
            Driver = PortAudio.Text(PortAudio.Pa_GetHostApiInfo(info->HostApi)->Name);
            // A device reporting zero or less falls back to 44100; a fractional rate is truncated,
            // e.g. 44100.0 becomes 44100.
            SampleRate = info->DefaultSampleRate > 0 ? (int)info->DefaultSampleRate : 44100;
            // Floor of 40 ms, e.g. a reported low latency of 0.01 s is raised to 0.04 s.
            _latenzaChiesta = Math.Max(info->DefaultLowOutputLatency, 0.04);
        }
        catch
        {
            Termina();
            throw;
        }
    }

    /// <inheritdoc />
    public int Dispositivo { get; }

    /// <inheritdoc />
    public string NomeDispositivo { get; }

    /// <inheritdoc />
    public string Driver { get; }

    /// <inheritdoc />
    public int SampleRate { get; }

    /// <inheritdoc />
    public double Latenza { get; private set; }

    /// <summary>La versione di PortAudio caricata.</summary>
    public static string Versione
    {
        get
        {
            Inizia();
            try { return PortAudio.Text(PortAudio.Pa_GetVersionText()); }
            finally { Termina(); }
        }
    }

    private static int ScegliDispositivo(string? nome)
    {
        // The first match in Uscite order wins; an empty or null name goes straight to the default
        // device.
        if (!string.IsNullOrEmpty(nome))
        {
            // Il nome può servire a più supporti, fra i quali si preferisce WASAPI.
            foreach (var (indice, _) in Uscite().Where(u => u.nome == nome))
            {
                return indice;
            }
        }

        if (OperatingSystem.IsWindows())
        {
            // Negative when WASAPI is not available, and the code then falls through to the global
            // default.
            var wasapi = PortAudio.Pa_HostApiTypeIdToHostApiIndex(SupportoWindows);
            if (wasapi >= 0)
            {
                var dispositivo = PortAudio.Pa_GetHostApiInfo(wasapi)->DefaultOutputDevice;
                if (dispositivo >= 0)
                {
                    return dispositivo;
                }
            }
        }

        // May be negative when there is no output; the constructor turns that into an exception.
        return PortAudio.Pa_GetDefaultOutputDevice();
    }

    private static List<(int indice, string nome)> Uscite()
    {
        // Su Windows, se WASAPI è presente, si elencano soltanto i suoi dispositivi stereo.
        var wasapi = OperatingSystem.IsWindows() ? PortAudio.Pa_HostApiTypeIdToHostApiIndex(SupportoWindows) : -1;
        var trovato = new List<(int, string)>();

        for (int i = 0, n = PortAudio.Pa_GetDeviceCount(); i < n; i++)
        {
            var info = PortAudio.Pa_GetDeviceInfo(i);
            // Devices with fewer than two output channels are skipped because every packet is
            // written as stereo.
            if (info == null || info->MaxOutputChannels < 2)
            {
                continue;
            }
            if (wasapi < 0 || info->HostApi == wasapi)
            {
                trovato.Add(new(i, PortAudio.Text(info->Name)));
            }
        }
        return trovato;
    }

    /// <summary>
    /// I dispositivi di uscita che il supporto audio di sistema conosce. Cede un elenco vuoto
    /// su Linux e dove la libreria non è caricabile.
    /// </summary>
    public static IReadOnlyList<string> Elenco()
    {
        // Returns before the library is loaded, so no initialisation happens on Linux.
        if (OperatingSystem.IsLinux()) { return []; }

        try
        {
            Inizia();
        }
        catch (Exception ex) when (ex is DllNotFoundException or InvalidOperationException or EntryPointNotFoundException)
        {
            return [];
        }

        try
        {
            var nomi = new List<string>();
            // Without WASAPI the same name can appear under several host APIs, so duplicates are
            // removed.
            nomi.AddRange(Uscite().Select(u => u.nome).Distinct());
            return nomi.AsReadOnly();
        }
        finally
        {
            Termina();
        }
    }

    /// <inheritdoc />
    public void Avvia(RiempiAudio riempi)
    {
        if (_stream != IntPtr.Zero) throw new InvalidOperationException("Uscita già avviata.");

        // La callback ritrova l'istanza per mezzo del GCHandle passato come dato utente.
        _riempi = riempi;
        _self = GCHandle.Alloc(this);
        var uscita = new PortAudio.StreamParameters
        {
            Device = Dispositivo,
            ChannelCount = 2,
            SampleFormat = new CULong((nuint)PortAudio.Float32),
            SuggestedLatency = _latenzaChiesta,
        };
        // Zero frames per buffer lets PortAudio choose the packet size.
        var esito = PortAudio.Pa_OpenStream(out _stream, null, &uscita, SampleRate, default,
            new CULong((nuint)PortAudio.ClipOff), &Richiamata, GCHandle.ToIntPtr(_self));
        if (esito == PortAudio.NoError)
        {
            esito = PortAudio.Pa_StartStream(_stream);
            if (esito != PortAudio.NoError) PortAudio.Pa_CloseStream(_stream);
        }
        if (esito != PortAudio.NoError)
        {
            // Dispose frees the handle only with an open stream, so on failure it is freed here.
            _stream = IntPtr.Zero;
            _self.Free();
            _riempi = null;
            PortAudio.Check(esito, "apertura dell'uscita");
        }

        Latenza = PortAudio.Pa_GetStreamInfo(_stream)->OutputLatency;
    }

    /// <summary>
    /// Cdecl and UnmanagedCallersOnly let native code call this function directly through its
    /// address.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static int Richiamata(IntPtr input, IntPtr output, CULong frames, IntPtr timeInfo, CULong flags, IntPtr user)
    {
        // Interleaved stereo: frames times two floats, e.g. 256 frames gives 512 samples.
        var stereo = new Span<float>((void*)output, (int)frames.Value * 2);
        try
        {
            // With no live target or no fill routine, the packet becomes silence instead of
            // leftover memory.
            if (GCHandle.FromIntPtr(user).Target is UscitaAudio self && self._riempi != null)
            {
                self._riempi(stereo);
            }
            else
            {
                stereo.Clear();
            }
        }
        catch
        {
            // Un'eccezione non deve varcare la frontiera unmanaged: si emette silenzio.
            stereo.Clear();
        }
        // Zero asks PortAudio to keep the stream running.
        return PortAudio.Continue;   // paContinue
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // A second Dispose does nothing, so Termina is never called twice for one instance.
        if (_chiusa)
        {
            return;
        }
        _chiusa = true;

        if (_stream != IntPtr.Zero)
        {
            // Stop before Close and before freeing the handle, so no callback can resolve a freed
            // handle.
            PortAudio.Pa_StopStream(_stream);    // attende la conclusione di ogni callback
            PortAudio.Pa_CloseStream(_stream);
            _stream = IntPtr.Zero;
            _self.Free();
        }

        _riempi = null;
        Termina();
    }

    private static void Inizia()
    {
        if (Interlocked.Increment(ref _inizializzazioni) != 1)
        {
            return;
        }

        int esito;
        // A library that can't be loaded undoes the count as well.
        try { esito = PortAudio.Pa_Initialize(); }
        catch { Interlocked.Decrement(ref _inizializzazioni); throw; }
        if (esito != PortAudio.NoError)
        {
            // The count is undone on failure so a later call tries Pa_Initialize again.
            Interlocked.Decrement(ref _inizializzazioni);
            PortAudio.Check(esito, "inizializzazione");
        }
    }

    private static void Termina()
    {
        // Pa_Terminate runs only when the last holder releases its reference.
        if (Interlocked.Decrement(ref _inizializzazioni) == 0)
        {
            PortAudio.Pa_Terminate();
        }
    }
}
