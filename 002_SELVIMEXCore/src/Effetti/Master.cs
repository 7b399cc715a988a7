using System.Text.Json.Serialization;
using SELVIMEX.Core.Audio;

namespace SELVIMEX.Core.Effetti;

// ═══════ EQ grafico master gestito (unità dedicata) ════════════════════════
//
// Come l'armonizzatore: oggetto a sé con le proprie impostazioni, attivo per
// scelta o quando il Mastering ne fornisce la curva.

/// <summary>10 bande a ottava a +/-12 dB più filtri bassi e alti.</summary>
public sealed class MasterEqSettings
{
    public const int BandCount = 10;
    public const double MaxDb = 12;
    public const double LowCutOff = 20, HighCutOff = 20000;

    /// <summary>Centri in Hz (ottave ISO).</summary>
    public static readonly IReadOnlyList<double> Frequencies =
        [31.5, 63, 125, 250, 500, 1000, 2000, 4000, 8000, 16000];

    public bool On { get; set; } = true;

    /// <summary>Guadagno per banda in dB : esattamente <see cref="BandCount"/> valori.</summary>
    public double[] Bands { get; set; } = new double[BandCount];

    /// <summary>Gain globale in dB applicato dopo filtri e bande (preset Volume).</summary>
    public double LevelDb { get; set; }

    /// <summary>Filtro taglio-bassi (HPF) in Hz ; sotto ~20 Hz è disattivato.</summary>
    public double LowCutHz { get; set; } = LowCutOff;

    /// <summary>Filtro taglia-alti (LPF) in Hz ; sopra ~20 kHz è disattivato.</summary>
    public double HighCutHz { get; set; } = HighCutOff;

    /// <summary>True se l'EQ non altera nulla : nessuna banda, filtri spenti, livello 0.</summary>
    [JsonIgnore]
    public bool IsFlat =>
        Bands.All(b => b == 0) && LowCutHz <= LowCutOff && HighCutHz >= HighCutOff && LevelDb == 0;

    /// <summary>Acceso con almeno un ritocco : solo così costa qualcosa.</summary>
    [JsonIgnore]
    public bool IsActive => On && !IsFlat;
}

/// <summary>Impostazioni del compressore bus stereo del master.</summary>
public sealed class MasterCompressorSettings
{
    public bool On { get; set; }
    public double ThresholdDb { get; set; } = -18;
    public double Ratio { get; set; } = 2.5;
    public double AttackMs { get; set; } = 20;
    public double ReleaseMs { get; set; } = 250;
    public double KneeDb { get; set; } = 6;
    public double MakeupDb { get; set; }
}

/// <summary>Equalizzatore grafico : 10 biquad peaking in cascata per canale,
/// attivi solo sulle bande con guadagno non nullo, più HPF/LPF a Q
/// Butterworth. Stato persistente tra processi ; nessuna allocazione di stato.</summary>
public sealed class GraphicEq
{
    private const double BandQ = 1.41;

    private readonly int _rate;
    private readonly int _channels;
    private readonly Biquad[][] _bands;   // [banda][canale]
    private readonly Biquad[] _lowCut, _highCut;
    private int _activeCount;
    private bool _lowCutOn, _highCutOn;
    private readonly bool[] _bandOn = new bool[MasterEqSettings.BandCount];
    private readonly int[] _active = new int[MasterEqSettings.BandCount];   // indici delle bande attive in cascata
    private float _level = 1, _levelTarget = 1;

    public GraphicEq(int rate, int channels)
    {
        _rate = rate;
        _channels = Math.Max(1, channels);
        _bands = Enumerable.Range(0, MasterEqSettings.BandCount).Select(_ => NewFilters()).ToArray();
        _lowCut = NewFilters();
        _highCut = NewFilters();
    }

    private Biquad[] NewFilters() => Enumerable.Range(0, _channels).Select(_ => new Biquad()).ToArray();

    public void Set(MasterEqSettings s)
    {
        _activeCount = 0;
        for (int b = 0; b < MasterEqSettings.BandCount; b++)
        {
            // A shorter Bands array leaves the missing bands flat instead of throwing.
            double db = b < s.Bands.Length ? s.Bands[b] : 0;
            bool on = db != 0;
            if (on)
            {
                foreach (var f in _bands[b])
                {
                    // Reset only when a band turns on; a band already running keeps its state so
                    // changing its gain does not click.
                    if (!_bandOn[b]) f.Reset();   // ripartenza: niente trascinamento del transitorio precedente
                    f.Peak(_rate, MasterEqSettings.Frequencies[b], BandQ, db);
                }
                _active[_activeCount++] = b;
            }
            _bandOn[b] = on;
        }

        // Cutoffs at or beyond the 20 Hz and 20 kHz limits switch the filter off entirely.
        bool lc = s.LowCutHz > MasterEqSettings.LowCutOff;
        if (lc)
            foreach (var f in _lowCut) { if (!_lowCutOn) f.Reset(); f.HighPass(_rate, s.LowCutHz, 0.7071); }
        _lowCutOn = lc;

        bool hc = s.HighCutHz < MasterEqSettings.HighCutOff;
        if (hc)
            foreach (var f in _highCut) { if (!_highCutOn) f.Reset(); f.LowPass(_rate, s.HighCutHz, 0.7071); }
        _highCutOn = hc;

        // The level is not applied here; Process ramps towards it over the next buffer.
        _levelTarget = Dsp.DbToGain(s.LevelDb);
    }

    public void Reset()
    {
        foreach (var arr in _bands) foreach (var f in arr) f.Reset();
        foreach (var f in _lowCut) f.Reset();
        foreach (var f in _highCut) f.Reset();
        // After a reset no ramp is pending; the level jumps straight to the target.
        _level = _levelTarget;
    }

    /// <summary>Bus interleaved, mono o qualunque numero di canali.
    /// Il rampante di livello copre un buffer intero.</summary>
    public void Process(Span<float> x)
    {
        // Trailing samples that do not fill a whole frame are left untouched.
        int count = x.Length - (x.Length % _channels);
        for (int ch = 0; ch < _channels; ch++)
        {
            var lp = _lowCut[ch];
            var hp = _highCut[ch];
            for (int i = ch; i < count; i += _channels)
            {
                float v = x[i];
                if (_lowCutOn) v = lp.Process(v);
                // Only bands with non-zero gain are run, in ascending band order.
                for (int a = 0; a < _activeCount; a++) v = _bands[_active[a]][ch].Process(v);
                if (_highCutOn) v = hp.Process(v);
                x[i] = v;
            }
        }

        float from = _level, to = _levelTarget;
        // The target is reached at the end of this buffer whatever its length.
        _level = to;
        if (from == 1 && to == 1) return;   // non costa toccare la memoria se il volume sta fermo
        int frames = count / _channels;
        for (int f = 0; f < frames; f++)
        {
            // Linear ramp that reaches the target on the last frame: with 4 frames from 1 to 0.5
            // the gains are 0.875, 0.75, 0.625, 0.5.
            float level = from + (to - from) * (f + 1) / frames;
            for (int ch = 0; ch < _channels; ch++) x[f * _channels + ch] *= level;
        }
    }
}

/// <summary>Compressore bus stereo a detector unico per tutti i canali
/// (un compressore sul bus ha un solo guadagno per frame).</summary>
public sealed class BusCompressor
{
    private readonly int _rate;
    private readonly float _rms;   // coefficiente dell'inviluppo RMS (~10 ms)
    private float _attack, _release;
    private double _threshold, _slope, _knee;
    private float _makeup;
    private float _meanSquare, _reduction;   // stato dell'inviluppo
    private float _meter;   // riduzione massima dell'ultimo buffer in dB

    public BusCompressor(int rate)
    {
        _rate = rate;
        _rms = Dsp.Coefficient(10, _rate);
        _threshold = -18;
        _knee = 6;
        _makeup = 1f;
    }

    public float ReductionDb
    {
        get => Volatile.Read(in _meter);
        private set => Volatile.Write(ref _meter, value);
    }

    public void Set(MasterCompressorSettings s)
    {
        _attack = Dsp.Coefficient(s.AttackMs, _rate);
        _release = Dsp.Coefficient(s.ReleaseMs, _rate);
        _threshold = s.ThresholdDb;
        // Ratio below 1 is treated as 1, giving slope 0 and no reduction; ratio 4 gives slope
        // 0.75.
        _slope = 1 - 1 / Math.Max(1, s.Ratio);
        _knee = s.KneeDb;
        _makeup = Dsp.DbToGain(s.MakeupDb);
    }

    public void Reset()
    {
        _meanSquare = 0;
        _reduction = 0;
        ReductionDb = 0;
    }

    /// <summary>Riduzione in dB per un livello dato, con ginocchio morbido.</summary>
    public double Reduction(double levelDb) =>
        Dsp.CompressorReduction(levelDb, _threshold, _slope, _knee);

    /// <summary>Guadagni per frame del compressore sul bus ; aggiorna anche
    /// <see cref="ReductionDb"/> con la riduzione massima del buffer.</summary>
    public void ComputeGains(ReadOnlySpan<float> x, int channels, Span<float> gains)
    {
        // Frames beyond the gains buffer get no gain computed; channels must be non-zero.
        int count = Math.Min(gains.Length, x.Length / channels);
        float max = 0;
        for (int f = 0; f < count; f++)
        {
            float frame = 0;   // rilevamento di picco tra i canali : il bus è linked, una sola curva
            for (int c = 0; c < channels; c++) { float a = Math.Abs(x[f * channels + c]); if (a > frame) frame = a; }
            _meanSquare = _rms * _meanSquare + (1 - _rms) * frame * frame;
            // Below about -120 dB the level is pinned to -120 rather than taking the log of near
            // zero.
            double level = _meanSquare < 1e-12f ? -120 : 10 * Math.Log10(_meanSquare);
            float target = (float)Reduction(level);
            // Rising reduction uses the attack coefficient, falling uses release.
            float coeff = target > _reduction ? _attack : _release;
            _reduction = coeff * _reduction + (1 - coeff) * target;
            // Tiny residual reduction snaps to zero, so the gain becomes exactly the makeup.
            if (_reduction < 1e-4f) _reduction = 0;
            if (_reduction > max) max = _reduction;
            gains[f] = _reduction == 0 ? _makeup : _makeup * Dsp.DbToGain(-_reduction);
        }
        // Written once per buffer with a volatile write so another thread can read the meter.
        ReductionDb = max;
    }

    /// <summary>Applied after <see cref="ComputeGains"/>.</summary>
    public static void ApplyGains(Span<float> x, int channels, ReadOnlySpan<float> gains)
    {
        int count = Math.Min(gains.Length, x.Length / channels);
        for (int f = 0; f < count; f++)
        {
            float g = gains[f];
            // Unity gain frames are skipped; this happens only with no reduction and 0 dB makeup.
            if (g == 1) continue;
            for (int c = 0; c < channels; c++) x[f * channels + c] *= g;
        }
    }
}
