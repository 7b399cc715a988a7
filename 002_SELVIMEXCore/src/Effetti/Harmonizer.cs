using SELVIMEX.Core.Audio;

namespace SELVIMEX.Core.Effetti;

/// <summary>
/// Armonizzatore stile Voicemod: rileva la nota cantata e somma 1-2 voci a intervalli
/// fissi, opzionalmente quantizzate sulla scala del MIDI. Voci solo in posizione stereo.
/// </summary>
public sealed class Harmonizer
{
    /// <summary>
    /// Pitch is re-detected and voice targets updated once every 32 samples; the last block may be
    /// shorter.
    /// </summary>
    private const int DetectHop = 32;

    private readonly int _rate;
    private readonly PitchDetector _detector;
    private readonly Voice[] _voices;
    private HarmonizerSettings _s = new();
    /// <summary>
    /// All twelve pitch classes allowed until Set supplies a scale mask.
    /// </summary>
    private int _mask = Scales.AllNotes;
    private double _reference = 440;

    public Harmonizer(int sampleRate)
    {
        _rate = sampleRate;
        _detector = new PitchDetector(sampleRate);
        _voices = [new Voice(sampleRate), new Voice(sampleRate)];
    }

    /// <summary>Nuove impostazioni; mask = scala MIDI da seguire; tune dà riferimento e octave range.</summary>
    public void Set(HarmonizerSettings s, int mask, AutoTuneSettings tune)
    {
        _s = s;
        _mask = mask;
        _reference = tune.ReferenceHz;
        var (lo, hi, _) = VoiceTypes.Range(tune.Voice);
        _detector.SetRange(lo, hi);
        _voices[0].Set(s.Interval1, s.Level1, s.Pan1);
        _voices[1].Set(s.Interval2, s.Level2, s.Pan2);
    }

    public void Reset()
    {
        _detector.Reset();
        foreach (var v in _voices) v.Reset();
    }

    /// <summary>Somma le voci a <paramref name="stereo"/> (interleaved L/R, in corso di mix).</summary>
    public void Process(ReadOnlySpan<float> mono, Span<float> stereo)
    {
        // smoothing a un polo sul pitch delle voci, costante di tempo 15 ms
        double alpha = Math.Exp(-1000.0 / (15 * _rate));

        for (int n = 0; n < mono.Length; n += DetectHop)
        {
            var blocco = mono.Slice(n, Math.Min(DetectHop, mono.Length - n));
            // Detection only runs when following the scale, so the detector state is not advanced
            // otherwise.
            if (_s.FollowScale && _detector.Process(blocco) && _detector.Frequency > 0)
            {
                // Converts Hz to a fractional MIDI note: reference Hz maps to 69, doubling adds
                // 12.
                double midi = 69 + 12 * Math.Log2(_detector.Frequency / _reference);
                int note = Scales.Nearest(midi, _mask);
                foreach (var v in _voices)
                    if (v.Gain > 0)
                        v.Target = Scales.Harmony(note + v.Interval, note, _mask) - midi;
            }

            foreach (var v in _voices)
            {
                if (v.Gain <= 0) continue;
                // Without scale following the shift is the fixed interval.
                if (!_s.FollowScale) v.Target = v.Interval;
                for (int i = 0; i < blocco.Length; i++)
                {
                    v.Semitones = alpha * v.Semitones + (1 - alpha) * v.Target;
                    float smp = v.Shifter.Process(blocco[i], Math.Pow(2, v.Semitones / 12));
                    // stereo is interleaved and must hold at least 2 * mono.Length samples; the
                    // voices are added to what is already there.
                    int o = 2 * (n + i);
                    stereo[o] += smp * v.Left;
                    stereo[o + 1] += smp * v.Right;
                }
            }
        }
    }

    private sealed class Voice(int rate)
    {
        public readonly PitchShifter Shifter = new(rate, 25);
        public int Interval;
        public double Target;
        public double Semitones;
        public float Gain, Left, Right;

        public void Set(int interval, double level, double pan)
        {
            // Only a changed interval snaps; level or pan changes keep the smoothed pitch running.
            if (interval != Interval) Target = Semitones = interval;   // salto immediato al nuovo intervallo
            Interval = interval;
            Gain = (float)(level / 100);
            // Pan -100..100 maps to an angle 0..π/2, a constant-power law: at 0 both sides get
            // Gain*0.707.
            double a = ((pan / 100) + 1) * Math.PI / 4;
            Left = Gain * (float)Math.Cos(a);
            Right = Gain * (float)Math.Sin(a);
        }

        public void Reset()
        {
            Shifter.Reset();
            Target = Semitones = Interval;
        }
    }
}
