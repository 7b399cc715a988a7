#pragma warning disable CS0649

using System.Runtime.InteropServices;

namespace SELVIMEX.Audio;

/// <summary>
/// Gli entry point di PortAudio occorrenti per una porta di uscita: inizializzazione,
/// elenco dei supporti e dei dispositivi, avvio dell'uscita e conclusione. Le descrizioni
/// dei supporti e dei dispositivi si leggono mediante le strutture in basso.
/// </summary>
internal static unsafe partial class PortAudio
{
    private const string Libreria = "portaudio";

    /// <summary>
    /// Sentinel for no device; ScegliDispositivo can return it and the constructor rejects any
    /// negative index.
    /// </summary>
    public const int NessunaUscita = -1;

    /// <summary>La firma della callback invocata dal motore per ogni pacchetto.</summary>
    public delegate int Richiamata(IntPtr input, IntPtr output, CULong frames, IntPtr timeInfo, CULong flags, IntPtr user);

    [LibraryImport(Libreria)]
    public static partial int Pa_Initialize();

    [LibraryImport(Libreria)]
    public static partial int Pa_Terminate();

    [LibraryImport(Libreria, StringMarshalling = StringMarshalling.Utf8)]
    public static partial IntPtr Pa_GetErrorText(int codice);

    [LibraryImport(Libreria)]
    public static partial IntPtr Pa_GetVersionText();

    [LibraryImport(Libreria)]
    public static partial int Pa_GetHostApiCount();

    [LibraryImport(Libreria)]
    public static partial int Pa_HostApiTypeIdToHostApiIndex(int tipoId);

    [LibraryImport(Libreria)]
    public static partial HostApiInfo* Pa_GetHostApiInfo(int supporto);

    [LibraryImport(Libreria)]
    public static partial int Pa_GetDefaultOutputDevice();

    [LibraryImport(Libreria)]
    public static partial int Pa_GetDeviceCount();

    [LibraryImport(Libreria)]
    public static partial DeviceInfo* Pa_GetDeviceInfo(int dispositivo);

    /// <summary>
    /// Passing the parameters with in sends the native side a pointer to each struct rather than a
    /// copy.
    /// </summary>
    [LibraryImport(Libreria)]
    public static partial int Pa_OpenStream(
        out IntPtr stream, in StreamParameters input, in StreamParameters output,
        double rate, nuint frames, ulong flags, IntPtr callback, IntPtr user);

    [LibraryImport(Libreria)]
    public static partial int Pa_CloseStream(IntPtr stream);

    [LibraryImport(Libreria)]
    public static partial int Pa_StartStream(IntPtr stream);

    [LibraryImport(Libreria)]
    public static partial int Pa_StopStream(IntPtr stream);

    /// <summary>Il dispositivo, il numero di canali, il formato e la latenza di una porta.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct StreamParameters
    {
        /// <summary>
        /// Sequential layout must keep the native field order: reordering, adding or retyping a
        /// field shifts every later offset and breaks marshalling.
        /// </summary>
        public int Device;
        public int Channels;
        public ulong Format;
        public double SuggestedLatency;
        public IntPtr Hostspecific;
    }

    /// <summary>Un dispositivo, con il numero di supporto al quale appartiene.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DeviceInfo
    {
        /// <summary>
        /// The native library fills this struct and the caller only reads it through a pointer, so
        /// the field order must follow the native definition.
        /// </summary>
        public int StructVersion;
        public IntPtr Name;
        public int HostApi;
        public int MaxInputChannels;
        public int MaxOutputChannels;
        public double DefaultLowInputLatency;
        public double DefaultLowOutputLatency;
        public double DefaultHighInputLatency;
        public double DefaultHighOutputLatency;
        public double DefaultSampleRate;
    }

    /// <summary>Un supporto — il sistema audio sottostante —, con il suo dispositivo predefinito.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct HostApiInfo
    {
        /// <summary>
        /// Type is the host API type id that Pa_HostApiTypeIdToHostApiIndex maps to an index.
        /// </summary>
        public int StructVersion;
        public int Type;
        public IntPtr Name;
        public int DeviceCount;
        public int DefaultInputDevice;
        public int DefaultOutputDevice;
    }

    /// <summary>Le latenze effettive e la frequenza di campionatura di una porta aperta.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct StreamInfo
    {
        /// <summary>
        /// Durations are in seconds and the rate is in samples per second.
        /// </summary>
        public int StructVersion;
        public double InputLatency;
        public double OutputLatency;
        public double SampleRate;
    }

    /// <summary>Il testo contenuto in un <see cref="IntPtr"/>, usato quasi ovunque.</summary>
    public static string Text(IntPtr ptr) => ptr == IntPtr.Zero ? "" : Marshal.PtrToStringUTF8(ptr)!;

    /// <summary>Un codice negativo vuol dire errore, con il suo testo accanto.</summary>
    public static void Check(int codice, string azione)
    {
        // Zero and positive values are success, so counts and indices returned as codes pass
        // through unchanged.
        if (codice >= 0) { return; }
        // The native error text is put after the action name, e.g. "inizializzazione: …".
        throw new InvalidOperationException($"{azione}: {Text(Pa_GetErrorText(codice))}");
    }
}
