using SELVIMEX.Core.Audio;
using SELVIMEX.Core.Effetti;

namespace SELVIMEX.Core.Audio;

/// <summary>
/// Somma le tracce di una scena con fader, pan e mandata al riverbero comune,
/// poi applica la catena master, il fader master e il limitatore.
/// </summary>
public sealed class Mixer
{
    /// <summary>Soglia di silenzio dei fader: a questo valore o sotto il guadagno è zero.</summary>
    public const double SilenzioDb = -60.0;
    /// <summary>Guadagno massimo dei fader.</summary>
    public const double MassimoDb = 12.0;

    /// <param name="bloccoMassimo">Frame per giro di elaborazione; blocchi più
    /// lunghi si mixano a pezzi.</param>
    public Mixer(int frequenza, IEnumerable<int> canaliPerTraccia, int bloccoMassimo = 8192)
    {
        Frequenza = frequenza;
        // Track channel counts are clamped to 1 or 2, so the Mono and stereo loops below only ever
        // see mono or interleaved stereo.
        Canali = [.. canaliPerTraccia.Select(c => new CanaleMixer(Math.Clamp(c, 1, 2)))];
        // Attacco breve e identico sui due canali stereo -> immagine stabile.
        _limitatore = new LimitatorePiccoVero(frequenza, 2, LimitatorePiccoVero.SogliaDiSerie, 150.0);
        _riverbero = new Reverb(frequenza);
        // At least 64 frames per round; the scratch buffers below and the master chain are sized
        // on this value, and longer calls to Mixa are split into pieces of it.
        _blocco = Math.Max(64, bloccoMassimo);
        _master = new CatenaMaster(frequenza, _blocco);
        _mono = new float[_blocco];
        _stereo = new float[2 * _blocco];
        _bus = new float[2 * _blocco];
    }

    public int Frequenza { get; }
    public IReadOnlyList<CanaleMixer> Canali { get; }
    public double MasterDb { get; set; }

    /// <summary>Latenza del limitatore, zero se è spento.</summary>
    public int LatenzaMaster => Limitatore ? _limitatore.Latenza : 0;

    /// <summary>Guadagno di normalizzazione, applicato insieme al fader master.</summary>
    public float GuadagnoNormalizzazione { get; set; } = 1f;
    /// <summary>Limitatore sul mix, attivo per default.</summary>
    public bool Limitatore { get; set; } = true;

    // Tetto predefinito del limitatore, in dB.
    private double _tettoDb = InDb(LimitatorePiccoVero.SogliaDiSerie);
    // Ricostruito quando cambia TettoDb.
    private LimitatorePiccoVero _limitatore;
    private readonly Reverb _riverbero;
    private readonly CatenaMaster _master;
    private readonly int _blocco;
    private readonly float[] _mono, _stereo, _bus;
    private RiverberoComune? _riverberoAttesa;
    private bool _riverberoAttivo;
    private volatile bool _azzeraRiverbero;
    /// <summary>Picco misurato sull'uscita di <see cref="Mixa"/>, già dopo
    /// limitatore e normalizzazione. Letto con accesso volatile perché lo legge
    /// il rendering, non il thread che mixa.</summary>
    private float _piccoL, _piccoR;

    public double TettoDb
    {
        get => _tettoDb;
        // Replacing the limiter drops its internal state, so changing the ceiling during playback
        // restarts its gain reduction.
        set { _tettoDb = value; _limitatore = new LimitatorePiccoVero(Frequenza, 2, DaDb(value), 150.0); }
    }

    // Il master gira sul thread che mixa, quindi la rampa del fader sta lì:
    // niente passi né click quando lo si tocca.
    private float _masterApplicato = -1f;

    /// <summary>Tonalità del brano, passata alle catene delle tracce.</summary>
    private int _tonalita;
    public int TonalitaBrano
    {
        get => _tonalita;
        set { _tonalita = value; foreach (var c in Canali) if (c.Catena is { } k) k.TonalitaBrano = value; }
    }

    /// <summary>Imposta la catena di una traccia. Effetti null o neutri tolgono
    /// la catena, così la traccia resta neutra fino al bit.</summary>
    public void ImpostaEffetti(int canale, EffettiTraccia? effetti)
    {
        var c = Canali[canale];
        if (effetti is null || effetti.Neutri) { c.Catena = null; return; }
        // La catena si alloca una volta per traccia; un cambio di effetto la riusa.
        var k = c.Catena;
        if (k is null)
        {
            k = new CatenaVoce(Frequenza, _blocco) { TonalitaBrano = _tonalita };
            k.ImpostaProfilo(c.Profilo);
            k.Residuo = c.Residuo;
        }
        k.Imposta(effetti.Copia());
        c.Catena = k;
    }

    /// <summary>Attiva o spegne il rumore residuo della traccia.</summary>
    public void ImpostaResiduo(int canale, bool residuo)
    {
        var c = Canali[canale];
        c.Residuo = residuo;
        if (c.Catena is { } k) k.Residuo = residuo;
    }

    /// <summary>Imposta il profilo di rumore della traccia e della sua catena.</summary>
    public void ImpostaProfilo(int canale, ProfiloRumore? profilo)
    {
        var c = Canali[canale];
        c.Profilo = profilo;
        c.Catena?.ImpostaProfilo(profilo);
    }

    /// <summary>Il riverbero comune. Le tracce che lo usano mandano la loro uscita
    /// post-fader a questo bus, e il ritorno si somma prima del master. Le
    /// impostazioni si copiano e le prende il thread che mixa.</summary>
    public void ImpostaRiverbero(RiverberoComune riverbero)
    {
        // The copy is published for the mix thread, which takes it with Interlocked.Exchange; a
        // null argument becomes default settings. Several calls before a mix keep only the last
        // one.
        System.Threading.Volatile.Write(ref _riverberoAttesa, (riverbero ?? new()).Copia());
    }

    // Il mastering gira sul thread che mixa, come l'handoff del riverbero.
    public void ImpostaMastering(Mastering mastering) => _master.Imposta(mastering);

    /// <summary>Quanto la catena master ha abbassato il livello in questo mix.</summary>
    public float RiduzioneMasterDb => _master.RiduzioneDb;

    /// <summary>Fa passare l'audio nella catena della traccia senza mandarlo in
    /// uscita, per portarla a regime.</summary>
    public void Innesca(int canale, ReadOnlySpan<float> x)
    {
        var c = Canali[canale];
        if (c.Catena is not { } k) return;
        var f = LeggePan(c.Pan, 1);
        int n = c.Canali;
        // The index counts frames, while the input is interleaved: frame i starts at sample i*n.
        for (int i = 0; i < x.Length / n; i += _blocco)
        {
            int m = Math.Min(_blocco, x.Length / n - i);
            Mono(x.Slice(i * n, m * n), n, _mono.AsSpan(0, m));
            k.Processa(_mono.AsSpan(0, m), _stereo.AsSpan(0, 2 * m), f.l, f.r);
        }
    }

    /// <summary>Riduce a mono: una traccia stereo diventa la media dei due canali.</summary>
    private static void Mono(ReadOnlySpan<float> x, int canali, Span<float> mono)
    {
        if (canali == 1) { x[..mono.Length].CopyTo(mono); return; }
        for (int i = 0; i < mono.Length; i++) mono[i] = (x[2 * i] + x[2 * i + 1]) * 0.5f;
    }

    /// <summary>
    /// Da dB a lineare: a <see cref="SilenzioDb"/> o sotto il guadagno è zero.
    /// </summary>
    public static float DaDb(double db) => db <= SilenzioDb ? 0f : (float)Math.Pow(10, db / 20);
    public static double InDb(float lineare) => lineare <= 0 ? double.NegativeInfinity : 20 * Math.Log10(lineare);

    /// <summary>
    /// Pan a potenza costante (<c>theta = (pan+1)·π/4</c>), scalato per √2 così
    /// il centro vale 1. In stereo i guadagni non superano 1.
    /// </summary>
    public static (float l, float r) LeggePan(double pan, int canali)
    {
        // NaN or infinite pan is treated as centre, so the trig below never yields NaN gains.
        pan = Math.Clamp(double.IsFinite(pan) ? pan : 0, -1, 1);
        double theta = (pan + 1) * Math.PI / 4;
        float l = (float)(Math.Cos(theta) * Math.Sqrt(2));
        float r = (float)(Math.Sin(theta) * Math.Sqrt(2));
        // For a stereo track the boost above 1 is capped, so each side is either passed as is or
        // attenuated. Example: pan 0 gives theta π/4, cos·√2 = 1 on both sides; pan -1 gives l =
        // √2 ≈ 1.414 for mono but 1 for stereo, with r = 0.
        if (canali == 2) { l = Math.Min(1, l); r = Math.Min(1, r); }
        return (l, r);
    }

    /// <summary>Guadagni effettivi di un canale, mute e solo inclusi.</summary>
    public static (float l, float r) Guadagni(CanaleMixer c, bool qualcheSolo)
    {
        if (c.Muto || (qualcheSolo && !c.Solo)) return (0, 0);
        float g = DaDb(c.VolumeDb);
        var p = LeggePan(c.Pan, c.Canali);
        return (g * p.l, g * p.r);
    }

    /// <summary>Riporta a zero limitatore, master, riverbero e catene.</summary>
    public void Azzera()
    {
        _limitatore.Reset();
        _master.Azzera();
        // The reverb is owned by the mix thread, so only a flag is set here; Mixa clears the
        // reverb on its next call.
        _azzeraRiverbero = true;
        foreach (var c in Canali) c.Catena?.Azzera();
    }

    /// <summary>
    /// Mixa i frame richiesti. <paramref name="ingressi"/>[i] è null se la traccia
    /// non ha audio. I guadagni vengono rampati sul blocco invece di cambiare
    /// d'un colpo.
    /// </summary>
    /// <param name="frame">frame di questo mixaggio; &gt; blocco massimo lo ripassa a blocchi.</param>
    /// <param name="uscita">interleaved stereo di <paramref name="frame"/>*2, si sostituisce.</param>
    public void Mixa(IReadOnlyList<float[]?> ingressi, int frame, Span<float> uscita)
    {
        // The slice throws if the output span is shorter than frame*2 samples. A non-positive
        // frame leaves the output cleared and touches no state.
        uscita = uscita[..(frame * 2)];
        uscita.Clear();
        if (frame <= 0) return;
        // I buffer interni sono lunghi un blocco: oltre si mixa a pezzi.
        if (frame > _blocco)
        {
            for (int i = 0; i < frame; i += _blocco)
            {
                int n = Math.Min(_blocco, frame - i);
                // The copies let each piece be indexed from zero by the recursive call; tracks
                // without audio stay null.
                var parziali = new float[ingressi.Count][];
                for (int k = 0; k < ingressi.Count; k++)
                    parziali[k] = ingressi[k] is { } x ? x.AsSpan(i * Canali[k].Canali, n * Canali[k].Canali).ToArray() : null!;
                Mixa(parziali, n, uscita.Slice(i * 2, n * 2));
            }
            return;
        }
        // Il nuovo riverbero arriva da un altro thread: lo si prende qui, sul
        // thread del mix.
        var a = Interlocked.Exchange(ref _riverberoAttesa, null);
        if (a is not null) { _riverberoAttivo = a.Attivo; _riverbero.Set(a.Impostazioni); }
        // Processing with empty spans and the effect disabled is how the reverb is cleared here,
        // on the thread that owns it.
        if (_azzeraRiverbero) { _azzeraRiverbero = false; _riverbero.Process(ReadOnlySpan<float>.Empty, Span<float>.Empty, false); }

        bool qualcheSolo = false;
        foreach (var c in Canali) qualcheSolo |= c.Solo;
        // Ramp step per frame: gains move from last block's value to the new one over this block.
        // Example: 0 to 1 over 256 frames advances by 1/256 each frame.
        float inv = 1f / frame;
        var bus = _bus.AsSpan(0, frame * 2); bus.Clear();

        for (int v = 0; v < Canali.Count; v++)
        {
            var c = Canali[v];
            // Con una catena il pan lo applica la catena: qui resta solo il fader.
            var (g1, g2) = c.Catena is not null
                ? ((c.Muto || (qualcheSolo && !c.Solo)) ? 0f : DaDb(c.VolumeDb),
                   (c.Muto || (qualcheSolo && !c.Solo)) ? 0f : DaDb(c.VolumeDb))
                : Guadagni(c, qualcheSolo);
            float m1 = _riverberoAttivo ? DaDb(c.MandataDb) : 0f;
            // On a track's first block the starting gains equal the target ones, so there is no
            // fade in from zero.
            if (!c.Avviato) { c.GuadagnoL = g1; c.GuadagnoR = g2; c.Mandata = m1; c.Avviato = true; }
            float g01 = c.GuadagnoL, g02 = c.GuadagnoR, m0 = c.Mandata;
            // The targets are stored before the null and silence checks, so a track without audio
            // still follows fader changes and ramps from the right value when audio returns.
            c.GuadagnoL = g1; c.GuadagnoR = g2; c.Mandata = m1;

            var x = v < ingressi.Count ? ingressi[v] : null;
            if (x == null) continue;
            // Skipped only if silent at both ends of the ramp; a track fading to zero is still
            // mixed for this block.
            if (g01 == 0 && g02 == 0 && g1 == 0 && g2 == 0) continue; // riposano del tutto

            float d1 = (g1 - g01) * inv, d2 = (g2 - g02) * inv, dm = (m1 - m0) * inv;
            bool riverbera = m1 > 0 || m0 > 0;
            // The track peak is measured before the fader ramp and scaled by the target gain, so
            // the meter shows the post-fader level.
            float picco = 0, volume = DaDb(c.VolumeDb);

            if (c.Catena is { } k)
            {
                var pan = LeggePan(c.Pan, 1);
                Mono(x, c.Canali, _mono.AsSpan(0, frame));
                var st = _stereo.AsSpan(0, frame * 2);
                k.Processa(_mono.AsSpan(0, frame), st, pan.l, pan.r);
                for (int i = 0; i < frame; i++)
                {
                    // Only the left ramp is used because with a chain g1 and g2 are always equal;
                    // pan was applied inside the chain.
                    float gr = g01 + d1 * i;
                    float l = st[2 * i] * gr, r = st[2 * i + 1] * gr;
                    uscita[2 * i] += l; uscita[2 * i + 1] += r;
                    // The reverb send is taken post-fader from the already-panned signal.
                    if (riverbera) { float mr = m0 + dm * i; bus[2 * i] += l * mr; bus[2 * i + 1] += r * mr; }
                    float p = Math.Max(Math.Abs(st[2 * i]), Math.Abs(st[2 * i + 1]));
                    if (p > picco) picco = p;
                }
            }
            else if (c.Canali == 1)
            {
                for (int i = 0; i < frame; i++)
                {
                    float s = x[i];
                    float l = s * (g01 + d1 * i), r = s * (g02 + d2 * i);
                    uscita[2 * i] += l; uscita[2 * i + 1] += r;
                    if (riverbera) { float mr = m0 + dm * i; bus[2 * i] += l * mr; bus[2 * i + 1] += r * mr; }
                    float p = Math.Abs(s); if (p > picco) picco = p;
                }
            }
            else
            {
                for (int i = 0; i < frame; i++)
                {
                    float l = x[2 * i] * (g01 + d1 * i), r = x[2 * i + 1] * (g02 + d2 * i);
                    uscita[2 * i] += l; uscita[2 * i + 1] += r;
                    if (riverbera) { float mr = m0 + dm * i; bus[2 * i] += l * mr; bus[2 * i + 1] += r * mr; }
                    float p = Math.Max(Math.Abs(x[2 * i]), Math.Abs(x[2 * i + 1])); if (p > picco) picco = p;
                }
            }
            // Il meter si aggiorna solo se la traccia suona.
            if (g1 != 0 || g2 != 0) c.Picco(picco * volume);
        }

        // The reverb return is added to the dry mix before the master chain, as the class summary
        // states.
        _riverbero.Process(bus, uscita, _riverberoAttivo);
        _master.Processa(uscita, frame);

        // Fader master e normalizzazione, rampati sul blocco.
        float master = DaDb(MasterDb) * GuadagnoNormalizzazione;
        // A negative value marks the first block: no ramp, the master gain is applied directly.
        float appl = _masterApplicato < 0 ? master : _masterApplicato;
        _masterApplicato = master;
        // At unity on both ends the loop is skipped, keeping the mix bit-exact.
        if (appl != 1f || master != 1f)
        {
            float dm = (master - appl) * inv;
            for (int i = 0; i < frame; i++)
            {
                float mr = appl + dm * i;
                uscita[2 * i] *= mr; uscita[2 * i + 1] *= mr;
            }
        }
        // The limiter runs after master fader and normalisation, so it caps the final level.
        if (Limitatore) _limitatore.Process(uscita);

        // Picco d'uscita, dopo fader master e limitatore.
        float pl = 0, pr = 0;
        for (int i = 0; i < frame; i++)
        {
            pl = Math.Max(pl, Math.Abs(uscita[2 * i]));
            pr = Math.Max(pr, Math.Abs(uscita[2 * i + 1]));
        }
        // Keeps the highest peak since the last LeggiPiccoMaster call; the read and write are not
        // one atomic step, so a concurrent reset may be overwritten.
        if (pl > Volatile.Read(ref _piccoL)) Volatile.Write(ref _piccoL, pl);
        if (pr > Volatile.Read(ref _piccoR)) Volatile.Write(ref _piccoR, pr);
    }

    /// <summary>
    /// Restituisce e azzera il picco d'uscita misurato dall'ultima lettura.
    /// </summary>
    public (float l, float r) LeggiPiccoMaster() =>
        (Interlocked.Exchange(ref _piccoL, 0), Interlocked.Exchange(ref _piccoR, 0));
}
