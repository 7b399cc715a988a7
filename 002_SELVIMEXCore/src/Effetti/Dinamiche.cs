namespace SELVIMEX.Core.Effetti;

public static class Dsp
{
    /// <summary>Decibel a moltiplicatore lineare.</summary>
    public static float DbToGain(double db) => (float)Math.Pow(10, db / 20.0);

    /// <summary>
    /// Gains at or below 1e-6 (-120 dB) are pinned to -120, so zero never reaches Log10.
    /// </summary>
    public static double GainToDb(double gain) => gain <= 1e-6 ? -120 : 20.0 * Math.Log10(gain);

    /// <summary>Coefficiente di un inviluppo ad un polo per una costante di tempo in millisecondi.</summary>
    public static float Coefficient(double ms, int rate) => ms <= 0 ? 0f : (float)Math.Exp(-1000.0 / (ms * rate));

    /// <summary>Perdita di gain del compressore in decibel: zero sotto la soglia meno metà ginocchio.</summary>
    public static double CompressorReduction(double levelDb, double threshold, double slope, double knee)
    {
        double d = levelDb - threshold;
        if (d <= -knee / 2)
            return 0;
        // Above the knee the reduction is slope × overshoot: ratio 4 gives slope 0.75, so 10 dB
        // over loses 7.5 dB.
        if (d >= knee / 2)
            return d * slope;
        // Ginocchio morbido di Knee dB: la curva entra pian piano, senza uno scalino alla soglia
        double t = d + (knee / 2);
        // Quadratic inside the knee; at d = knee/2 this gives slope·knee/2, the same as the
        // straight part, so the curve is continuous.
        return slope * t * t / (2 * knee);
    }
}

/// <summary>
/// Gate con isteresi: si apre a una soglia e si richiude solo sotto una più bassa di 4 dB, dopo un tempo di tenuta di
/// 50 ms; la chiusura segue il rilascio impostato.
/// </summary>
public sealed class NoiseGate
{
    private int _rate;
    private readonly float _envAttack, _envRelease, _openCoef;
    private readonly int _holdFrames;
    private float _closeCoef, _openAt, _closeAt;
    private float _env, _gain;
    private int _hold;

    public NoiseGate(int rate)
    {
        _rate = rate;
        _envAttack = Dsp.Coefficient(1, _rate);
        _envRelease = Dsp.Coefficient(30, _rate);
        _openCoef = Dsp.Coefficient(1, _rate);
        // Hold of 50 ms, counted per sample.
        _holdFrames = _rate / 20;
        _closeCoef = Dsp.Coefficient(200, _rate);
        _openAt = Dsp.DbToGain(-55);
        _closeAt = Dsp.DbToGain(-59);
    }

    public bool IsOpen { get; private set; }

    public void Reset()
    {
        _env = _gain = 0;
        _hold = 0;
        IsOpen = false;
    }

    public void Set(GateSettings s)
    {
        _openAt = Dsp.DbToGain(s.ThresholdDb);
        _closeAt = Dsp.DbToGain(s.ThresholdDb - 4);
        // The smoother for the closing gain uses a third of the release time as its time constant.
        _closeCoef = Dsp.Coefficient(s.ReleaseMs / 3, _rate);
    }

    public void Process(Span<float> x)
    {
        for (int i = 0; i < x.Length; i++)
        {
            float level = Math.Abs(x[i]);
            _env = level > _env ? (_envAttack * _env) + ((1 - _envAttack) * level) : (_envRelease * _env) + ((1 - _envRelease) * level);
            if (_env >= _openAt)
            {
                IsOpen = true;
                _hold = _holdFrames;
            }
            else if (_env < _closeAt && _hold > 0)
            {
                // The hold counts down only while the envelope is under the lower threshold.
                // Between the two thresholds the countdown pauses and the gate stays open.
                if (--_hold == 0)
                    IsOpen = false;
            }

            float target = IsOpen ? 1f : 0f;
            float coef = target > _gain ? _openCoef : _closeCoef;
            _gain = (coef * _gain) + ((1 - coef) * target);
            // Tiny gains are snapped to zero so a closed gate outputs exact silence.
            if (_gain < 1e-5f)
                _gain = 0f;
            x[i] *= _gain;
        }
    }
}

/// <summary>
/// Compressore con ginocchio morbido e detector peak sull'inviluppo.
/// </summary>
public sealed class Compressor
{
    private int _rate;
    private const double Knee = 6.0;
    private float _attack, _release;
    private double _threshold, _slope;
    private float _makeup;
    private float _env;
    private float _reduction;

    public Compressor(int rate)
    {
        _rate = rate;
        _makeup = 1;
    }

    public float ReductionDb => _reduction;

    public void Reset() => _env = _reduction = 0;

    public void Set(CompressorSettings s)
    {
        _attack = Dsp.Coefficient(s.AttackMs, _rate);
        _release = Dsp.Coefficient(s.ReleaseMs, _rate);
        _threshold = s.ThresholdDb;
        // Ratios below 1 are treated as 1, which gives slope 0 and no compression.
        _slope = 1.0 - (1.0 / Math.Max(1, s.Ratio));
        _makeup = Dsp.DbToGain(s.MakeupDb);
    }

    public void Process(Span<float> x)
    {
        for (int i = 0; i < x.Length; i++)
        {
            float level = Math.Abs(x[i]);
            _env = level > _env ? (_attack * _env) + ((1 - _attack) * level) : (_release * _env) + ((1 - _release) * level);
            _reduction = (float)Reduction(Dsp.GainToDb(_env));
            x[i] *= _makeup * Dsp.DbToGain(-_reduction);
        }
    }

    /// <summary>Perdita di gain in decibel per un livello.</summary>
    public double Reduction(double levelDb) => Dsp.CompressorReduction(levelDb, _threshold, _slope, Knee);
}

/// <summary>
/// De-esser: una sidechain passa-alto segue la banda sibilante con un inviluppo e, sopra soglia, uno shelf alto attenua
/// il segnale di al massimo 15 dB. Non usa dB positivi.
/// </summary>
public sealed class DeEsser
{
    private int _rate;
    private const int Step = 32;
    private readonly Audio.Biquad _sidechain, _shelf;
    private readonly float _attack, _release;
    private double _threshold;
    private double _freq;
    private float _env;
    private double _appliedDb;

    public DeEsser(int rate)
    {
        _rate = rate;
        _sidechain = new Audio.Biquad();
        _shelf = new Audio.Biquad();
        // Attacco rapido, rilascio lento
        _attack = Dsp.Coefficient(0.5, _rate);
        _release = Dsp.Coefficient(60, _rate);
        _threshold = -30;
        _appliedDb = double.NaN;
    }

    public void Reset()
    {
        _env = 0;
        _sidechain.Reset();
        _shelf.Reset();
    }

    public void Set(DeEsserSettings s)
    {
        if (s.FrequencyHz != _freq)
        {
            _sidechain.HighPass(_rate, s.FrequencyHz, 0.7071);
            // NaN never equals any value, so the shelf is forced to be recomputed on the next
            // block.
            _appliedDb = double.NaN;
        }

        _freq = s.FrequencyHz;
        // Example: Amount 40 gives a threshold of -24 dB.
        _threshold = -10 - (0.35 * s.Amount);
    }

    public void Process(Span<float> x)
    {
        // L'attenuazione viene ricalcolata a blocchi: l'inviluppo decade su decine di millisecondi.
        for (int block = 0; block < x.Length; block += Step)
        {
            var span = x.Slice(block, Math.Min(Step, x.Length - block));
            // Inviluppo della sola banda sibilante sulla sidechain
            for (int i = 0; i < span.Length; i++)
            {
                float v = Math.Abs(_sidechain.Process(span[i]));
                _env = v > _env ? (_attack * _env) + ((1 - _attack) * v) : (_release * _env) + ((1 - _release) * v);
            }

            double over = Dsp.GainToDb(_env) - _threshold;
            // The cut is three quarters of the overshoot, capped at 15 dB.
            double db = over > 0 ? -Math.Min(15, over * 0.75) : 0;
            db = Math.Round(db * 4) / 4; // scalini di 0,25 dB, per non ricalcolare il filtro ad ogni blocco

            if (db != _appliedDb)
            {
                _shelf.HighShelf(_rate, _freq * 0.8, db);
                _appliedDb = db;
            }

            _shelf.Process(span);
        }
    }
}
