using System.Buffers.Binary;
using N = NAudio.Midi;

namespace SELVIMEX.Core.Brani.Midi;

/// <summary>Un evento del file MIDI, con il suo istante in millisecondi.</summary>
/// <param name="Track">Traccia del file da cui viene.</param>
/// <param name="Ms">Istante assoluto, attraverso i cambi di tempo.</param>
/// <param name="Command">Comando: 0x80, 0x90… per i messaggi di canale, 0xF0 sysex, 0xFF meta.</param>
/// <param name="Channel">Canale 0-15 (9 le percussioni).</param>
/// <param name="MetaType">Tipo del meta evento (1 testo, 5 parole…), o -1.</param>
/// <param name="Text">I byte di un meta evento di testo.</param>
public sealed record MidiEvent(int Track, double Ms, int Command, int Channel, byte Data1, byte Data2, int MetaType = -1, byte[]? Text = null)
{
    public bool IsChannel => Command is >= 0x80 and < 0xF0;

    /// <summary>Nota suonata: un note-on con velocità, perché a velocità zero la nota si spegne.</summary>
    public bool IsNoteOn => Command == 0x90 && Data2 > 0;
}

/// <summary>
/// File MIDI standard (anche KAR, e RMI con il MIDI dentro il RIFF): gli eventi di tutte le tracce
/// in ordine di tempo. La lettura è quella di NAudio.
/// </summary>
public sealed class MidiFile
{
    private static readonly string[] Extensions = [".mid", ".midi", ".kar", ".rmi"];

    private MidiFile(IReadOnlyList<MidiEvent> events) => Events = events;

    /// <summary>Gli eventi di tutte le tracce, in ordine di tempo.</summary>
    public IReadOnlyList<MidiEvent> Events { get; }

    public static bool IsMidiPath(string path) => Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    public static MidiFile Load(string path)
    {
        var bytes = File.ReadAllBytes(path);
        var start = 0;
        // An RMI file wraps the standard MIDI file in the "data" chunk of a RIFF RMID file.
        if (bytes.AsSpan().StartsWith("RIFF"u8) && bytes.AsSpan(8).StartsWith("RMID"u8))
        {
            // Chunk sizes are padded to an even length.
            for (long p = 12; p + 8 <= bytes.Length; p += 8 + ((BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan((int)p + 4)) + 1L) & ~1L))
                if (bytes.AsSpan((int)p).StartsWith("data"u8)) { start = (int)p + 8; break; }
        }
        N.MidiFile file;
        try { file = new N.MidiFile(new MemoryStream(bytes, start, bytes.Length - start), false); }
        catch (FormatException ex) { throw new InvalidDataException(ex.Message, ex); }

        int ppq = file.DeltaTicksPerQuarterNote;
        // Tempo changes apply to every track; until the first one the tempo is 120 BPM.
        var tempi = file.Events.SelectMany(t => t).OfType<N.TempoEvent>()
            .Select(t => (t.AbsoluteTime, t.MicrosecondsPerQuarterNote)).OrderBy(t => t.AbsoluteTime).ToList();
        double Ms(long tick)
        {
            double ms = 0, us = 500_000;
            long from = 0;
            foreach (var (at, q) in tempi)
            {
                if (at >= tick) break;
                ms += (at - from) * us / ppq / 1000;
                from = at;
                us = q;
            }
            return ms + (tick - from) * us / ppq / 1000;
        }

        // The sort is stable, so events at the same tick keep their track and file order.
        var events = file.Events.SelectMany((t, i) => t.Select(e => (Track: i, Event: e)))
            .OrderBy(x => x.Event.AbsoluteTime)
            .Select(x => Converti(x.Track, Ms(x.Event.AbsoluteTime), x.Event))
            .ToList();
        return new MidiFile(events);
    }

    private static MidiEvent Converti(int track, double ms, N.MidiEvent e)
    {
        if (e is N.MetaEvent m)
            return new MidiEvent(track, ms, 0xFF, 0, 0, 0, (int)m.MetaEventType, (m as N.TextEvent)?.Data);
        // The short message packs status, first and second data byte from the low byte up.
        var s = e.GetAsShortMessage();
        return new MidiEvent(track, ms, s & 0xF0, s & 0x0F, (byte)(s >> 8), (byte)(s >> 16));
    }
}
