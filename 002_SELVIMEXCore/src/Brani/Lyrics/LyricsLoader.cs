using SELVIMEX.Core.Brani.Kfn;
using SELVIMEX.Core.Brani.Midi;

namespace SELVIMEX.Core.Brani.Lyrics;

/// <summary>Il testo di un brano dal suo file, secondo il tipo.</summary>
public static class LyricsLoader
{
    /// <summary>
    /// Legge il testo secondo l'estensione: LRC, KaraFun, MKF; ogni altro file (l'MP3) per i suoi
    /// tag ID3 o Lyrics3.
    /// </summary>
    public static ParsedLyricsResult Load(string path, long durationMs)
    {
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".lrc":
                // UTF-8 when valid, otherwise Latin-1, as older LRC files are written.
                var lrc = KfnSongIni.Decoder(null)(File.ReadAllBytes(path)).TrimStart('\uFEFF');
                var items = Id3LyricsParser.SegmentIntoLines(Id3LyricsParser.NormalizeTimestamps(
                    Id3LyricsParser.ParseLrcText(lrc, durationMs), durationMs));
                return new ParsedLyricsResult(null, null, items, LyricsSource.LrcFile);
            case KfnFile.Extension:
                var kfn = KfnFile.Open(path);
                var ini = kfn.ReadSongIni();
                var (title, artist) = kfn.TitleAndArtist(ini);
                return new ParsedLyricsResult(title.Length > 0 ? title : null, artist.Length > 0 ? artist : null,
                    ini?.Lyrics() ?? [], LyricsSource.Kfn);
            case ".mkf":
                var mkf = Id3LyricsParser.ParseFile(path, durationMs);
                return mkf.Items.Count > 0 ? mkf with { Source = LyricsSource.Mkf } : mkf;
            default:
                return Id3LyricsParser.ParseFile(path, durationMs);
        }
    }

    /// <summary>
    /// Le sillabe di un MIDI o KAR dai suoi meta eventi di parole o di testo: quelli della traccia
    /// che ne ha di più. Alla maniera dei KAR le righe che cominciano con <c>@</c> sono
    /// l'intestazione (la prima <c>@T</c> il titolo, la seconda l'artista), <c>/</c> va a capo e
    /// <c>\</c> comincia una strofa.
    /// </summary>
    public static ParsedLyricsResult LoadMidi(MidiFile midi)
    {
        var decode = KfnSongIni.Decoder(null);
        var texts = midi.Events.Where(e => e.MetaType is 1 or 5 && e.Text is { Length: > 0 })
            .Select(e => (e.Track, e.Ms, e.MetaType, Text: decode(e.Text!))).ToList();
        var titles = texts.Where(t => t.Text.StartsWith("@T", StringComparison.Ordinal)).Select(t => t.Text[2..].Trim()).ToList();
        // The '/' and '\' markers are left on the syllables: SegmentIntoLines turns them into line ends.
        var items = texts.Where(t => !t.Text.StartsWith('@')).GroupBy(t => (t.Track, t.MetaType)).MaxBy(g => g.Count())?
            .Select((t, i) => new SyltLyricItem($"midi-{i}", (long)Math.Round(t.Ms), t.Text)).ToList() ?? [];
        return new ParsedLyricsResult(titles.ElementAtOrDefault(0), titles.ElementAtOrDefault(1),
            Id3LyricsParser.SegmentIntoLines(items), LyricsSource.Midi);
    }
}
