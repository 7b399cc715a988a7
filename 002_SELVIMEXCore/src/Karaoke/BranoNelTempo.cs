using SELVIMEX.Core.Registrazioni;

namespace SELVIMEX.Core.Karaoke;

/// <summary>Una riga del brano, resa nel tempo della registrazione reale.</summary>
/// <param name="Numero">Posizione in ordine di tempo.</param>
/// <param name="Riga">Riga del testo sincronizzato.</param>
public sealed record RigaNelTempo(int Numero, RigaBrano Riga, double Inizio, double Fine,
    IReadOnlyList<SillabaNelTempo> Sillabe)
{
    public string Testo => Riga.Testo;
    public int Voci => Riga.Voci;

    /// <summary>Se la riga tocca alla sezione chiamata (0 = intero brano).</summary>
    public bool CantataDa(int voci) => Riga.Voci == 0 ? voci != 0 : (Riga.Voci & voci) != 0;
}

/// <summary>Una nota della guida, nel tempo della registrazione reale.</summary>
public sealed record NotaNelTempo(double Inizio, double Fine, int Nota);

/// <summary>
/// Come si passa dal tempo del brano a quello della registrazione, tratto per tratto:
/// fra <c>Da</c> e <c>A</c> secondi di registrazione si canta il brano a partire da
/// <c>BranoMs</c>, alla velocità <c>Tempo</c>. Senza mappa c'è un tratto unico, da 0
/// a infinito.
/// </summary>
public sealed class MappaBrano
{
    public MappaBrano(IReadOnlyList<Tratto> tratti) => Tratti = tratti;

    public IReadOnlyList<Tratto> Tratti { get; }

    /// <summary>
    /// <paramref name="d"/> può arrivare da un file incompleto o scritto in un
    /// formato che il programma non capisce del tutto, con i campi a
    /// <see langword="null"/>.
    /// </summary>
    public static MappaBrano Da(Descrizione? d)
    {
        // A missing or zero frequency, or an empty map, falls back to a single segment; a zero
        // frequency would otherwise make every boundary infinite or NaN.
        if (d?.Frequenza > 0 && d.MappaDelTempo is { Count: > 0 } mappa)
        {
            var frequenza = d.Frequenza;
            var tratti = new List<Tratto>();
            for (int i = 0; i < mappa.Count; i++)
            {
                // Entries without a song position are skipped, but their frame still ends the
                // previous segment, which leaves a gap in the recording with no lyrics or notes.
                if (mappa[i].BranoMs is not { } brano) continue;
                double da = mappa[i].Frame / (double)frequenza;
                double a = i + 1 < mappa.Count ? mappa[i + 1].Frame / (double)frequenza
                    : (d.Frame > mappa[i].Frame ? d.Frame / (double)frequenza : double.PositiveInfinity);
                // Frames that are equal or out of order would give a zero or negative length; such
                // segments are dropped.
                if (a > da) tratti.Add(new Tratto(da, a, brano, mappa[i].Tempo));
            }
            return new MappaBrano(tratti);
        }

        // Senza mappa di tratti: un segmento unico di durata infinita, con il tempo
        // del brano se c'è, altrimenti 1.
        double tempoGlobale = d?.Brano?.Tempo is double t and > 0 ? t : 1;
        return new MappaBrano(new[] { new Tratto(0, double.PositiveInfinity, 0, tempoGlobale) });
    }

    public readonly record struct Tratto(double Da, double A, double BranoMs, double Tempo)
    {
        /// <summary>Fine del tratto nella durata del brano, in millisecondi.</summary>
        public double BranoFineMs => BranoMs + (A - Da) * 1000 * Tempo;

        /// <summary>Momento della registrazione al quale si canta <paramref name="ms"/> di brano.</summary>
        public double InRegistrazione(double ms) => Da + (ms - BranoMs) / Tempo / 1000;
    }
}

/// <summary>Il testo e la guida di un brano convertiti nel tempo della registrazione reale.</summary>
public sealed class BranoNelTempo
{
    private BranoNelTempo(BranoKaraoke brano, IReadOnlyList<RigaNelTempo> righe, IReadOnlyList<NotaNelTempo> note)
    {
        Brano = brano;
        Righe = righe;
        Note = note;
    }

    public BranoKaraoke Brano { get; }
    public IReadOnlyList<RigaNelTempo> Righe { get; }
    public IReadOnlyList<NotaNelTempo> Note { get; }

    public static BranoNelTempo Crea(BranoKaraoke brano, MappaBrano mappa, int trasposizione = 0,
        int? canaleMelodia = null)
    {
        var righe = new List<RigaNelTempo>();
        var note = new List<NotaNelTempo>();

        foreach (var tratto in mappa.Tratti)
        {
            // Una riga appartiene al tratto in cui cade il suo inizio.
            foreach (var riga in brano.Righe)
            {
                // A line belongs only to the segment containing its start, so it is never counted
                // twice when segments repeat song time.
                if (riga.InizioMs < tratto.BranoMs || riga.InizioMs >= tratto.BranoFineMs) continue;

                var sillabe = new List<SillabaNelTempo>();
                // Le fini si calcolano nel tempo del brano, prima di convertirle nel
                // tempo della registrazione.
                for (int i = 0; i < riga.Sillabe.Count; i++)
                {
                    var s = riga.Sillabe[i];
                    // Syllables past the end of the segment are cut, so a line can end early.
                    if (s.Ms >= tratto.BranoFineMs) break;
                    double fine = i + 1 < riga.Sillabe.Count
                        ? Math.Min(s.Ms + s.DurataMs, riga.Sillabe[i + 1].Ms)
                        : riga.FineMs;
                    fine = Math.Min(fine, tratto.BranoFineMs);
                    sillabe.Add(new SillabaNelTempo(tratto.InRegistrazione(s.Ms),
                        tratto.InRegistrazione(Math.Max(fine, s.Ms + 1)), s.Testo));
                }
                double fineRiga = tratto.InRegistrazione(Math.Min(riga.FineMs, tratto.BranoFineMs));
                // This assumes at least one syllable starts before the segment ends; a line with
                // no syllables would make sillabe[0] throw.
                righe.Add(new RigaNelTempo(0, riga, sillabe[0].Inizio, Math.Max(fineRiga, sillabe[^1].Fine),
                    sillabe));
            }

            foreach (var nota in brano.Melodia(canaleMelodia))
            {
                // Notes that straddle the segment edges are clipped to the segment rather than
                // dropped.
                if (nota.FineMs <= tratto.BranoMs || nota.InizioMs >= tratto.BranoFineMs) continue;
                double inizio = tratto.InRegistrazione(Math.Max(nota.InizioMs, tratto.BranoMs));
                double fine = tratto.InRegistrazione(Math.Min(nota.FineMs, tratto.BranoFineMs));
                note.Add(new NotaNelTempo(inizio, fine, nota.Nota + trasposizione));
            }
        }

        righe.Sort((a, b) => a.Inizio.CompareTo(b.Inizio));
        note.Sort((a, b) => a.Inizio.CompareTo(b.Inizio));
        // Numbers are assigned only after sorting, so Numero follows recording time across every
        // segment.
        return new BranoNelTempo(brano, [.. righe.Select((r, i) => r with { Numero = i })], note);
    }

    /// <summary>La riga da mostrare in un dato momento della registrazione.</summary>
    public RigaNelTempo? RigaA(double secondi) =>
        Righe.LastOrDefault(r => secondi >= r.Inizio && secondi < r.Fine);

    /// <summary>La nota della guida in un dato momento della registrazione.</summary>
    public NotaNelTempo? NotaA(double secondi)
    {
        // Si cerca l'ultima nota iniziata entro il momento chiesto, poi fra le poche
        // precedenti la prima che non è ancora finita.
        int basso = 0, alto = Note.Count - 1, inizio = -1;
        while (basso <= alto)
        {
            int mezzo = (basso + alto) / 2;
            if (Note[mezzo].Inizio <= secondi) { inizio = mezzo; basso = mezzo + 1; }
            else alto = mezzo - 1;
        }
        // Only the 9 notes nearest before are checked, so a long note overlapped by more than 8
        // later notes is not found.
        for (int i = inizio; i >= 0 && i >= inizio - 8; i--)
            if (Note[i].Fine > secondi) return Note[i];
        return null;
    }

    /// <summary>Le righe cantate da una certa sezione, spostate indietro di <paramref name="spostamento"/> secondi.</summary>
    public IReadOnlyList<(double Inizio, double Fine)> IntervalliNelFile(int voci, double spostamento) =>
        [.. Righe
            .Where(r => r.CantataDa(voci))
            .Select(r => (r.Inizio - spostamento, r.Fine - spostamento))];
}
