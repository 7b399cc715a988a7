using System.Numerics;
using SELVIMEX.Core.Brani.Lyrics;
using SELVIMEX.Core.Brani.Midi;

namespace SELVIMEX.Core.Karaoke;

/// <summary>Una sillaba del brano: quando attacca, quanto dura e il testo.</summary>
/// <param name="Ms">Millisecondo dell'attacco, nella partitura.</param>
/// <param name="DurataMs">Per quanto resta, nel senso della partitura.</param>
/// <param name="Testo">La sillaba, così com'è scritta.</param>
public sealed record SillabaBrano(double Ms, double DurataMs, string Testo);

/// <summary>
/// Una frase del brano: le sillabe fino a un «a capo», la stessa unità che lo schermo mostra.
/// </summary>
/// <param name="Indice">Posizione nel brano, a partire da zero.</param>
/// <param name="Sillabe">Nell'ordine in cui si cantano.</param>
/// <param name="Voci">Maschera delle voci a cui appartiene, un bit per voce.</param>
public sealed record RigaBrano(int Indice, IReadOnlyList<SillabaBrano> Sillabe, int Voci)
{
    /// <summary>La frase intera, le sillabe una dopo l'altra.</summary>
    public string Testo => string.Concat(Sillabe.Select(s => s.Testo)).Trim();

    /// <summary>Dove attacca, nella partitura.</summary>
    public double InizioMs => Sillabe[0].Ms;

    /// <summary>Fin dove la frase va a sentirsi: la fine della nota della melodia che attacca con
    /// l'ultima sillaba, o altrimenti la durata dell'ultima sillaba.</summary>
    public double FineMs { get; init; }
}

/// <summary>Una nota del canale da cantare: da quando è suonata a quando lascia l'aria.</summary>
public sealed record NotaBrano(double InizioMs, double FineMs, int Nota);

/// <summary>
/// Il brano da cantare preparato per il motore: le sue sillabe messe in riga come le mostra lo
/// schermo e, per un MIDI, le note di ogni canale per il confronto con la melodia. Il file si
/// legge una volta sola, all'apertura.
/// </summary>
public sealed class BranoKaraoke
{
    private readonly Dictionary<int, List<NotaBrano>> _note;

    private BranoKaraoke(string percorso, ParsedLyricsResult testo, Dictionary<int, List<NotaBrano>> note, int? canaleAuto, IReadOnlyList<int> canali)
    {
        Percorso = percorso;
        Titolo = testo.Title;
        Artista = testo.Artist;
        Fonte = testo.Source;
        NomiVoci = testo.VoiceNames ?? [];
        _note = note;
        CanaleMelodiaAuto = canaleAuto;
        CanaliConNote = canali;
        Righe = Dividi(testo.Items, canaleAuto is { } c ? note.GetValueOrDefault(c) : null);
        // The voice count is the highest set bit across all line masks: a mask of 0b101 gives
        // three voices.
        NumeroVoci = Righe.Count == 0 ? 0 : Righe.Max(r => 32 - BitOperations.LeadingZeroCount((uint)r.Voci));
    }

    public string Percorso { get; }
    public string Titolo { get; }
    public string Artista { get; }
    public LyricsSource Fonte { get; }
    public IReadOnlyList<RigaBrano> Righe { get; }
    public int NumeroVoci { get; }
    public IReadOnlyList<string> NomiVoci { get; }
    public int? CanaleMelodiaAuto { get; }

    /// <summary>Quali canali del MIDI portano note, in ordine crescente.</summary>
    public IReadOnlyList<int> CanaliConNote { get; }

    /// <summary>Il brano è un MIDI.</summary>
    public bool EMidi => CanaliConNote.Count > 0;

    /// <summary>Le note di un canale, in ordine di attacco. Il canale della melodia trovato da sé se
    /// non lo si indica.</summary>
    public IReadOnlyList<NotaBrano> Melodia(int? canale)
    {
        int? scelto = canale ?? CanaleMelodiaAuto;
        // An unknown or missing channel gives an empty list, never null.
        return scelto is { } c && _note.TryGetValue(c, out var note) ? note : [];
    }

    /// <summary>Quante note ha un canale, perché non c'è bisogno di guardarle tutte per chiedere.</summary>
    public int NoteDelCanale(int canale) => _note.TryGetValue(canale, out var note) ? note.Count : 0;

    /// <summary>
    /// Per quanto resta a sentirsi al massimo l'ultima sillaba di una frase, quando la melodia non
    /// dice fin dove arriva.
    /// </summary>
    public const double DurataUltimaSillaba = 1500;

    /// <summary>
    /// Apre un file del brano: quello delle parole o la partitura di un MIDI, tutti e due le stesse
    /// sillabe per chi le legge di qui.
    /// </summary>
    public static BranoKaraoke Carica(string percorso, long durataMs = 0)
    {
        // Without a known length the lyrics are loaded against 180 seconds.
        long durata = durataMs > 0 ? durataMs : Id3LyricsParser.FallbackDurationMs;
        if (MidiFile.IsMidiPath(percorso))
        {
            var midi = MidiFile.Load(percorso);
            var testo = LyricsLoader.LoadMidi(midi);
            var note = NoteDi(midi);
            int? canale = MidiChannels.FindMelody(midi, testo.Items);
            IReadOnlyList<int> canali = [.. note.Keys.Order()];
            return new BranoKaraoke(percorso, testo, note, canale, canali);
        }

        return new BranoKaraoke(percorso, LyricsLoader.Load(percorso, durata), new(), null, []);
    }

    private static Dictionary<int, List<NotaBrano>> NoteDi(MidiFile midi)
    {
        var note = new Dictionary<int, List<NotaBrano>>();
        var accesa = new Dictionary<(int, int), double>();
        foreach (var e in midi.Events)
        {
            // Il canale delle percussioni non canta mai.
            if (!e.IsChannel || e.Channel == 9)
            {
                continue;
            }
            bool on = e.IsNoteOn;
            // A note-on with velocity 0 is a note-off in MIDI.
            bool off = e.Command == 0x80 || (e.Command == 0x90 && e.Data2 == 0);
            if (!on && !off)
            {
                continue;
            }
            var chiave = (e.Channel, (int)e.Data1);
            // A repeated note-on closes the sounding note of the same key; zero-length notes are
            // dropped, and notes never turned off are lost.
            if (accesa.Remove(chiave, out var inizio) && e.Ms > inizio)
            {
                if (!note.TryGetValue(e.Channel, out var tratti))
                {
                    note[e.Channel] = tratti = [];
                }
                tratti.Add(new NotaBrano(inizio, e.Ms, e.Data1));
            }
            if (on)
            {
                accesa[chiave] = e.Ms;
            }
        }
        foreach (var tratti in note.Values)
        {
            // Events may close notes out of attack order, so each channel is sorted by start.
            tratti.Sort((a, b) => a.InizioMs.CompareTo(b.InizioMs));
        }
        return note;
    }

    /// <summary>Spezza le sillabe nelle frasi. Un «a capo» chiude una riga, e così l'ultima.</summary>
    internal static IReadOnlyList<RigaBrano> Dividi(IReadOnlyList<SyltLyricItem> items, IReadOnlyList<NotaBrano>? melodia)
    {
        var righe = new List<RigaBrano>();
        var sillabe = new List<SillabaBrano>();
        int voci = 0;

        void Chiudi()
        {
            if (sillabe.Count == 0)
            {
                return;
            }
            var ultima = sillabe[^1];
            // Fin dove la frase è suonata da sé, se lo è - ma non di più di quanto le sia concesso
            // e non meno della sua ultima sillaba.
            var nota = melodia?.FirstOrDefault(n => Math.Abs(n.InizioMs - ultima.Ms) <= 120);
            double fine = nota is { } n
                ? Math.Min(Math.Max(n.FineMs, ultima.Ms + 100), ultima.Ms + 8000)
                : ultima.Ms + Math.Min(ultima.DurataMs, DurataUltimaSillaba);
            righe.Add(new RigaBrano(righe.Count, [.. sillabe], voci) { FineMs = fine });
            sillabe.Clear();
            voci = 0;
        }

        foreach (var i in items.OrderBy(i => i.Timestamp))
        {
            // Syllables are ordered by timestamp first, and each lasts at least 50 ms.
            sillabe.Add(new SillabaBrano(i.Timestamp, Math.Max(50, i.Duration), i.Text));
            voci |= i.Voices;
            if (i.IsLineBreak)
            {
                Chiudi();
            }
        }
        // Trailing syllables without a final line break still form a last line.
        Chiudi();
        return righe;
    }
}
