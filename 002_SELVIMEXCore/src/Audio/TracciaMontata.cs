using System;
using System.Collections.Generic;
using System.Linq;

namespace SELVIMEX.Core.Audio;

/// <summary>
/// Una traccia con i suoi clip montati. Senza lista di clip è il file intero
/// con guadagno unitario.
/// </summary>
public sealed class TracciaMontata : IDisposable
{
    /// <summary>Rampa dei contorni di taglio: 5 ms.</summary>
    public const double RampaSecondi = 0.005;

    readonly SorgenteTraccia _sorgente;
    long _posizione;
    Pezzo[] _pezzi = Array.Empty<Pezzo>();
    float[] _scratch = Array.Empty<float>();

    public TracciaMontata(SorgenteTraccia sorgente, IReadOnlyList<Progetti.Clip>? clip)
    {
        _sorgente = sorgente;
        Imposta(clip);
    }

    public int Canali => _sorgente.Canali;
    public int Frequenza => _sorgente.Frequenza;
    public long FrameFile => _sorgente.Frame;
    public long Frame { get; private set; }
    public long Posizione => _posizione;
    public IReadOnlyList<Pezzo> Pezzi => _pezzi;

    /// <summary>
    /// Automazione di tutta la traccia: moltiplicatore lineare del guadagno per
    /// frame, sopra il guadagno dei clip.
    /// </summary>
    public Inviluppo? Inviluppo { get; set; }

    public void Imposta(IReadOnlyList<Progetti.Clip>? clip)
    {
        _pezzi = Calcola(clip, Frequenza, FrameFile);
        Frame = _pezzi.Length == 0 ? 0 : _pezzi.Max(p => p.Fine);
    }

    public void Vai(long frame) => _posizione = Math.Max(0, frame);

    /// <summary>
    /// Frame montati; fuori dai pezzi è silenzio. Non è thread-safe.
    /// </summary>
    public int Leggi(Span<float> destinazione)
    {
        int C = Canali, n = destinazione.Length / C;
        // Only whole frames are filled; leftover trailing samples stay untouched.
        destinazione = destinazione[..(n * C)];
        // Cleared first because pieces are added onto it, and gaps between pieces must be silence.
        destinazione.Clear();

        long da = _posizione, a = _posizione + n;
        foreach (var p in _pezzi)
        {
            long i = Math.Max(da, p.Inizio), f = Math.Min(a, p.Fine);
            // Pieces at zero gain are skipped without reading the file.
            if (f <= i || p.Guadagno == 0) continue;

            int l = (int)(f - i);
            if (_scratch.Length < l * C) _scratch = new float[l * C];
            var d = _scratch.AsSpan(0, l * C);
            long s = p.Sorgente + (i - p.Inizio);
            // Seeks only when this piece does not continue where the last read ended.
            if (_sorgente.Posizione != s) _sorgente.Vai(s);
            int letti = _sorgente.Leggi(d);
            // Past end of file the remainder is silence instead of stale scratch data.
            d[(letti * C)..].Clear();

            long k0 = i - p.Inizio;
            int o = (int)(i - da) * C;
            // Pezzo senza dissolvenze nell'intervallo: il guadagno non dipende da k.
            bool pieno = k0 >= p.In && p.Durata - (k0 + l - 1) > p.Out;
            var inv = Inviluppo;
            double tf = 1.0 / Frequenza;
            for (int j = 0; j < l; j++)
            {
                float g = pieno ? p.Guadagno : p.GuadagnoA(k0 + j);
                // Automazione: guadagno di traccia, posizione nel file sorgente.
                if (inv is not null) g *= inv.A((s + j) * tf);
                for (int c = 0; c < C; c++)
                    destinazione[o + j * C + c] += d[j * C + c] * g;
            }
        }

        // Advances by n even if every piece was silent or short.
        _posizione = a;
        return n;
    }

    /// <summary>
    /// Da clip a pezzi: campioni clippati via, contorni in dissolvenza. Dove
    /// l'audio si interrompe, un contorno senza dissolvenza prende una rampa di
    /// 5 ms. Le sovrapposizioni prendono un cross-fade automatico lungo almeno
    /// quanto la sovrapposizione.
    /// </summary>
    public static Pezzo[] Calcola(IReadOnlyList<Progetti.Clip>? clip, int frequenza, long frameFile)
    {
        // With no clip list the whole file plays as one piece at unit gain; an empty list instead
        // yields no pieces.
        if (clip is null)
            return frameFile <= 0 ? Array.Empty<Pezzo>()
                : new[] { new Pezzo(0, 0, frameFile, 1, 0, 0) };

        var pezzi = new List<Pezzo>();
        foreach (var c in clip.OrderBy(c => c.Inizio))
        {
            // Negative times are clamped to zero before converting seconds to frames.
            long inizio = (long)Math.Round(Math.Max(0, c.Inizio) * frequenza);
            long sorgente = (long)Math.Round(Math.Max(0, c.Sorgente) * frequenza);
            // Duration is also capped so the piece never reads past the end of the file.
            long durata = Math.Min((long)Math.Round(c.Fine * frequenza) - inizio, frameFile - sorgente);
            if (durata <= 0) continue;
            pezzi.Add(new Pezzo(inizio, sorgente, durata, Mixer.DaDb(c.GuadagnoDb),
                (long)Math.Round(Math.Max(0, c.DissolvenzaIn) * frequenza),
                (long)Math.Round(Math.Max(0, c.DissolvenzaOut) * frequenza),
                c.FormaIn, c.FormaOut));
        }

        // Cross-fade automatico tra clip che si sovrappongono: l'uscita del primo
        // e l'entrata del secondo coprono almeno la sovrapposizione.
        for (int i = 0; i < pezzi.Count; i++)
        for (int j = i + 1; j < pezzi.Count; j++)
        {
            var p = pezzi[i];
            var q = pezzi[j];
            // Only a partial overlap gets a cross-fade; a clip lying entirely inside p is left
            // alone.
            if (q.Inizio >= p.Fine || q.Fine <= p.Fine) continue;

            // E.g. p ending at 1000 and q starting at 800 give a 200-frame overlap, which becomes
            // the minimum for both fades.
            long over = p.Fine - q.Inizio;
            pezzi[i] = p with { Out = Math.Max(p.Out, over) };
            pezzi[j] = q with { In = Math.Max(q.In, over) };
        }

        // At least one frame, so very low sample rates still get a ramp.
        long ramp = Math.Max(1, (long)Math.Round(RampaSecondi * frequenza));
        var esito = new Pezzo[pezzi.Count];
        for (int i = 0; i < pezzi.Count; i++)
        {
            var p = pezzi[i];
            long dentro = p.In, fuori = p.Out;
            // Le rampe di 5 ms ci sono dove l'audio finisce bruscamente, al
            // contorno di un taglio; dove l'audio è contiguo non si mettono.
            if (dentro == 0 && p.Sorgente > 0
                && !pezzi.Any(q => q.Fine == p.Inizio
                    && q.Sorgente + q.Durata == p.Sorgente)) dentro = ramp;
            // Likewise at the file end, or when the next piece picks up exactly where this one
            // stops.
            if (fuori == 0 && p.Sorgente + p.Durata < frameFile
                && !pezzi.Any(q => q.Inizio == p.Fine
                    && q.Sorgente == p.Sorgente + p.Durata)) fuori = ramp;
            // Fades longer than the piece are scaled down in proportion, e.g. In 300 and Out 300
            // on 400 frames become 200 and 200.
            if (dentro + fuori > p.Durata)
            {
                double s = (double)p.Durata / (dentro + fuori);
                dentro = (long)(dentro * s);
                fuori = Math.Min(p.Durata - dentro, (long)(fuori * s));
            }
            esito[i] = p with { In = dentro, Out = fuori };
        }
        return esito;
    }

    public void Dispose() => _sorgente.Dispose();
}
