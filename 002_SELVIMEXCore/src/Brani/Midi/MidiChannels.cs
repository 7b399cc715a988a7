using SELVIMEX.Core.Brani.Lyrics;

namespace SELVIMEX.Core.Brani.Midi;

/// <summary>I canali di un MIDI messi a confronto con il testo.</summary>
public static class MidiChannels
{
    /// <summary>Quanto una nota può stare lontana dalla sua sillaba, in millisecondi.</summary>
    private const double Tolerance = 120;

    /// <summary>
    /// Il canale della melodia: quello (mai il 9, le percussioni) le cui note attaccano con le
    /// sillabe, almeno con metà di esse, e che suona meno note senza sillaba; null se nessuno.
    /// </summary>
    public static int? FindMelody(MidiFile midi, IReadOnlyList<SyltLyricItem> items)
    {
        if (items.Count == 0) return null;
        var syllables = items.Select(i => (double)i.Timestamp).Order().ToArray();
        int? best = null;
        double bestScore = 0;
        foreach (var channel in midi.Events.Where(e => e.IsNoteOn && e.Channel != 9).GroupBy(e => e.Channel))
        {
            // Notes struck together count once, so a chord is one attack like a sung note.
            var attacks = channel.Select(e => e.Ms).Distinct().Order().ToArray();
            var sung = syllables.Count(s => Near(attacks, s)) / (double)syllables.Length;
            if (sung < 0.5) continue;
            // Channels that also play between the syllables (chords, arpeggios) score lower.
            var score = sung * attacks.Count(a => Near(syllables, a)) / attacks.Length;
            if (score > bestScore)
            {
                bestScore = score;
                best = channel.Key;
            }
        }
        return best;
    }

    private static bool Near(double[] sorted, double t)
    {
        var i = Array.BinarySearch(sorted, t);
        if (i >= 0) return true;
        i = ~i;
        return (i < sorted.Length && sorted[i] - t <= Tolerance) || (i > 0 && t - sorted[i - 1] <= Tolerance);
    }
}
