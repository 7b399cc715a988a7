using SELVIMEX.Core.Audio;

namespace SELVIMEX.Core.Effetti;

/// <summary>
/// Pitch detection en temps real via diferència normalitzada acumulada (CMND, estil YIN):
/// a cada salt cerca el primer mínim per sota del llindar dins del rang de retards.
/// El senyal es decima a ~16 kHz amb un passabaix de dues seccions previ; així el cost
/// O(n·m) queda lleuger fins i tot amb freqüències altes de mostreig. El resultat
/// s'actualitza cada 10 ms.
/// </summary>
public sealed class PitchDetector
{
    private const double Threshold = 0.15;
    private const float SilenceRms = 0.003f; // ~-50 dBFS sobre la finestra

    private readonly int _decimation;
    private readonly double _rate;
    private readonly int _window;
    private readonly int _maxTau;
    private readonly int _hop;
    private readonly Biquad _aa1 = new();
    private readonly Biquad _aa2 = new();
    private readonly float[] _ring;
    private readonly float[] _frame;
    private readonly double[] _diff;
    private int _write;
    private int _filled;
    private int _phase;
    private int _sinceHop;
    private int _minLag;
    private int _maxLag;

    public PitchDetector(int sampleRate)
    {
        // Decimation factor, for example 48000 Hz gives 3 (analysis at 16000 Hz), 44100 Hz gives 2
        // (22050 Hz), and any rate below 32000 Hz gives 1, so no decimation.
        _decimation = Math.Max(1, sampleRate / 16000);
        _rate = (double)sampleRate / _decimation;
        // Both sections run at the input rate because they see every sample before decimation. The
        // 0.42·_rate cutoff stays below the decimated Nyquist (0.5·_rate). Q values 0.5412 and
        // 1.3066 make the pair a fourth-order Butterworth.
        _aa1.LowPass(sampleRate, 0.42 * _rate, 0.5412);
        _aa2.LowPass(sampleRate, 0.42 * _rate, 1.3066);
        _window = (int)(_rate * 0.025);
        // Longest lag covers 50 Hz, plus 2 so the parabolic fit has a right-hand neighbour. At
        // 16000 Hz this is 322.
        _maxTau = (int)(_rate / 50) + 2;
        _hop = (int)(_rate * 0.010);
        // Holds one window plus the longest lag, so every lag compares a full window.
        _ring = new float[_window + _maxTau + 2];
        _frame = new float[_ring.Length];
        _diff = new double[_maxTau + 2];
        SetRange(60, 1100);
    }

    /// <summary>Freqüència detectada (Hz); 0 si no hi ha to.</summary>
    public double Frequency { get; private set; }

    /// <summary>Confiança 0..1 del resultat.</summary>
    public double Confidence { get; private set; }

    /// <summary>
    /// Fixa el rang de cerca. Un rang més estret ignora els retards de fora,
    /// cosa que evita errors d'octava.
    /// </summary>
    public void SetRange(double minHz, double maxHz)
    {
        // Example at 16000 Hz with 60..1100 Hz: _maxLag = ceil(266.7) = 267 and _minLag =
        // floor(14.5) = 14. Frequencies below 50 Hz are clamped to 50 Hz, whose lag fits in _diff.
        _maxLag = Math.Clamp((int)Math.Ceiling(_rate / Math.Max(50, minHz)), 3, _maxTau);
        // Max(minHz + 1, maxHz) and the clamp to _maxLag − 1 keep _minLag < _maxLag even for an
        // inverted or empty range.
        _minLag = Math.Clamp((int)Math.Floor(_rate / Math.Max(minHz + 1, maxHz)),
            2, _maxLag - 1);
    }

    public void Reset()
    {
        Array.Clear(_ring);
        _filled = _write = _phase = _sinceHop = 0;
        _aa1.Reset();
        _aa2.Reset();
        Frequency = 0;
        Confidence = 0;
    }

    /// <summary>
    /// Avança el detector amb un bloc mono. A cada salt s'actualitza
    /// <see cref="Frequency"/>; torna <c>true</c> en aquell bloc.
    /// </summary>
    public bool Process(ReadOnlySpan<float> x)
    {
        var updated = false;
        for (var i = 0; i < x.Length; i++)
        {
            var filtered = _aa2.Process(_aa1.Process(x[i]));
            if (++_phase < _decimation)
                continue;

            _phase = 0;
            _ring[_write] = filtered;
            if (++_write == _ring.Length) _write = 0;
            if (_filled < _ring.Length) _filled++;

            // Nothing is reported until the ring has filled once; after that, one analysis per hop
            // (10 ms).
            if (++_sinceHop < _hop || _filled < _ring.Length)
                continue;
            _sinceHop = 0;
            Analyze();
            updated = true;
        }
        return updated;
    }

    private void Analyze()
    {
        var length = _ring.Length;
        // _write points at the oldest sample, so _frame is in time order, oldest first.
        for (var i = 0; i < length; i++)
            _frame[i] = _ring[(_write + i) % length];

        // Energia de la part analitzada; per sota del llindar es considera silenci.
        var energy = 0.0;
        // With a narrowed range, _maxLag < _maxTau, so the analysis uses only the newest _window +
        // _maxLag samples.
        var windowStart = length - _window - _maxLag;
        for (var i = windowStart; i < windowStart + _window + _maxLag; i++)
            energy += (double)_frame[i] * _frame[i];
        if (Math.Sqrt(energy / (_window + _maxLag)) < SilenceRms)
        {
            Frequency = 0;
            Confidence = 0;
            return;
        }

        _diff[0] = 1;
        var runningSum = 0.0;
        for (var tau = 1; tau <= _maxLag; tau++)
        {
            var sum = 0.0;
            for (var i = windowStart; i < windowStart + _window; i++)
            {
                var d = _frame[i] - _frame[i + tau];
                sum += (double)d * d;
            }
            runningSum += sum;
            // Cumulative mean normalisation: d'(τ) = d(τ)·τ / Σ d(1..τ). A zero running sum
            // (constant signal) yields 1 instead of a division by zero.
            _diff[tau] = runningSum > 0 ? sum * tau / runningSum : 1;
        }

        // El primer mínim per sota del llindar.
        var best = -1;
        for (var tau = _minLag; tau <= _maxLag; tau++)
        {
            if (_diff[tau] >= Threshold)
                continue;
            // After the threshold is crossed, walk down to the bottom of that dip rather than
            // stopping at its edge.
            while (tau + 1 <= _maxLag && _diff[tau + 1] < _diff[tau])
                tau++;
            best = tau;
            break;
        }
        if (best < 0)
        {
            Frequency = 0;
            Confidence = 0;
            return;
        }

        // Interpolació parabòlica al voltant del mínim.
        var offset = 0.0;
        // Needs both neighbours; best < _maxLag guarantees _diff[best + 1] was computed in this
        // frame.
        if (best > 1 && best < _maxLag)
        {
            var a = _diff[best - 1];
            var b = _diff[best];
            var c = _diff[best + 1];
            var denominator = a - 2 * b + c;
            // A positive denominator means the three points form a real minimum; otherwise the
            // integer lag is used as is.
            if (denominator > 1e-12)
                offset = Math.Clamp(0.5 * (a - c) / denominator, -0.5, 0.5);
        }

        // Example: rate 16000, best 80, offset 0 gives 200 Hz.
        Frequency = _rate / (best + offset);
        Confidence = Math.Clamp(1 - _diff[best], 0, 1);
    }
}
