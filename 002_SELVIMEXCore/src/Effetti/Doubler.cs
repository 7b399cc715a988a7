/*
 * Adds a doubled voice to a stereo mix: each mono sample goes into a circular delay line, two taps
 * are read behind the write position, the nearer one is pitch-shifted up and the farther one down,
 * and both are added onto the existing interleaved stereo signal. Set fixes the delays, ratios and
 * gains that Process then uses.
 */
namespace SELVIMEX.Core.Effetti;

/// <summary>
/// Raddoppio: un tap ritardato viene stonato verso l'alto e un altro, più ritardato, verso il basso; i due vengono
/// distribuiti in modo speculare tra i canali secondo l'ampiezza stereo.
/// </summary>
public sealed class Doubler
{
    private readonly int _rate;
    private readonly PitchShifter _up, _down;
    private readonly float[] _line;
    private int _write;
    private int _delayA, _delayB;
    private float _aLeft, _aRight, _bLeft, _bRight;
    private double _ratioUp = 1, _ratioDown = 1;

    public Doubler(int sampleRate)
    {
        _rate = sampleRate;
        // Finestra di 20 ms
        _up = new PitchShifter(sampleRate, 20);
        _down = new PitchShifter(sampleRate, 20);
        // 60 ms plus 2 samples, e.g. 2882 samples at 48 kHz, which limits the longest tap.
        _line = new float[(int)(sampleRate * 0.06) + 2];
    }

    public void Set(DoublerSettings s)
    {
        _ratioUp = Math.Pow(2, s.DetuneCents / 1200.0);
        _ratioDown = 1.0 / _ratioUp;
        _delayA = Math.Clamp((int)(s.DelayMs * _rate / 1000.0), 1, _line.Length - 1);
        // The second tap is 1.37 times the first; both are clamped to 1..capacity-1 so one wrap
        // suffices when reading.
        _delayB = Math.Clamp((int)(s.DelayMs * 1.37 * _rate / 1000.0), 1, _line.Length - 1);
        float level = (float)(s.Level / 100.0) * 0.7f;
        // Width 100 gives angle 0 (up tap fully left, down tap fully right); width 0 gives π/4, so
        // each side gets about 0.707 of the level.
        double angle = (1.0 - (s.Width / 100.0)) * Math.PI / 4;
        _aLeft = level * (float)Math.Cos(angle);
        _aRight = level * (float)Math.Sin(angle);
        _bLeft = _aRight;
        _bRight = _aLeft;
    }

    public void Reset()
    {
        _up.Reset();
        _down.Reset();
        Array.Clear(_line);
    }

    public void Process(ReadOnlySpan<float> mono, Span<float> stereo)
    {
        int cap = _line.Length;
        for (int i = 0; i < mono.Length; i++)
        {
            _line[_write] = mono[i];
            int r0 = _write - _delayA;
            int r1 = _write - _delayB;
            if (r0 < 0)
                r0 += cap;
            if (r1 < 0)
                r1 += cap;
            float up = _up.Process(_line[r0], _ratioUp);
            float down = _down.Process(_line[r1], _ratioDown);
            // Adds rather than overwrites, so stereo must already hold the dry signal and be at
            // least twice the mono length.
            stereo[2 * i] += (up * _aLeft) + (down * _bLeft);
            stereo[2 * i + 1] += (up * _aRight) + (down * _bRight);
            if (++_write == cap)
                _write = 0;
        }
    }
}
