namespace SELVIMEX.Core.Effetti;

/// <summary>
/// Eco / delay fino a 1,6 secondi: feedback con filtro passa basso e opzione ping-pong. Il ritardo è interpolato in modo
/// lineare, e il tempo scivola verso quello nuovo invece di saltare, per non fare schioccare il segnale quando cambia.
/// </summary>
public sealed class Echo
{
    private readonly int _rate;
    private readonly float[] _left, _right;
    private int _write;
    private float _delay, _target;
    private float _feedback, _level;
    private bool _pingPong;
    private float _damp;
    private float _lpLeft, _lpRight;
    private bool _wasOn;

    public Echo(int rate)
    {
        _rate = rate;
        // The lines are 1.6 s long. A TimeMs over 1600 would give a delay that one wrap in Read
        // cannot bring back inside the buffer.
        int cap = (int)((rate * 1600) / 1000.0);
        _left = new float[cap];
        _right = new float[cap];
    }

    public void Set(EchoSettings s)
    {
        _target = (float)(s.TimeMs * _rate / 1000.0);
        // On the first Set the delay jumps straight to the target instead of gliding up from zero.
        if (_delay == 0)
            _delay = _target;
        _feedback = (float)(s.Feedback / 100.0);
        _level = (float)(s.Level / 100.0);
        _pingPong = s.PingPong;
        // Damping pole for the feedback low-pass; a higher HighCutHz gives a smaller coefficient
        // and brighter repeats.
        _damp = (float)Math.Exp(-2.0 * Math.PI * s.HighCutHz / _rate);
    }

    public void Clear()
    {
        Array.Clear(_left);
        Array.Clear(_right);
        _lpLeft = _lpRight = 0;
    }

    public void Process(ReadOnlySpan<float> mono, Span<float> stereo, bool on)
    {
        if (!on) { _wasOn = false; return; }
        // Alla riaccensione si riparte da linee vuote, e con il tempo già al suo valore: non c'è
        // niente che possa schioccare, e la catena nuova non fa scivolare l'eco dal tempo di serie.
        if (!_wasOn) { Clear(); _delay = _target; }
        _wasOn = true;
        int cap = _left.Length;
        for (int i = 0; i < mono.Length; i++)
        {
            // The delay glides about 0.05% of the remaining gap per sample, a time constant of
            // 2000 samples.
            _delay += (_target - _delay) * 0.0005f;
            float l = Read(_left, _delay), r = Read(_right, _delay);
            _lpLeft = (_damp * _lpLeft) + ((1 - _damp) * l);
            _lpRight = (_damp * _lpRight) + ((1 - _damp) * r);
            if (Math.Abs(_lpLeft) < 1e-20f) _lpLeft = 0;
            if (Math.Abs(_lpRight) < 1e-20f) _lpRight = 0;
            if (_pingPong)
            {
                // Incrocio: le repliche rimbalzano tra le cuffie a destra e a sinistra
                _left[_write] = mono[i] + (_lpRight * _feedback);
                // In ping-pong the right line is fed only by the left repeats, so the dry signal
                // enters on the left alone.
                _right[_write] = _lpLeft * _feedback;
            }
            else
            {
                _left[_write] = mono[i] + (_lpLeft * _feedback);
                _right[_write] = _left[_write];
            }
            stereo[2 * i] += l * _level;
            stereo[(2 * i) + 1] += (_pingPong ? r : l) * _level;
            if (++_write == cap)
                _write = 0;
        }
    }

    private float Read(float[] line, float delay)
    {
        var d = _write - delay;
        int cap = line.Length;
        if (d < 0)
            d += cap;
        int a = (int)d;
        float frac = d - a;
        int b = a + 1 == cap ? 0 : a + 1;
        // Lineare: su un ritorno tenuto basta, e costa niente di fronte all'interpolazione di ordine superiore.
        return line[a] + ((line[b] - line[a]) * frac);
    }
}
