/*
 * Adds a stereo reverb tail to an interleaved buffer. Each frame's two channels are averaged,
 * high-passed and delayed by the predelay line, then scaled by InputGain and fed to eight parallel
 * damped combs per channel. Each channel's comb sum then passes through four allpasses in series.
 * Until Set is called, both wet gains are zero, so nothing is added. Switching back on after being
 * off clears all delay memory first.
 */
using SELVIMEX.Core.Audio;

namespace SELVIMEX.Core.Effetti;

/// <summary>
/// Reverberació Schroeder estèreo (8 combs i 4 allpass), amb espaiat de 23 mostres
/// entre canals, predelay i tall de greus previ.
/// </summary>
public sealed class Reverb
{
    /// <summary>
    /// Delay lengths in samples at 44.1 kHz. The constructor scales them to the real rate: at 48
    /// kHz, 1116 becomes (int)(1116 × 1.0884) = 1214.
    /// </summary>
    private static readonly int[] CombTuning = { 1116, 1188, 1277, 1356, 1422, 1491, 1557, 1617 };
    private static readonly int[] AllpassTuning = { 556, 441, 341, 225 };
    private const int Spread = 23;
    private const float InputGain = 0.015f;
    private const float WetScale = 2f;

    private readonly int _rate;
    private readonly Comb[] _combL;
    private readonly Comb[] _combR;
    private readonly Allpass[] _allL;
    private readonly Allpass[] _allR;
    private readonly float[] _pre;
    private readonly Biquad _lowCut = new();
    private int _preWrite;
    private int _preDelay;
    private float _wet1;
    private float _wet2;
    private double _lastLowCut;
    private bool _wasOn;

    public Reverb(int rate)
    {
        _rate = rate;
        var scale = rate / 44100.0;
        _combL = CombTuning.Select(t => new Comb((int)(t * scale))).ToArray();
        // Spread is added before scaling, so the right channel's delays differ from the left's. At
        // 48 kHz, (1116 + 23) × 1.0884 gives 1239 against 1214.
        _combR = CombTuning.Select(t => new Comb((int)((t + Spread) * scale))).ToArray();
        _allL = AllpassTuning.Select(t => new Allpass((int)(t * scale))).ToArray();
        _allR = AllpassTuning.Select(t => new Allpass((int)((t + Spread) * scale))).ToArray();
        // Holds 200 ms plus one sample, e.g. 9601 at 48 kHz, so the clamped _preDelay can reach
        // 9600.
        _pre = new float[(int)(rate * 200 / 1000.0) + 1];
    }

    /// <summary>
    /// Actualitza els paràmetres a partir de la configuració.
    /// </summary>
    public void Set(ReverbSettings s)
    {
        // Size 0..100 maps feedback to 0.7..0.95, and Damping 0..100 maps to 0..0.4.
        var feedback = (float)(0.7 + 0.25 * s.Size / 100);
        var damping = (float)(0.4 * s.Damping / 100);
        foreach (var comb in _combL) comb.Set(feedback, damping);
        foreach (var comb in _combR) comb.Set(feedback, damping);

        _preDelay = Math.Min(_pre.Length - 1, (int)(s.PreDelayMs * _rate / 1000));

        var level = (float)(s.Level / 100) * WetScale;
        var width = (float)(s.Width / 100);
        // At Width 100, _wet1 = level and _wet2 = 0, so the channels stay separate. At Width 0,
        // both gains are level/2, so both outputs get the same mix.
        _wet1 = level * (width / 2 + 0.5f);
        _wet2 = level * ((1 - width) / 2);

        // El tall de greus és un passaalt previ a l'efecte; només es recalcula quan canvia.
        if (s.LowCutHz != _lastLowCut)
            _lowCut.HighPass(_rate, s.LowCutHz, 0.7071);
        _lastLowCut = s.LowCutHz;
    }

    /// <summary>Buida tota la memòria de retard.</summary>
    public void Clear()
    {
        foreach (var comb in _combL.Concat(_combR)) comb.Clear();
        foreach (var all in _allL.Concat(_allR)) all.Clear();
        Array.Clear(_pre);
        _lowCut.Reset();
    }

    /// <summary>Processa mostres en estèreo entrellaçat, sumant la seva cua al buffer.</summary>
    public void Process(ReadOnlySpan<float> input, Span<float> stereo, bool on)
    {
        if (!on)
        {
            _wasOn = false;
            return;
        }
        // Clearing on the off-to-on transition stops a tail left from before the pause from
        // playing again.
        if (!_wasOn)
        {
            Clear();
            _wasOn = true;
        }

        var frames = input.Length / 2;
        for (var n = 0; n < frames; n++)
        {
            var mono = _lowCut.Process((input[2 * n] + input[2 * n + 1]) * 0.5f);
            // The sample is written before reading, so a predelay of 0 reads the sample just
            // written.
            _pre[_preWrite] = mono;
            var read = _preWrite - _preDelay;
            if (read < 0) read += _pre.Length;
            if (++_preWrite == _pre.Length) _preWrite = 0;

            var fed = _pre[read] * InputGain;
            float outL = 0, outR = 0;
            for (var i = 0; i < _combL.Length; i++)
            {
                outL += _combL[i].Process(fed);
                outR += _combR[i].Process(fed);
            }
            for (var i = 0; i < _allL.Length; i++)
            {
                outL = _allL[i].Process(outL);
                outR = _allR[i].Process(outR);
            }

            // The wet signal is added to what is already in stereo rather than replacing it.
            // stereo must hold at least 2 × frames samples.
            stereo[2 * n] += outL * _wet1 + outR * _wet2;
            stereo[2 * n + 1] += outR * _wet1 + outL * _wet2;
        }
    }

    private sealed class Comb
    {
        private readonly float[] _buf;
        private int _i;
        private float _store;
        private float _feedback;
        private float _damp1;
        private float _damp2;

        public Comb(int size) => _buf = new float[Math.Max(1, size)];

        public void Set(float feedback, float damp)
        {
            _feedback = feedback;
            _damp1 = damp;
            _damp2 = 1 - damp;
        }

        public void Clear()
        {
            Array.Clear(_buf);
            _store = 0;
        }

        public float Process(float input)
        {
            var output = _buf[_i];
            // A one-pole lowpass in the feedback path: a larger damp weights the previous _store
            // more, so highs fade faster. Values below 1e-20 are flushed to zero.
            _store = output * _damp2 + _store * _damp1;
            if (Math.Abs(_store) < 1e-20f) _store = 0;
            _buf[_i] = input + _store * _feedback;
            if (++_i == _buf.Length) _i = 0;
            return output;
        }
    }

    private sealed class Allpass
    {
        private const float Feedback = 0.5f;
        private readonly float[] _buf;
        private int _i;

        public Allpass(int size) => _buf = new float[Math.Max(1, size)];

        public void Clear() => Array.Clear(_buf);

        public float Process(float input)
        {
            var delayed = _buf[_i];
            if (Math.Abs(delayed) < 1e-20f) delayed = 0;
            _buf[_i] = input + delayed * Feedback;
            if (++_i == _buf.Length) _i = 0;
            // Returns the delayed sample minus the input, while the buffer stores input plus half
            // the delayed sample.
            return delayed - input;
        }
    }
}
