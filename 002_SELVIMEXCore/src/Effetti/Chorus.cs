namespace SELVIMEX.Core.Effetti;

/// <summary>
/// Chorus e flanger: una sola linea ritardata modulata in seno, tap di sinistra e tap di destra sfasati di 90 gradi; il feedback
/// si attiva soltanto in modalità flanger.
/// </summary>
public sealed class Chorus
{
    private readonly int _rate;
    private readonly float[] _line;
    private int _write;
    private double _phase, _step;
    private double _baseDelay, _depth;
    private float _feedback, _level;
    private float _lastLeft;
    private bool _wasOn;

    public Chorus(int sampleRate)
    {
        _rate = sampleRate;
        // At 48000 Hz this is 1924 samples. The largest chorus read is 8 + 12 = 20 ms, inside the
        // buffer.
        var capacita = (int)(sampleRate * 0.04) + 4; // 40 ms: ampiamente sopra ritardo massimo più escursione
        _line = new float[capacita];
    }

    public void Set(ChorusSettings s)
    {
        bool flanger = s.Mode == "flanger";
        _step = 2 * Math.PI * s.RateHz / _rate;
        _baseDelay = (flanger ? 0.5 : 8.0) * _rate / 1000;
        _depth = (flanger ? 3.5 : 12.0) * _rate / 1000 * s.Depth / 100;
        // Feedback is used only in flanger mode; in chorus mode it is zero and the line carries
        // only fresh input.
        _feedback = flanger ? (float)(s.Feedback / 100) : 0;
        _level = (float)(s.Level / 100);
    }

    public void Process(ReadOnlySpan<float> mono, Span<float> stereo, bool on)
    {
        if (!on) { _wasOn = false; return; }
        if (!_wasOn) { Array.Clear(_line); _lastLeft = 0; }
        _wasOn = true;
        int cap = _line.Length;
        for (int i = 0; i < mono.Length; i++)
        {
            // Feedback uses the left tap of the previous sample only.
            _line[_write] = mono[i] + _lastLeft * _feedback;
            _phase += _step;
            if (_phase > 2 * Math.PI)
                _phase -= 2 * Math.PI;
            // Un LFO per i due canali, 90 gradi di sfasamento: è proprio quello che li fa "muovere l'uno intorno all'altro"
            float left = Read(_baseDelay + (_depth * (0.5 + 0.5 * Math.Sin(_phase))));
            float right = Read(_baseDelay + (_depth * (0.5 + 0.5 * Math.Cos(_phase))));
            // Very small values are set to zero so the feedback loop does not decay into
            // denormals.
            _lastLeft = Math.Abs(left) < 1e-20f ? 0 : left;
            stereo[2 * i] += left * _level;
            stereo[2 * i + 1] += right * _level;
            if (++_write == cap)
                _write = 0;
        }
    }

    private float Read(double delay)
    {
        int cap = _line.Length;
        double d = _write - delay;
        // One wrap is enough because every delay is smaller than the line length.
        if (d < 0) d += cap;
        int a = (int)d;
        float frac = (float)(d - a);
        // The neighbour sample wraps to index 0 at the end of the circular buffer.
        int b = a + 1 == cap ? 0 : a + 1;
        return _line[a] + ((_line[b] - _line[a]) * frac);
    }
}
