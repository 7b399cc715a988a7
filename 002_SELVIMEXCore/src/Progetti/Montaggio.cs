using System.Globalization;
using System.Linq;

namespace SELVIMEX.Core.Progetti;

public static class Montaggio
{
    public const double DurataMinima = 0.010;

    /// <summary>Dà a ogni traccia senza clip una clip sull'intero file registrato.</summary>
    public static void Prepara(Progetto p, Func<TracciaProgetto, double?> durataFile)
    {
      foreach (var t in p.Tracce)
        if (t.Clip == null && durataFile(t) is { } d && d > 0) t.Clip = [Intera(d)];
    }

    static Clip Intera(double durataFile) => new() { Inizio = 0, Sorgente = 0, Durata = durataFile };

    /// <summary>Ripristina una traccia nello stato del file registrato: una clip dall'inizio, alla lunghezza giusta.</summary>
    public static void RimettiIntera(TracciaProgetto t, double durataFile)
    {
      if (durataFile <= 0) return;
      t.Clip = [Intera(durataFile)];
      t.Spostamento = 0;
    }

    public static void SpostaAudio(TracciaProgetto t, double delta)
    {
      if (delta == 0 || !double.IsFinite(delta)) return;
      if (t.Clip is { } clip)
      {
        foreach (var c in clip)
        {
          c.Inizio += delta;
          // Written as a negated test so that NaN positions are treated as before zero too.
          if (!(c.Inizio >= 0)) // ciò che finisce prima dello zero si perde: si perde l'audio, non la clip
          {
            var perdita = -c.Inizio;
            // Example: start 0.3 moved by -0.5 gives start 0, source +0.2, length -0.2.
            c.Inizio = 0; c.Sorgente += perdita; c.Durata -= perdita;
            c.DissolvenzaIn = Math.Max(0, c.DissolvenzaIn - perdita);
          }
        }
        // Clips under 10 ms, including those pushed entirely before zero, are dropped.
        clip.RemoveAll(c => c.Durata < DurataMinima);
        foreach (var c in clip) c.Normalize();
      }
      // The track offset accumulates the whole delta even when audio was lost at zero.
      t.Spostamento += delta;
    }

    public static void Ordina(TracciaProgetto t) => t.Clip?.Sort((a, b) => a.Inizio.CompareTo(b.Inizio));

    /// <summary>Divide la clip in <paramref name="tempo"/>: la parte destra è una clip nuova.
    /// Un taglio troppo vicino all'inizio o alla fine non fa niente. Niente sposta gli altri segmenti.</summary>
    public static Clip? Dividi(TracciaProgetto t, Clip c, double tempo)
    {
      if (t.Clip == null || !t.Clip.Contains(c)) return null;
      // Each side of the cut must be at least 10 ms long.
      if (tempo - c.Inizio < DurataMinima || c.Fine - tempo < DurataMinima) return null;
      var destra = c.Copia();
      double fuori = tempo - c.Inizio;
      destra.Inizio = tempo; destra.Sorgente = c.Sorgente + fuori; destra.Durata = c.Durata - fuori;
      // The fade-in stays on the left part and the fade-out on the right part, each capped to its
      // new length.
      destra.DissolvenzaIn = 0; destra.DissolvenzaOut = Math.Min(c.DissolvenzaOut, destra.Durata);
      c.Durata = fuori; c.DissolvenzaOut = 0; c.DissolvenzaIn = Math.Min(c.DissolvenzaIn, fuori);
      t.Clip.Insert(t.Clip.IndexOf(c) + 1, destra);
      Ordina(t);
      return destra;
    }

    /// <summary>Le divide tutte nello stesso punto, in ogni traccia, e restituisce quante volte ha funzionato.</summary>
    public static int DividiTutte(Progetto p, double tempo)
      => p.Tracce.Sum(t => (t.Clip ?? []).ToList().Count(c => Dividi(t, c, tempo) != null));

    /// <summary>Toglie la clip dalla traccia. Falso se non c'era.</summary>
    public static bool Elimina(TracciaProgetto t, Clip c) => t.Clip?.Remove(c) ?? false;

    /// <summary>Ritaglia l'intervallo nella traccia: le clip dentro escono, quelle che lo attraversano si spezzano,
    /// e le altre si accorciano. Falso se non c'era niente da tagliare.</summary>
    public static bool TogliIntervallo(TracciaProgetto t, double da, double a)
    {
      if (t.Clip == null || a - da <= 0) return false;
      bool cambiato = false;
      foreach (var c in t.Clip.ToList())
      {
        // Clips that only touch the range at an edge are left alone.
        if (c.Fine <= da || c.Inizio >= a) continue;
        cambiato = true;
        if (c.Inizio >= da && c.Fine <= a) { t.Clip.Remove(c); continue; }
        // A clip spanning the whole range splits in two, leaving a gap where the range was, and
        // nothing shifts left.
        if (c.Inizio < da && c.Fine > a)
        {
          var destra = c.Copia();
          destra.Sorgente = c.Sorgente + (a - c.Inizio);
          destra.Durata = c.Fine - a;
          destra.Inizio = a;
          destra.DissolvenzaIn = 0; destra.DissolvenzaOut = Math.Min(c.DissolvenzaOut, destra.Durata);
          c.Durata = da - c.Inizio;
          c.DissolvenzaOut = 0; c.DissolvenzaIn = Math.Min(c.DissolvenzaIn, c.Durata);
          t.Clip.Add(destra);
          continue;
        }
        if (c.Inizio < da) { c.Durata = da - c.Inizio; c.DissolvenzaOut = 0; c.DissolvenzaIn = Math.Min(c.DissolvenzaIn, c.Durata); }
        else { double taglio = a - c.Inizio; c.Inizio = a; c.Sorgente += taglio; c.Durata -= taglio; c.DissolvenzaIn = 0; c.DissolvenzaOut = Math.Min(c.DissolvenzaOut, c.Durata); }
      }
      // A 5 ms threshold here, not DurataMinima, so pieces between 5 and 10 ms survive a range
      // cut.
      t.Clip.RemoveAll(c => c.Durata < 0.005);
      Ordina(t);
      return cambiato;
    }

    /// <summary>Quanto si può spostare: niente clip prima dell'inizio.</summary>
    public static double LimitaSpostamento(IEnumerable<Clip> clip, double delta)
      => Math.Max(delta, -(clip.Select(c => c.Inizio).DefaultIfEmpty(0).Min()));

    /// <summary>Ritaglia dall'inizio: dove c'è ancora audio prima della sorgente si estende all'indietro,
    /// ma l'inizio non scende mai sotto 0.</summary>
    public static double AccorciaInizio(Clip c, double inizio)
    {
      // The start can reach back to where the source starts, e.g. start 2 and source 0.5 allow
      // 1.5, but never below 0.
      double min = Math.Max(0, c.Inizio - c.Sorgente);
      inizio = Math.Clamp(inizio, min, c.Fine - DurataMinima);
      double taglio = inizio - c.Inizio;
      c.Inizio = inizio; c.Sorgente += taglio; c.Durata -= taglio; Riduci(c); return inizio;
    }

    public static double AccorciaFine(Clip c, double fine, double durataFile)
    {
      // The end is capped by the audio left in the file, yet always allows at least 10 ms.
      double max = c.Inizio + Math.Max(DurataMinima, durataFile - c.Sorgente);
      fine = Math.Clamp(fine, c.Inizio + DurataMinima, max);
      c.Durata = fine - c.Inizio; Riduci(c); return fine;
    }

    static void Riduci(Clip c)
    {
      c.DissolvenzaIn = Math.Clamp(c.DissolvenzaIn, 0, c.Durata);
      // The fade-out gets only what the fade-in leaves, so the two never overlap.
      c.DissolvenzaOut = Math.Clamp(c.DissolvenzaOut, 0, c.Durata - c.DissolvenzaIn);
    }

    /// <summary>Fissa la dissolvenza in entrata, senza superare la lunghezza della clip.</summary>
    public static void ImpostaDissolvenzaIn(Clip c, double secondi)
      => c.DissolvenzaIn = Math.Clamp(double.IsFinite(secondi) ? secondi : 0, 0, c.Durata - c.DissolvenzaOut);

    /// <summary>Come <see cref="ImpostaDissolvenzaIn"/>, sulla coda.</summary>
    public static void ImpostaDissolvenzaOut(Clip c, double secondi)
      => c.DissolvenzaOut = Math.Clamp(double.IsFinite(secondi) ? secondi : 0, 0, c.Durata - c.DissolvenzaIn);

    /// <summary>Il guadagno arrotondato a un decimale, tra -60 e +24 dB, qualunque cosa ci venga scritto dentro.</summary>
    public static void ImpostaGuadagno(Clip c, double db)
      => c.GuadagnoDb = Math.Clamp(Math.Round(double.IsFinite(db) ? db : 0, 1), -60, Clip.MassimoDb);

    /// <summary>Un indicatore sulla linea del tempo: senza nome si numera, e non doppia un indicatore già lì
    /// (allora restituisce null).</summary>
    public static Marker? AggiungiMarker(Progetto p, double posizione)
    {
      posizione = Math.Max(0, posizione);
      // Within 1 ms counts as the same place.
      if (p.Marker.Any(m => Math.Abs(m.Posizione - posizione) < 0.001)) return null;
      int n = 1;
      while (p.Marker.Any(m => m.Nome == n.ToString(CultureInfo.InvariantCulture))) n++;
      var marker = new Marker { Posizione = posizione, Nome = n.ToString(CultureInfo.InvariantCulture) };
      p.Marker.Add(marker);
      OrdinaMarker(p);
      return marker;
    }

    public static void OrdinaMarker(Progetto p) => p.Marker.Sort((a, b) => a.Posizione.CompareTo(b.Posizione));

    /// <summary>
    /// Tracks of type "completo" are left out of timeline bounds.
    /// </summary>
    static IEnumerable<TracciaProgetto> DelMix(Progetto p) => p.Tracce.Where(t => t.Tipo != TracciaProgetto.TipoCompleto);

    public static double Fine(Progetto p) => DelMix(p).SelectMany(t => t.Clip ?? []).Select(c => c.Fine).DefaultIfEmpty(0).Max();
    public static (double Inizio, double Fine) Estensione(Progetto p)
    {
      var tutte = DelMix(p).ToList();
      bool qualcheSolo = tutte.Any(t => t.Solo);
      var sonore = tutte.Where(t => !t.Muto && (!qualcheSolo || t.Solo) && t.Clip is { Count: > 0 }).ToList();
      // When nothing is audible, the bounds fall back to every track, so muting does not shrink
      // them to zero.
      if (sonore.Count == 0) sonore = tutte;
      var clip = sonore.SelectMany(t => t.Clip ?? []).ToList();
      return clip.Count == 0 ? (0, 0) : (clip.Min(c => c.Inizio), clip.Max(c => c.Fine));
    }
}
