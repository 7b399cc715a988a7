using System.Collections.Generic;
using System.Linq;
using SELVIMEX.Core.Audio;

namespace SELVIMEX.Core.Karaoke;

/// <summary>Voto di una riga: intonazione, attacchi e copertura delle sillabe.</summary>
public static class Pagella
{
    /// <summary>Tolleranza sull'attacco, in secondi.</summary>
    public const double FinestraAttacco = 0.35;

    /// <summary>I primi 60 ms di ogni nota dell'originale non si misurano.</summary>
    const double MargineAttacco = 0.06;

    /// <param name="brano">Senza note si misura la distanza dalla nota temperata più vicina.</param>
    public static VotoRiga Valuta(RigaNelTempo riga, BranoNelTempo brano, VoceDaValutare voce)
    {
        const double passo = AnalisiVoce.Passo;
        var analisi = voce.Analisi;
        var curva = voce.Curva;
        var spost = voce.Spostamento;
        float soglia = voce.Soglia;

        bool Canta(double rec)
        {
            // Step index in the level analysis; a time before the shift or past the last step
            // counts as silence, so it never throws.
            var i = (int)System.Math.Floor((rec - spost) / passo);
            return i >= 0 && i < analisi.Passi && analisi.Livello[i] >= soglia;
        }

        // Cantato: quota del tempo delle sillabe in cui la voce supera la soglia.
        int tot = 0, pieni = 0;
        foreach (var s in riga.Sillabe)
            for (double t = s.Inizio + passo / 2; t < s.Fine; t += passo)
            {
                tot++;
                if (Canta(t)) pieni++;
            }
        // An empty line or syllables of zero length give coverage 0, not a division by zero.
        double cantato = tot == 0 ? 0 : (double)pieni / tot;

        // Intonato: scarto dalla nota dell'originale, ottava esclusa; la mediana degli
        // scarti entro un semitono, in centesimi, dice quanto si è accordati.
        bool conOrig = brano.Note.Count > 0;
        double? intonato = null, accordatura = null;
        if (curva != null)
        {
            var punti = new List<double>();
            var temperati = new List<double>();
            for (double t = riga.Inizio + passo / 2; t < riga.Fine; t += passo)
            {
                float m = curva.A(t - spost);
                if (float.IsNaN(m)) continue;
                double scarto;
                if (conOrig)
                {
                    var nota = brano.NotaA(t);
                    if (nota == null || t - nota.Inizio < MargineAttacco) continue;
                    scarto = m - nota.Nota;
                    // Folds the octave away: a 14-semitone gap becomes 2, a -11 becomes 1, so
                    // singing an octave off is not penalised.
                    scarto -= 12 * System.Math.Round(scarto / 12);
                    // Full score up to 25 cents off, zero from 100 cents; 50 cents gives
                    // 1-(25/75)=0.67.
                    punti.Add(Punteggio(System.Math.Abs(scarto) * 100, 25, 100));
                }
                else
                {
                    // Senza l'originale si toglie dalle note l'errore di accordatura del cantore
                    // e resta la distanza dalla nota temperata più vicina.
                    scarto = m - voce.Accordatura;
                    // Here the gap is folded to the nearest semitone, so it is always within half
                    // a semitone, and the stricter 12-45 cent ramp applies.
                    scarto -= System.Math.Round(scarto);
                    punti.Add(Punteggio(System.Math.Abs(scarto) * 100, 12, 45));
                }
                // Solo le distanze entro un semitono contano per l'accordatura: oltre è
                // un'altra nota.
                if (System.Math.Abs(scarto) <= 1) temperati.Add(scarto * 100);
            }
            // Fewer than five measured steps leave pitch unscored (null) rather than scored from a
            // few frames.
            if (punti.Count >= 5) intonato = punti.Average() * 100;
            if (temperati.Count >= 5) accordatura = Mediana(temperati);
        }

        // Attacco più vicino a ogni sillaba, dentro la tolleranza.
        var attacchi = voce.Attacchi;
        var err = new List<double>();
        foreach (var s in riga.Sillabe)
        {
            // The list must be sorted ascending; the complement of a negative result is the
            // insertion point, so k-1 and k are the neighbours on either side.
            int k = attacchi.BinarySearch(s.Inizio);
            if (k < 0) k = ~k;
            double meglio = double.NaN;
            foreach (int i in new[] { k - 1, k })
                if (i >= 0 && i < attacchi.Count && System.Math.Abs(attacchi[i] - s.Inizio) <= FinestraAttacco)
                    if (double.IsNaN(meglio) || System.Math.Abs(attacchi[i] - s.Inizio) < System.Math.Abs(meglio))
                        meglio = attacchi[i] - s.Inizio;
            // Signed error in ms, positive when the singer comes in late; syllables with no onset
            // within the tolerance are left out of the mean.
            if (!double.IsNaN(meglio)) err.Add(meglio * 1000);
        }
        double? tempo = null, mediana = null;
        if (err.Count > 0)
        {
            // Punto pieno a 60 ms, zero a 300.
            tempo = err.Average(d => Punteggio(System.Math.Abs(d), 60, 300)) * 100;
            mediana = Mediana(err);
        }
        return new VotoRiga(intonato, accordatura, tempo, mediana, cantato, conOrig);
    }

    /// <summary>Distanza media dal temperamento, in frazioni di semitono.</summary>
    public static double Accordatura(CurvaIntonazione curva)
    {
        // Media per direzione, non delle frequenze: mediando in semitoni una nota
        // a cavallo di mezzo tono verrebbe presa come errore di accordatura.
        double c = 0, s = 0;
        foreach (float n in curva.Semitoni)
        {
            if (float.IsNaN(n)) continue;
            // Only the fractional part counts: 60.9 and 61.9 give the same angle, and 60.95 and
            // 61.05 average near 0 instead of 0.5.
            double a = 2 * System.Math.PI * (n - System.Math.Floor(n));
            c += System.Math.Cos(a);
            s += System.Math.Sin(a);
        }
        // With no measured step, or perfectly opposed directions, the tuning is taken as 0.
        if (c == 0 && s == 0) return 0;
        double d = System.Math.Atan2(s, c) / (2 * System.Math.PI);
        // Maps the angle from (-0.5, 1) into (-0.5, 0.5], so a slightly flat singer reads -0.1,
        // not 0.9.
        return d > 0.5 ? d - 1 : d;
    }

    // 1 fino a "pieno", 0 oltre "zero": rettilineo fra i due.
    static double Punteggio(double x, double pieno, double zero) => System.Math.Clamp(1 - (x - pieno) / (zero - pieno), 0, 1);

    static double Mediana(List<double> v)
    {
        // Sorts the caller's list in place.
        v.Sort();
        return v.Count % 2 == 1 ? v[v.Count / 2] : (v[v.Count / 2 - 1] + v[v.Count / 2]) / 2;
    }

    /// <summary>Fronti d'attacco: il canto riprende dopo almeno 80 ms di pausa, oppure
    /// il livello sale di almeno 9 dB in 40 ms, al massimo dieci volte per secondo.
    /// Con la curva contano solo i passi in cui l'intonazione è misurata.</summary>
    public static IEnumerable<double> Attacchi(AnalisiVoce analisi, CurvaIntonazione? curva, float soglia)
    {
        const double passo = AnalisiVoce.Passo;
        int n = analisi.Passi;
        bool Canta(int i) => i >= 0 && i < n && analisi.Livello[i] >= soglia
            && (curva == null || (i < curva.Passi && !float.IsNaN(curva.Semitoni[i])));
        // Starts at 8 so that singing from the very first step counts as an onset.
        int quiete = 8;
        int ultimo = -100;
        for (int i = 0; i < n; i++)
        {
            if (!Canta(i)) { quiete++; continue; }
            // With 10 ms steps, 8 quiet steps are 80 ms, a rise over 4 steps is 40 ms and 10 steps
            // from the last onset is the ten-per-second limit; the limit applies only to rises,
            // not to re-entries after a pause.
            bool nuovo = quiete >= 8 || (i >= 4 && analisi.Livello[i] - analisi.Livello[i - 4] >= 9f && i - ultimo >= 10);
            quiete = 0;
            if (!nuovo) continue;
            ultimo = i;
            yield return i * passo;
        }
    }
}
