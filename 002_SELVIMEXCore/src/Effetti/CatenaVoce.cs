namespace SELVIMEX.Core.Effetti;

/// <summary>
/// La catena di una traccia voce. Elaborazione per blocchetti: i cambi di preset entrano all'inizio del blocco
/// successivo, non in mezzo a un'elaborazione.
/// </summary>
public sealed class CatenaVoce
{
    /// <summary>
    /// Frequenza del polo del tagliabasso della componente continua, applicato in <see cref="Processa"/> prima della
    /// riduzione rumore. Non ha latenza, perché il filtro è ricorsivo.
    /// </summary>
    public const double TagliaContinuaHz = 5;

    private readonly int _frequenza;
    /// <summary>Il polo del tagliabasso della componente continua, con il suo stato in scalari.</summary>
    private readonly double _continuaR;
    /// <summary>
    /// Previous input and output of the DC filter, kept across blocks so the filter runs
    /// continuously.
    /// </summary>
    private double _continuaX, _continuaY;
    private readonly RiparaSaturazioni _satura;
    private readonly RiduzioneRumore _rumore;
    private readonly NoiseGate _gate;
    private readonly Compressor _compressor;
    private readonly DeEsser _deEsser;
    private readonly AutoTune _autoTune;
    private readonly VoiceChanger _changer;
    private readonly Harmonizer _harmonizer;
    private readonly Doubler _doubler;
    private readonly Chorus _chorus;
    private readonly Echo _echo;
    private readonly Reverb _reverb;

    /// <summary>L'ultima configurazione richiesta, ancora da attivare: la catena la legge all'inizio di ciascun blocco.</summary>
    private EffettiTraccia _attesa;
    private ProfiloRumore? _profilo;
    /// <summary>
    /// Set by the control thread and cleared by the audio thread at the start of the next block.
    /// </summary>
    private volatile bool _profiloCambiato;
    private volatile int _tonalita;
    private volatile bool _azzera;
    private int _tonalitaArmonia;

    /// <summary>Stato acceso degli effetti nel blocco precedente: alla riaccensione l'effetto viene azzerato, così non
    /// riemergono i suoi ritardi vecchi.</summary>
    private bool _autoTuneWasOn;
    private bool _changerWasOn;
    private bool _harmonizerWasOn;
    private bool _doublerWasOn;

    /// <summary>
    /// False until the first block, and again after Svuota, so the first block starts at the
    /// requested pan instead of ramping from 1.
    /// </summary>
    private bool _panAvviato;

    /// <summary>Buffer riusati di blocco in blocco: nessuna elaborazione alloca.</summary>
    private float[] _mono;
    private float[] _wet;
    private float[] _echoIn;

    private readonly Audio.Biquad _lowCut = new(), _low = new(), _mid = new(), _high = new();
    private EffettiTraccia _attuale = new();
    private float _panL = 1f, _panR = 1f;

    public CatenaVoce(int frequenza, int bloccoMassimo = 8192)
    {
        _frequenza = frequenza;
        // Polo del tagliabasso a TagliaContinuaHz.
        _continuaR = Math.Exp(-2 * Math.PI * TagliaContinuaHz / frequenza);
        _satura = new RiparaSaturazioni(frequenza);
        _rumore = new RiduzioneRumore(frequenza);
        _gate = new NoiseGate(frequenza);
        _compressor = new Compressor(frequenza);
        _deEsser = new DeEsser(frequenza);
        _autoTune = new AutoTune(frequenza);
        _changer = new VoiceChanger(frequenza);
        _harmonizer = new Harmonizer(frequenza);
        _doubler = new Doubler(frequenza);
        _chorus = new Chorus(frequenza);
        _echo = new Echo(frequenza);
        _reverb = new Reverb(frequenza);
        _mono = new float[bloccoMassimo];
        _wet = new float[bloccoMassimo * 2];
        _echoIn = new float[bloccoMassimo];
        Configura(_attuale); // parametri neutri
    }

    public int Frequenza => _frequenza;

    /// <summary>
    /// Latenza stimata del preset in campioni, calcolata con <see cref="LatenzaDi(EffettiTraccia, int)"/> all'ultima
    /// <see cref="Imposta"/>.
    /// </summary>
    public int Latenza { get; private set; }

    /// <summary>Latenza del preset in campioni a codesta frequenza: l'audio esce <b>dopo</b> avere camminato.</summary>
    public static int LatenzaDi(EffettiTraccia e, int frequenza)
    {
        if (e is null || e.Neutri)
            return 0;
        int l = 0;
        if (e.Pulizia.RiparaSaturazioni) l += RiparaSaturazioni.LatenzaPer(frequenza);
        if (e.Pulizia.RiduzioneRumore > 0) l += RiduzioneRumore.LatenzaPer(frequenza);
        var v = e.Voce;
        if (v.AutoTune.On) l += Spostatore(frequenza, VoiceTypes.Range(v.AutoTune.Voice).WindowMs);
        if (v.Changer.On && (v.Changer.Semitones != 0 || v.Changer.Cents != 0))
            l += Spostatore(frequenza, 30);
        return l;
    }

    /// <summary>Latenza stimata di uno spostatore: metà della finestra in campioni (almeno 64 campioni) più 2.</summary>
    private static int Spostatore(int frequenza, double finestraMs)
    {
        // Example: 48000 Hz and a 30 ms window gives 1440 samples, half is 720, plus 2 is 722.
        // Below about 2.7 ms at 48000 Hz the floor of 64 samples applies.
        return (int)Math.Round(2 + (Math.Max(64, frequenza * finestraMs / 1000) / 2));
    }

    /// <summary>La nuova configurazione entra all'inizio del prossimo blocco; non si resetta la traccia.</summary>
    public void Imposta(EffettiTraccia e)
    {
        Latenza = LatenzaDi(e, _frequenza);
        // Only the latest configuration is kept; if several arrive before a block, the earlier
        // ones are never applied.
        Volatile.Write(ref _attesa, e);
    }

    public void ImpostaProfilo(ProfiloRumore? profilo)
    {
        Volatile.Write(ref _profilo, profilo);
        _profiloCambiato = true;
    }

    /// <summary>La tonalità della base: la correzione dell'intonazione resta coerente con la musica.</summary>
    public int TonalitaBrano { get => _tonalita; set => _tonalita = value; }

    /// <summary>Svuota tutti i ritardi della catena (anteprima fermata, seek lontano).</summary>
    public void Azzera() => _azzera = true;

    /// <summary>Modalità residuo: la catena si ferma dopo la riduzione rumore (o dà silenzio se questa è spenta), senza
    /// effetti voce né effetti spaziali.</summary>
    public bool Residuo { get => _rumore.Residuo; set => _rumore.Residuo = value; }

    /// <summary>Elabora un blocchetto mono e scrive il risultato in <paramref name="stereo"/>, interleaved, con il pan
    /// portato linearmente da quello del blocco precedente a <paramref name="panL"/>/<paramref name="panR"/>.</summary>
    public void Processa(ReadOnlySpan<float> mono, Span<float> stereo, float panL, float panR)
    {
        // Taking the pending preset and setting the slot to null in one step means each preset is
        // applied exactly once, at the block boundary.
        var preset = Interlocked.Exchange(ref _attesa, null);
        if (preset != null) Configura(preset);
        if (_profiloCambiato) { _profiloCambiato = false; _rumore.Imposta(_attuale.Pulizia.RiduzioneRumore, Volatile.Read(ref _profilo)); }
        if (_azzera) { _azzera = false; Svuota(); }
        // This allocates only when a block is larger than any seen so far; after that the buffers
        // are reused.
        if (_mono.Length < mono.Length) { _mono = new float[mono.Length]; _wet = new float[mono.Length * 2]; _echoIn = new float[mono.Length]; }
        var m = _mono.AsSpan(0, mono.Length);
        mono.CopyTo(m);
        var v = _attuale.Voce;
        var puliz = _attuale.Pulizia;
        bool resid = Residuo;
        // Pulizia: riparazione delle saturazioni
        if (puliz.RiparaSaturazioni) _satura.Process(m);
        // Tagliabasso della componente continua (DC offset), prima della riduzione rumore. Nessuna latenza.
        if (puliz.TogliContinua) TogliContinua(m);
        if (puliz.RiduzioneRumore > 0) _rumore.Process(m);
        else if (resid) m.Clear(); // Residuo con la riduzione spenta: resta il silenzio
        if (!resid)
        {
            // Voce: NoiseGate / EQ / Compressor / De-esser / Correzione / Spostatore
            if (v.Gate.On) _gate.Process(m);
            if (v.Eq.On) { _lowCut.Process(m); _low.Process(m); _mid.Process(m); _high.Process(m); }
            if (v.Compressor.On) _compressor.Process(m);
            if (v.DeEsser.On) _deEsser.Process(m);
            bool onAT = v.AutoTune.On;
            if (onAT)
            {
                // When the effect turns back on it is reset first, so no leftover state from its
                // last use is heard.
                if (!_autoTuneWasOn) _autoTune.Reset();
                // Viene seguita la tonalità del brano.
                if (_autoTune.SongPitch != _tonalita) _autoTune.SongPitch = _tonalita;
                _autoTune.Process(m);
            }
            _autoTuneWasOn = onAT;
            bool onCh = v.Changer.On;
            if (onCh)
            {
                if (!_changerWasOn) _changer.Reset();
                _changer.Process(m);
            }
            _changerWasOn = onCh;
        }
        // Segnale asciutto nel blocco stereo sotto pan, in variazione lineare verso il nuovo valore.
        stereo = stereo[..(mono.Length * 2)];
        if (!_panAvviato) { _panL = panL; _panR = panR; _panAvviato = true; }
        // Per-sample pan step; Math.Max guards the division when the block is empty.
        float sl = (panL - _panL) / Math.Max(1, mono.Length);
        float sr = (panR - _panR) / Math.Max(1, mono.Length);
        for (int i = 0; i < mono.Length; i++)
        {
            stereo[2 * i] = m[i] * (_panL + sl * i);
            stereo[2 * i + 1] = m[i] * (_panR + sr * i);
        }
        _panL = panL;
        _panR = panR;
        if (resid) return; // Residuo: niente armonia, raddoppio, coro, eco e riverbero
        bool onH = v.Harmonizer.On;
        if (onH)
        {
            // The harmony scale depends on the song tonality, so it is rebuilt when the tonality
            // differs from the one it was set with.
            if (_tonalitaArmonia != _tonalita) ConfiguraArmonia(v); // la tonalità del brano è cambiata
            if (!_harmonizerWasOn) _harmonizer.Reset();
            _harmonizer.Process(m, stereo);
        }
        _harmonizerWasOn = onH;
        bool onD = v.Doubler.On;
        if (onD)
        {
            if (!_doublerWasOn) _doubler.Reset();
            _doubler.Process(m, stereo);
        }
        _doublerWasOn = onD;
        // Chorus, echo and reverb get their on flag every block so they can track their own on/off
        // edges.
        _chorus.Process(m, stereo, v.Chorus.On);
        // Eco sulla somma mono del segnale stereo prima del riverbero
        var em = _echoIn.AsSpan(0, mono.Length);
        // The echo input is the mix after pan, harmony, doubling and chorus, averaged to mono.
        for (int i = 0; i < mono.Length; i++) em[i] = (stereo[2 * i] + stereo[2 * i + 1]) * 0.5f;
        _echo.Process(em, stereo, v.Echo.On);
        // Riverbero sul segnale stereo
        if (v.Reverb.On)
        {
            var wt = _wet.AsSpan(0, mono.Length * 2);
            // The reverb reads a copy of the mix, because it adds its output into the same stereo
            // span.
            stereo.CopyTo(wt);
            _reverb.Process(wt, stereo, true);
        }
        else _reverb.Process(default, stereo, false);
    }

    /// <summary>Elimina in streaming il valore costante di offset DC del segnale mono in arrivo, polo a 5 Hz.</summary>
    private void TogliContinua(Span<float> m)
    {
        double x = _continuaX, y = _continuaY, r = _continuaR;
        for (int i = 0; i < m.Length; i++)
        {
            double v = m[i];
            // One-pole, one-zero high-pass y = x - x₋₁ + r·y₋₁: a constant input decays to zero at
            // the output.
            double o = v - x + r * y;
            x = v;
            y = o;
            m[i] = (float)o;
        }
        _continuaX = x;
        _continuaY = y;
    }

    private void Configura(EffettiTraccia e)
    {
        int f = _frequenza;
        _attuale = e;
        var v = e.Voce;
        _gate.Set(v.Gate);
        _lowCut.HighPass(f, v.Eq.LowCutHz, 0.7071);
        _low.LowShelf(f, 150, v.Eq.LowDb);
        _mid.Peak(f, v.Eq.MidHz, 0.9, v.Eq.MidDb);
        _high.HighShelf(f, 5000, v.Eq.HighDb);
        _compressor.Set(v.Compressor);
        _deEsser.Set(v.DeEsser);
        _autoTune.Set(v.AutoTune);
        _changer.Set(v.Changer);
        ConfiguraArmonia(v);
        _doubler.Set(v.Doubler);
        _chorus.Set(v.Chorus);
        _echo.Set(v.Echo);
        _reverb.Set(v.Reverb);
        // The current noise profile is read here because Configura may run before any
        // ImpostaProfilo.
        _rumore.Imposta(e.Pulizia.RiduzioneRumore, Volatile.Read(ref _profilo));
    }

    private void ConfiguraArmonia(VoiceFxSettings v)
    {
        var auto = v.AutoTune;
        int mask = Scales.Mask(auto.Scale, auto.Key, auto.CustomNotes);
        _tonalitaArmonia = _tonalita;
        _harmonizer.Set(v.Harmonizer, auto.FollowSong ? Scales.Rotate(mask, _tonalita) : mask, auto);
    }

    private void Svuota()
    {
        _satura.Reset();
        _continuaX = _continuaY = 0; // il tagliabasso riparte ex novo dopo un seek o un'anteprima: niente strascico del materiale precedente
        _rumore.Reset();
        _gate.Reset();
        _lowCut.Reset(); _low.Reset(); _mid.Reset(); _high.Reset();
        _compressor.Reset();
        _deEsser.Reset();
        _autoTuneWasOn = _changerWasOn = _harmonizerWasOn = _doublerWasOn = false;
        // Passing on = false clears _wasOn in these effects, so they empty their lines the next
        // time they run.
        _chorus.Process(default, default, false);
        _echo.Process(default, default, false);
        _reverb.Process(default, default, false);
        _panAvviato = false;
    }
}
