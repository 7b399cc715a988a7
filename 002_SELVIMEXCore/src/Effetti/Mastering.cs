namespace SELVIMEX.Core.Effetti;

// ═══════ Mastering ══════════════════════════════════════════════════════════
//
// Un preset di curva e compressione, un'intensità e, se c'è, la correzione
// calcolata dallo spettro di una reference track.

/// <summary>Mastering: un preset di curva, l'analisi del mix e, se c'è,
/// la correzione dalla reference track.</summary>
public sealed class Mastering
{
    public string Preset { get; set; } = PresetMastering.Nessuno;

    /// <summary>0-100 : quanto pesa la curva del preset sulla correzione.</summary>
    public double Intensita { get; set; } = 50;

    /// <summary>Il file analizzato — null se l'analisi non è arrivata;
    /// <see cref="Correzione"/> la rappresenta con più fedeltà.</summary>
    public string Riferimento { get; set; }

    /// <summary>Correzione per banda (dB), calcolata dallo spettro della reference track.
    /// Null se la reference track non era disponibile.</summary>
    public double[] Correzione { get; set; }

    /// <summary>Qualcosa va acceso davvero : un preset reale o una correzione.</summary>
    public bool Attivo => Intensita > 0 && (PresetMastering.Trova(Preset) is { } p && p.Id != PresetMastering.Nessuno || Correzione is not null);

    /// <summary>
    /// JSON round trip gives an independent copy so the caller can keep changing its own object
    /// after handing it over.
    /// </summary>
    public Mastering Copia() => System.Text.Json.JsonSerializer.Deserialize<Mastering>(System.Text.Json.JsonSerializer.Serialize(this))!;

    public Mastering Normalize()
    {
        if (PresetMastering.Trova(Preset) is null) Preset = PresetMastering.Nessuno;
        Intensita = double.IsFinite(Intensita) ? Math.Clamp(Intensita, 0, 100) : 50;
        // Only a correction with exactly one value per band is kept; non-finite values become 0,
        // others are limited to ±6 dB.
        if (Correzione is { Length: MasterEqSettings.BandCount } c)
            Correzione = c.Select(v => double.IsFinite(v) ? Math.Clamp(v, -SpettroOttave.MassimaCorrezione, SpettroOttave.MassimaCorrezione) : 0).ToArray();
        else
            Correzione = null;
        // A reference name without a correction is dropped.
        if (Correzione is null) Riferimento = null;
        return this;
    }

    /// <summary>Curva effettiva : il preset moltiplicato per l'intensità (eventuale correzione
    /// iniettata da fuori), limitata alla stessa escursione massima delle bande manuali.</summary>
    public (MasterEqSettings Eq, MasterCompressorSettings Compressore) Regolazioni()
    {
        double f = Intensita / 100;
        // An unknown preset falls back to the first entry, the flat "none".
        var p = PresetMastering.Trova(Preset) ?? PresetMastering.Tutti[0];
        double[] bande = new double[MasterEqSettings.BandCount];
        for (int i = 0; i < bande.Length; i++)
            bande[i] = Math.Round(Math.Clamp(f * (p.Bande[i] + (Correzione?[i] ?? 0)),
                -MasterEqSettings.MaxDb, MasterEqSettings.MaxDb), 2);
        var eq = new MasterEqSettings
        {
            Bands = bande,
            LowCutHz = MasterEqSettings.LowCutOff + f * (p.TaglioBassiHz - MasterEqSettings.LowCutOff),
        };
        var c = p.Compressore;
        var comp = new MasterCompressorSettings
        {
            On = c is not null && f > 0,
            ThresholdDb = c?.ThresholdDb ?? -18,
            Ratio = 1 + f * ((c?.Ratio ?? 1) - 1),
            AttackMs = c?.AttackMs ?? 20,
            ReleaseMs = c?.ReleaseMs ?? 250,
            KneeDb = c?.KneeDb ?? 6,
            MakeupDb = f * (c?.MakeupDb ?? 0),
        };
        return (eq, comp);
    }
}

/// <summary>Un preset : la curva e il taglio-bassi con cui è regolato, e — dove
/// serve — il gruppo compressore bus ; <see cref="PresetMastering.Nessuno"/> non tocca nulla.</summary>
public sealed record PresetMaster(
    string Id,
    string Nome,
    double[] Bande,
    double TaglioBassiHz,
    MasterCompressorSettings Compressore);

public static class PresetMastering
{
    public const string Nessuno = "none";

    // compressore bus acceso con i parametri del preset
    private static MasterCompressorSettings Comp(double soglia, double rapporto, double attacco,
        double rilascio, double compensazione) => new()
        {
            On = true,
            ThresholdDb = soglia,
            Ratio = rapporto,
            AttackMs = attacco,
            ReleaseMs = rilascio,
            MakeupDb = compensazione
        };

    /// <summary>Bande nello stesso ordine di <see cref="MasterEqSettings.Frequencies"/>.</summary>
    public static readonly IReadOnlyList<PresetMaster> Tutti =
    [
        new(Nessuno, "Nessuno", new double[MasterEqSettings.BandCount], MasterEqSettings.LowCutOff, null),
        new("pop",    "Pop",    [1, 2, 1, 0, -1, 0, 1, 2, 3, 2], 30, Comp(-20, 2.5, 20, 200, 3)),
        new("ballad", "Ballata", [1, 1, 1, 0, 0, -1, 0, 1, 2, 1], 30, Comp(-22, 1.8, 30, 400, 2)),
        new("rock",   "Rock",   [2, 2, 1, -1, -1, 0, 1, 2, 2, 1], 30, Comp(-18, 3.5, 10, 150, 4)),
        new("rap",    "Rap",    [3, 4, 2, 0, -1, -1, 0, 1, 2, 2], 25, Comp(-18, 4, 5, 120, 4)),
        new("speech", "Parlato", [0, 0, -1, -1, 0, 1, 2, 2, 0, -1], 80, Comp(-24, 3, 10, 200, 4)),
    ];

    /// <summary>
    /// Exact, case-sensitive match; returns null for an unknown id.
    /// </summary>
    public static PresetMaster Trova(string id) => Tutti.FirstOrDefault(p => p.Id == id);
}

/// <summary>Catena master del mix : EQ grafico stereo, poi il compressore bus.
/// Le nuove impostazioni si consegnano da qualunque thread e vengono applicate
/// all'inizio del buffer successivo.</summary>
public sealed class CatenaMaster
{
    private readonly GraphicEq _eq;
    private readonly BusCompressor _compressore;
    private readonly float[] _guadagni;
    private Mastering _attesa;
    private bool _eqAcceso, _compAcceso;

    public CatenaMaster(int frequenza, int blocco)
    {
        _eq = new GraphicEq(frequenza, 2);
        _compressore = new BusCompressor(frequenza);
        // frame passed to Processa must not exceed this block size.
        _guadagni = new float[blocco];
    }

    /// <summary>Attenuazione corrente del compressore del mix.</summary>
    public float RiduzioneDb => _compAcceso ? _compressore.ReductionDb : 0;

    /// <summary>Il mastering entra nella catena a buffer dopo. Null o impostazioni senza
    /// nulla di acceso spengono tutto quello che non è già spento.</summary>
    public void Imposta(Mastering m) => Volatile.Write(ref _attesa, (m ?? new Mastering()).Copia());

    public void Azzera()
    {
        _eq.Reset();
        _compressore.Reset();
    }

    public void Processa(Span<float> stereo, int frame)
    {
        // Takes pending settings and clears the slot atomically, so each handover is applied
        // exactly once at the start of a buffer.
        var m = Interlocked.Exchange(ref _attesa, null);
        if (m is not null)
        {
            var (eq, comp) = m.Regolazioni();
            // A unit is active only if the mastering is active overall and that unit itself has
            // something to do.
            bool e = m.Attivo && eq.IsActive, k = m.Attivo && comp.On;
            _eq.Set(eq);
            _compressore.Set(comp);
            // Filter state is cleared when the EQ is switched on, so stale history from its last
            // use is not heard.
            if (e && !_eqAcceso) _eq.Reset();
            // The compressor envelope restarts on any on/off change, so it never resumes with an
            // old gain reduction.
            if (k != _compAcceso) _compressore.Reset();
            _eqAcceso = e;
            _compAcceso = k;
        }

        // stereo must hold at least frame * 2 samples.
        var bus = stereo.Slice(0, frame * 2);
        if (_eqAcceso) _eq.Process(bus);
        if (_compAcceso)
        {
            var gains = _guadagni.AsSpan(0, frame);
            _compressore.ComputeGains(bus, 2, gains);
            BusCompressor.ApplyGains(bus, 2, gains);
        }
    }
}
