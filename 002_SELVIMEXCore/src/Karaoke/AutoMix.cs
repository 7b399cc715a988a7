namespace SELVIMEX.Core.Karaoke;

using SELVIMEX.Core.Audio;
using SELVIMEX.Core.Progetti;

// La base come punto zero, ogni voce misurata sul suo canto e portata sopra la base del suo scarto,
// le voci distribuite fra i canali.
public static class AutoMix
{
    // Lo scarto, in dB, delle voci sulla base per ogni stile.
    public static double Scarto(StileMix stile) => stile switch
    {
        StileMix.VoceAvanti => +5,
        StileMix.BaseAvanti => -1,
        _ => +2,
    };

    // Una voce al centro, due ai lati del centro, da tre in su distribuite fra −0,5 e +0,5.
    public static double[] Pan(int voci) => voci switch
    {
        <= 1 => [0],
        2 => [-0.3, +0.3],
        _ => Enumerable.Range(0, voci).Select(i => Math.Round(-0.5 + i * 1.0 / (voci - 1), 2)).ToArray(),
    };

    public static bool Applica(Progetto p, Func<TracciaProgetto, AnalisiVoce?> analisi, StileMix stile)
    {
        // Only the first base track sets the reference; with no base or too little signal, the
        // loudest voice becomes the target.
        var sfondo = p.Tracce.FirstOrDefault(t => t.Tipo == TracciaProgetto.TipoBase);
        var livelloBase = sfondo is not null ? analisi(sfondo) is { } analisiBase ? LivelloBase(analisiBase) : null : null;
        var voci = new List<(TracciaProgetto t, double canto)>();
        // Muted voices are skipped, so they keep their level and pan and are left out of the pan
        // spread.
        foreach (var t in p.Tracce.Where(t => t.Tipo == TracciaProgetto.TipoVoce && !t.Muto))
        {
            if (analisi(t) is not { } a) continue;
            if (LivelloCanto(a) is { } canto) voci.Add((t, canto));
        }
        if (voci.Count == 0) return false;
        // Base level plus its fader plus the style offset, e.g. base -20 dB at fader -3 with
        // VoceAvanti gives -18 dB.
        var livello = livelloBase is { } lb ? lb + sfondo!.VolumeDb + Scarto(stile) : voci.Max(v => v.canto);
        var pan = Pan(voci.Count);
        for (var i = 0; i < voci.Count; i++)
        {
            var (t, canto) = voci[i];
            // Rounded to 0.5 dB and clamped to -24...+12: singing at -30 against a target of -18
            // gives +12.
            t.VolumeDb = Math.Clamp(Math.Round((livello - canto) * 2) / 2, -24, +12);
            t.Pan = pan[i];
        }
        return true;
    }

    // Il canto di una voce è dove supera la soglia: nelle pause non c'è canto. Con meno di 20
    // blocchi sopra la soglia non si stima.
    public static double? LivelloCanto(AnalisiVoce a)
    {
        // Without the threshold from Livelli the singing cannot be isolated, so no estimate is
        // made.
        if (a.Livelli() is not var (_, _, soglia)) return null;
        return Media(a.Livello.Where(v => v >= soglia), 20);
    }

    // La base intera, tolto il silenzio; servono almeno 50 blocchi.
    public static double? LivelloBase(AnalisiVoce a) => Media(a.Livello.Where(v => v > -60), 50);

    // Si mediano le potenze, non i dB — e null se di blocchi ce n'è meno del minimo.
    private static double? Media(IEnumerable<float> livelli, int minimo)
    {
        double somma = 0;
        int n = 0;
        foreach (var v in livelli)
        {
            // Averaged as power: blocks at -10 and -20 dB give about -12.6 dB, not -15.
            somma += Math.Pow(10, v / 10.0);
            n++;
        }
        return n < minimo ? null : 10 * Math.Log10(somma / n);
    }
}
