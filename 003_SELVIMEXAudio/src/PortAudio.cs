/*
 * Declares the PortAudio calls and structs the rest of the audio code relies on. The imports bind
 * by name to the native library, and each struct repeats its C counterpart field by field in the
 * same order, so no field may be added, removed or reordered. Check turns a failing result into an
 * InvalidOperationException that carries the library's own message. Pa_OpenStream takes the
 * callback as an unmanaged Cdecl function pointer; Richiamata has the same parameters, one for
 * one.
 */
using System.Runtime.InteropServices;

namespace SELVIMEX.Audio;

// Le funzioni di PortAudio che servono: elenco dei dispositivi e flusso
// d'uscita per l'anteprima. I tipi unsigned long del C passano per
// CULong, che ha la larghezza giusta su ogni sistema.
internal static unsafe partial class PortAudio
{
    /// <summary>
    /// A bare name lets the runtime's native probing add the platform's prefix and extension.
    /// </summary>
    private const string Lib = "portaudio";

    public const int NoError = 0;
    public const ulong Float32 = 0x00000001;          // paFloat32
    /// <summary>
    /// Same value as Float32, but it is a stream flag: it goes in the flags argument of
    /// Pa_OpenStream, not in SampleFormat.
    /// </summary>
    public const ulong ClipOff = 0x00000001;          // paClipOff
    public const int Continue = 0;                    // paContinue
    /// <summary>
    /// A type id, to be turned into an index with Pa_HostApiTypeIdToHostApiIndex before use.
    /// </summary>
    public const int TypeWasapi = 13;

    public const int NessunaUscita = -1;

    /// <summary>La firma della callback invocata dal motore per ogni pacchetto.</summary>
    public delegate int Richiamata(IntPtr input, IntPtr output, CULong frames, IntPtr timeInfo, CULong flags, IntPtr user);

    [LibraryImport(Lib)]
    public static partial int Pa_Initialize();

    [LibraryImport(Lib)]
    public static partial int Pa_Terminate();

    [LibraryImport(Lib)]
    public static partial nint Pa_GetVersionText();

    [LibraryImport(Lib)]
    public static partial nint Pa_GetErrorText(int error);

    [LibraryImport(Lib)]
    public static partial int Pa_GetHostApiCount();

    [LibraryImport(Lib)]
    public static partial HostApiInfo* Pa_GetHostApiInfo(int index);

    [LibraryImport(Lib)]
    public static partial int Pa_HostApiTypeIdToHostApiIndex(int type);

    [LibraryImport(Lib)]
    public static partial int Pa_GetDeviceCount();

    [LibraryImport(Lib)]
    public static partial int Pa_GetDefaultOutputDevice();

    [LibraryImport(Lib)]
    public static partial DeviceInfo* Pa_GetDeviceInfo(int device);

    [LibraryImport(Lib)]
    public static partial int Pa_StartStream(nint stream);

    [LibraryImport(Lib)]
    public static partial int Pa_StopStream(nint stream);

    [LibraryImport(Lib)]
    public static partial int Pa_CloseStream(nint stream);

    [LibraryImport(Lib)]
    public static partial StreamInfo* Pa_GetStreamInfo(nint stream);

    // La callback è una funzione non gestita con la convenzione del C.
    [LibraryImport(Lib, EntryPoint = "Pa_OpenStream")]
    public static partial int Pa_OpenStream(
        out nint stream,
        StreamParameters* input,
        StreamParameters* output,
        double sampleRate,
        CULong framesPerBuffer,
        CULong flags,
        delegate* unmanaged[Cdecl]<nint, nint, CULong, nint, CULong, nint, int> callback,
        nint userData);

    /// <summary>
    /// A null pointer gives an empty string instead of null, so messages can be joined without
    /// checks.
    /// </summary>
    public static string Text(nint p) => Marshal.PtrToStringUTF8(p) ?? "";

    public static string ErrorText(int error) => Text(Pa_GetErrorText(error));

    /// <summary>
    /// Use it only on calls that return an error code; the counts and indices returned by the other
    /// calls are not zero on success and would throw here.
    /// </summary>
    public static void Check(int error, string what)
    {
        if (error != NoError)
            throw new InvalidOperationException("PortAudio, " + what + ": " + ErrorText(error));
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DeviceInfo
    {
        public int StructVersion;
        /// <summary>
        /// A pointer to a C string owned by PortAudio; read it with Text and never free it.
        /// </summary>
        public nint Name;
        public int HostApi;
        public int MaxInputChannels;
        public int MaxOutputChannels;
        public double DefaultLowInputLatency;
        public double DefaultLowOutputLatency;
        public double DefaultHighInputLatency;
        public double DefaultHighOutputLatency;
        public double DefaultSampleRate;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct HostApiInfo
    {
        public int StructVersion;
        public int Type;
        public nint Name;
        public int DeviceCount;
        public int DefaultInputDevice;
        public int DefaultOutputDevice;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct StreamInfo
    {
        public int StructVersion;
        public double InputLatency;
        public double OutputLatency;
        public double SampleRate;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct StreamParameters
    {
        public int Device;
        public int ChannelCount;
        /// <summary>
        /// Set it from Float32; a plain ulong would shift SuggestedLatency on systems where C long
        /// is 32 bits.
        /// </summary>
        public CULong SampleFormat;
        public double SuggestedLatency;
        public nint HostApiSpecificStreamInfo;
    }
}
