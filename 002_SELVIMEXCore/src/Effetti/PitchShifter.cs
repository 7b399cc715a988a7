namespace SELVIMEX.Core.Effetti;

/// <summary>
/// Canvi de to en temps real per granulació de dos grans desfasats mitja
/// finestra, amb latència igual a la meitat de la finestra.
/// </summary>
public sealed class PitchShifter
{
    private readonly float[] _line;
    private readonly double _window;
    private readonly double _min;
    private int _write;
    private double _phase;

    public PitchShifter(int sampleRate, double windowMs = 25)
    {
        // At least 64 samples; at 48000 Hz with 25 ms, 1200 samples.
        _window = Math.Max(64, sampleRate * windowMs / 1000);
        _min = 2;
        // Must hold the longest delay (_min + _window) plus the interpolation neighbour.
        _line = new float[(int)(_min + _window) + 4];
    }

    public double LatencySamples => _min + _window / 2;

    public void Reset()
    {
        Array.Clear(_line);
        _phase = 0;
    }

    public float Process(float x, double ratio)
    {
        var size = _line.Length;
        _line[_write] = x;

        // Dos grans desfasats mitja finestra, amb fos encreuat de tipus Hann.
        var phase2 = _phase + 0.5;
        if (phase2 >= 1) phase2 -= 1;
        // Each grain gets zero weight exactly where its delay wraps: at _phase 0, grain 1 (1 − w2
        // = 0), and at _phase 0.5, grain 2.
        var w2 = 0.5 + 0.5 * Math.Cos(2 * Math.PI * _phase);
        double result = ReadLine(_min + _phase * _window) * (1 - w2)
                      + ReadLine(_min + phase2 * _window) * w2;

        // Ratio > 1 shrinks the delay each sample (reading faster, higher pitch), ratio 1 holds it
        // fixed. Floor keeps _phase in [0, 1) for either sign.
        _phase += (1 - ratio) / _window;
        _phase -= Math.Floor(_phase);

        if (++_write == size) _write = 0;
        return (float)result;
    }

    private float ReadLine(double delay)
    {
        var position = _write - delay;
        var size = _line.Length;
        if (position < 0) position += size;
        var index = (int)position;
        var frac = (float)(position - index);
        var next = index + 1 == size ? 0 : index + 1;
        return _line[index] + (_line[next] - _line[index]) * frac;
    }
}
