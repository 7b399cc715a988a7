// Stand-in for the managed SoundTouch wrapper, which is not served on NuGet: the few members the
// Core calls, handed to the native SoundTouch library through its C API (Debian: libsoundtouch1,
// libSoundTouchDll.so.1). Samples are 32-bit float, interleaved; counts are in frames.
using System.Runtime.InteropServices;

namespace SoundTouch;

/// <summary>Changes the tempo (pitch kept) and the pitch (length kept) of a stream of samples.</summary>
public sealed class SoundTouchProcessor
{
    private const string Lib = "libSoundTouchDll.so.1";
    private readonly IntPtr _handle = soundtouch_createInstance();
    private int _sampleRate, _channels;
    private double _tempo = 1, _pitchSemiTones;

    ~SoundTouchProcessor() => soundtouch_destroyInstance(_handle);

    public int SampleRate
    {
        get => _sampleRate;
        set { _sampleRate = value; soundtouch_setSampleRate(_handle, (uint)value); }
    }

    public int Channels
    {
        get => _channels;
        set { _channels = value; soundtouch_setChannels(_handle, (uint)value); }
    }

    /// <summary>Speed factor: 2 plays twice as fast at the same pitch.</summary>
    public double Tempo
    {
        get => _tempo;
        set { _tempo = value; soundtouch_setTempo(_handle, (float)value); }
    }

    /// <summary>Pitch shift in semitones, the length unchanged.</summary>
    public double PitchSemiTones
    {
        get => _pitchSemiTones;
        set { _pitchSemiTones = value; soundtouch_setPitchSemiTones(_handle, (float)value); }
    }

    public void PutSamples(ReadOnlySpan<float> samples, int frames)
        => soundtouch_putSamples(_handle, ref MemoryMarshal.GetReference(samples), (uint)frames);

    /// <summary>Takes up to <paramref name="maxFrames"/> processed frames; returns how many came.</summary>
    public int ReceiveSamples(Span<float> output, int maxFrames)
        => (int)soundtouch_receiveSamples(_handle, ref MemoryMarshal.GetReference(output), (uint)maxFrames);

    /// <summary>Pushes out what is still held inside, at the end of the input.</summary>
    public void Flush() => soundtouch_flush(_handle);

    [DllImport(Lib)] private static extern IntPtr soundtouch_createInstance();
    [DllImport(Lib)] private static extern void soundtouch_destroyInstance(IntPtr h);
    [DllImport(Lib)] private static extern void soundtouch_setSampleRate(IntPtr h, uint srate);
    [DllImport(Lib)] private static extern void soundtouch_setChannels(IntPtr h, uint numChannels);
    [DllImport(Lib)] private static extern void soundtouch_setTempo(IntPtr h, float newTempo);
    [DllImport(Lib)] private static extern void soundtouch_setPitchSemiTones(IntPtr h, float newPitch);
    [DllImport(Lib)] private static extern void soundtouch_putSamples(IntPtr h, ref float samples, uint numSamples);
    [DllImport(Lib)] private static extern uint soundtouch_receiveSamples(IntPtr h, ref float outBuffer, uint maxSamples);
    [DllImport(Lib)] private static extern void soundtouch_flush(IntPtr h);
}
