using System.Text.Json;
using SELVIMEX.Core.Brani.Lyrics;
using SELVIMEX.Core.Karaoke;
using TagLib;
using TagLib.Id3v2;

namespace SELVIMEX.Core.Brani;

/// <summary>
/// I tag ID3v2 del karaoke in un MP3 esportato, come <see cref="Id3LyricsParser"/> li rilegge:
/// titolo, artista, testo sincronizzato (SYLT), testo semplice (USLT) e, con più voci, chi canta
/// cosa (TXXX <see cref="Id3LyricsParser.VoicesDescription"/>).
/// </summary>
public static class TagKaraoke
{
    /// <summary>
    /// Scrive i tag nel file. <paramref name="inizioSecondi"/> è il punto della registrazione da cui
    /// parte il file: i tempi delle sillabe si contano da lì, e ciò che viene prima resta fuori.
    /// </summary>
    public static void Scrivi(string mp3, string? titolo, string? artista, IReadOnlyList<RigaNelTempo> righe,
        double inizioSecondi, IReadOnlyList<string>? nomiVoci)
    {
        using var file = TagLib.File.Create(mp3);
        var tag = (TagLib.Id3v2.Tag)file.GetTag(TagTypes.Id3v2, true);
        if (!string.IsNullOrEmpty(titolo)) tag.Title = titolo;
        if (!string.IsNullOrEmpty(artista)) tag.Performers = [artista];

        var sillabe = new List<SynchedText>();
        var segmenti = new List<long[]>();
        foreach (var riga in righe)
        {
            var nellaRiga = riga.Sillabe.Select(s => (Ms: (long)Math.Round((s.Inizio - inizioSecondi) * 1000), s.Testo))
                .Where(s => s.Ms >= 0).ToList();
            if (nellaRiga.Count == 0) continue;
            segmenti.Add([nellaRiga[0].Ms, riga.Voci]);
            // A line feed after its last syllable ends the line.
            sillabe.AddRange(nellaRiga.Select((s, i) => new SynchedText(s.Ms, i == nellaRiga.Count - 1 ? s.Testo + "\n" : s.Testo)));
        }
        if (sillabe.Count > 0)
        {
            tag.AddFrame(new SynchronisedLyricsFrame("", "XXX", SynchedTextType.Lyrics)
            {
                Format = TimestampFormat.AbsoluteMilliseconds,
                Text = [.. sillabe]
            });
            UnsynchronisedLyricsFrame.Get(tag, "", "XXX", true).Text = string.Join("\n", righe.Select(r => r.Testo));
            if (nomiVoci is { Count: > 1 })
                UserTextInformationFrame.Get(tag, Id3LyricsParser.VoicesDescription, true).Text =
                    [JsonSerializer.Serialize(new { segments = segmenti, names = nomiVoci })];
        }
        file.Save();
    }
}
