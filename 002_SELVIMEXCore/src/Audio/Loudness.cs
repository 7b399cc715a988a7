using System;
using System.Collections.Generic;
using System.Linq;

namespace SELVIMEX.Core.Audio;

/// <summary>Misura del volume percepito secondo la BS.1770: una passata serve a trovare il guadagno che porta il brano al volume giusto.</summary>
public sealed class Loudness
{
    public const double TargetLufs = -14.0;
    public const double SilentLufs = -70.0;
    public const double MinGainDb = -20.0;
    public const double MaxGainDb = 10.0;

    private readonly int _channels;
    private readonly int _blockFrames;
    private readonly Biquad[] _shelf;
    private readonly Biquad[] _highPass;
    private readonly List<double> _blocks = new();
    private int _channel, _inBlock;
    private double _sum;

    public Loudness(int sampleRate, int channels)
    {
        _channels = channels;
        // 400 ms blocks: 19,200 frames at 48 kHz. Blocks do not overlap, and a final partial block
        // is dropped.
        _blockFrames = Math.Max(1, sampleRate * 400 / 1000); // blocchi di 400 ms
        _shelf = new Biquad[channels];
        _highPass = new Biquad[channels];
        for (int i = 0; i < channels; i++)
        {
            _shelf[i] = new Biquad();
            _shelf[i].HighShelf(sampleRate, 1681.97, 4.0);
            _highPass[i] = new Biquad();
            _highPass[i].HighPass(sampleRate, 38.13547, 0.5003);
        }
    }

    public void Add(ReadOnlySpan<float> samples)
    {
        foreach (float x in samples)
        {
            // K-weighting: the high shelf runs first, then the high-pass, each with its own
            // per-channel state.
            float y = _highPass[_channel].Process(_shelf[_channel].Process(x));
            _sum += y * y;
            if (++_channel >= _channels)
            {
                _channel = 0;
                if (++_inBlock >= _blockFrames)
                {
                    _blocks.Add(_sum / _blockFrames);
                    _sum = 0;
                    _inBlock = 0;
                }
            }
        }
    }

    /// <summary>Il volume integrato in LUFS; null se il brano è troppo corto o muto.</summary>
    public double? Lufs()
    {
        // Absolute gate at -70 LUFS, then a relative gate 10 dB below the average of the blocks
        // that passed.
        var gated = _blocks.Where(e => ToLufs(e) > SilentLufs).ToList();
        if (gated.Count == 0)
            return null;
        double gate = ToLufs(gated.Average()) - 10.0;
        var final = gated.Where(e => ToLufs(e) > gate);
        return ToLufs(final.Average());
    }

    private static double ToLufs(double energy) => -0.691 + 10.0 * Math.Log10(energy);

    /// <summary>Guadagno lineare che porta il brano al target, compreso tra -20 e 10 dB.</summary>
    public static float GainLinear(double? lufs)
    {
        // Null, silent or NaN loudness leaves the gain unchanged at 1.
        if (lufs is not > SilentLufs)
            return 1f;
        // Example: a -8 LUFS track needs -6 dB, a linear gain of about 0.501; the result is
        // clamped to the range -20 to +10 dB.
        double db = Math.Clamp(TargetLufs - lufs.Value, MinGainDb, MaxGainDb);
        return (float)Math.Pow(10, db / 20);
    }
}
