namespace SELVIMEX.Core.Effetti;

/// <summary>
/// Correzione dell'intonazione della voce. Il segnale passa per uno spostatore di tono (PitchShifter); lo spostamento in
/// semitoni si muove in modo esponenziale verso quello richiesto dalla nota bersaglio, campione per campione, con un
/// vibrato opzionale sovrapposto.
/// </summary>
public sealed class AutoTune
{
    /// <summary>Il rilevatore dell'altezza riceve il segnale a blocchi di tanti campioni.</summary>
    private const int Step = 32;

    /// <summary>
    /// Sample rate in Hz; every time constant and window below is converted to samples with it.
    /// </summary>
    private readonly int _rate;
    private readonly PitchDetector _detector;
    private PitchShifter _shifter;
    private double _windowMs;

    /// <summary>La tonalità del brano in semitoni, così la voce corregge in modo coerente con la musica.</summary>
    private int _songPitch;

    private AutoTuneSettings _s = new();
    /// <summary>
    /// Bit mask of the allowed pitch classes, as built by Scales.Mask and possibly rotated by the
    /// song's tonality; rebuilt whenever the settings or SongPitch change.
    /// </summary>
    private int _mask = Scales.AllNotes;

    /// <summary>La nota verso cui la voce viene corretta in questo momento, a seconda di tonica, scala e tolleranza.</summary>
    private int _note = -1;

    /// <summary>Spostamento richiesto in semitoni e quello attuale, che lo insegue in modo fluido.</summary>
    private double _desired;

    /// <summary>
    /// Current shift in semitones, including Transpose; it follows _desired through a one-pole
    /// smoother, one step per sample.
    /// </summary>
    private double _shift;

    /// <summary>Fase del vibrato, in radianti.</summary>
    private double _vibratoPhase;

    /// <summary>Samples elapsed since the last change of note.</summary>
    private long _noteSamples;

    /// <summary>
    /// Counts samples since the detector last reported no pitch; once it passes 60 ms the target
    /// drops back to plain transposition.
    /// </summary>
    private long _silentSamples;
    private bool _voiced;

    /// <summary>La nota cantata in questo momento, in MIDI frazionario, o NaN.</summary>
    public double SungMidi { get; private set; } = double.NaN;

    /// <summary>LatencyMs introdotta dalla correzione (finestra dello spostatore).</summary>
    public double LatencyMs => _shifter.LatencySamples * 1000.0 / _rate;

    /// <summary>The song's tonality, in semitones.</summary>
    public int SongPitch
    {
        get => _songPitch;
        set { _songPitch = value; UpdateMask(); }
    }

    /// <summary>La nota a cui la voce viene corretta in questo momento, in MIDI, o NaN.</summary>
    public double TargetMidi { get; private set; } = double.NaN;

    public AutoTune(int sampleRate)
    {
        _rate = sampleRate;
        _detector = new PitchDetector(sampleRate);
        // The shifter must exist before Set is ever called, so it starts with the window of the
        // "any" voice type.
        _windowMs = VoiceTypes.Range(VoiceTypes.Any).WindowMs;
        _shifter = new PitchShifter(sampleRate, _windowMs);
    }

    public void Set(AutoTuneSettings s)
    {
        _s = s;
        var (minHz, maxHz, windowMs) = VoiceTypes.Range(s.Voice);
        _detector.SetRange(minHz, maxHz);
        // Lo spostatore si ricrea solo quando la finestra cambia davvero, per non perdere lo stato interno.
        if (windowMs != _windowMs)
        {
            _windowMs = windowMs;
            _shifter = new PitchShifter(_rate, windowMs);
        }
        UpdateMask();
    }

    public void Reset()
    {
        _detector.Reset();
        _shifter.Reset();
        _note = -1;
        // Starting the shift at the transposition avoids a glide from zero when correction is
        // switched back on.
        _desired = _shift = _s.Transpose;
        _voiced = false;
        SungMidi = TargetMidi = double.NaN;
    }

    /// <summary>
    /// Elabora il segnale in-place, senza allocazioni.
    /// </summary>
    public void Process(Span<float> x)
    {
        double vibratoStep = 2 * Math.PI * _s.VibratoHz / _rate;
        double vibratoDepth = _s.VibratoCents / 100.0;   // cents -> semitoni
        for (int offset = 0; offset < x.Length; offset += Step)
        {
            // The last block can be shorter than Step when the span length is not a multiple of
            // 32.
            var block = x.Slice(offset, Math.Min(Step, x.Length - offset));

            // Il rilevatore riceve il blocco e segnala quando ha una nuova stima della frequenza.
            if (_detector.Process(block))
                Update(_detector.Frequency);
            _noteSamples += block.Length;

            // Dopo 60 ms senza voce si torna al solo trasporto
            if (!_voiced)
            {
                _silentSamples += block.Length;
                if (_silentSamples > _rate * 0.06)
                {
                    _desired = _s.Transpose;   // da solo, torna alla forma naturale
                    _note = -1;
                    TargetMidi = double.NaN;
                }
            }

            // SpeedMs è la costante di tempo dell'esponenziale: con speed = 0 lo spostamento arriva subito.
            // Humanize rallenta la correzione solo sulle note tenute oltre 150 ms.
            double speedMs = _s.SpeedMs + (_voiced && _noteSamples > _rate * 0.15 ? _s.Humanize * 3.0 : 0.0);
            // One-pole coefficient per sample: for example SpeedMs 50 at 48000 Hz gives
            // exp(-1000/2400000), about 0.99958, so the shift covers about 63% of the gap in 50
            // ms.
            double alpha = speedMs <= 0.0 ? 0.0 : Math.Exp(-1000.0 / (speedMs * _rate));
            for (int i = 0; i < block.Length; i++)
            {
                _shift = alpha * _shift + (1 - alpha) * _desired;
                double semitones = _shift;
                if (_voiced && vibratoDepth > 0)
                {
                    _vibratoPhase += vibratoStep;
                    if (_vibratoPhase > 2 * Math.PI)
                        _vibratoPhase -= 2 * Math.PI;
                    semitones += vibratoDepth * Math.Sin(_vibratoPhase);
                }
                // Semitones become a frequency ratio: +12 gives 2.0 and -12 gives 0.5.
                block[i] = _shifter.Process(block[i], Math.Pow(2.0, semitones / 12.0));
            }
        }
    }

    /// <summary>
    /// Aggiorna la nota corretta a partire dalla frequenza rilevata. La nota viene cambiata con isteresi: resta anche se la
    /// voce si scosta un po', finché non la lascia davvero; altrimenti su certi toni la correzione "ballerebbe". Il cambio
    /// di nota azzera il contatore dei campioni sulla nota.
    /// </summary>
    private void Update(double hz)
    {
        if (hz <= 0)
        {
            _voiced = false;
            SungMidi = double.NaN;
            return;
        }

        if (!_voiced)
            _silentSamples = 0;
        _voiced = true;

        // Fractional MIDI relative to ReferenceHz, which is note 69: at 440 Hz reference, 220 Hz
        // gives 57.0.
        double midi = 69.0 + 12.0 * Math.Log2(hz / _s.ReferenceHz);
        SungMidi = midi;

        // Hysteresis: the current note is kept while it is still in the scale and the voice is
        // within 0.6 semitones of it, which is more than the 0.5 that would pick another note.
        int chosen = _note >= 0 && Scales.Contains(_mask, _note) && Math.Abs(midi - _note) < 0.6
            ? _note
            : Scales.Nearest(midi, _mask);
        if (chosen != _note)
            _noteSamples = 0;
        _note = chosen;

        // Amount 100 = correzione piena al tono; 0 = la voce resta come l'avete cantata.
        _desired = (chosen - midi) * _s.Amount / 100.0 + _s.Transpose;
        TargetMidi = chosen + _s.Transpose;
    }

    private void UpdateMask()
    {
        int mask = Scales.Mask(_s.Scale, _s.Key, _s.CustomNotes);
        _mask = _s.FollowSong ? Scales.Rotate(mask, _songPitch) : mask;
    }
}
