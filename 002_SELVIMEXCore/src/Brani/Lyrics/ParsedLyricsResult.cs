namespace SELVIMEX.Core.Brani.Lyrics;

/// <summary>Il testo letto da un file del brano, con titolo, artista e da dove è venuto.</summary>
/// <param name="Chords">Gli accordi sincronizzati, se il file li porta.</param>
/// <param name="VoiceNames">I nomi delle voci di un duetto, nell'ordine dei bit di <see cref="SyltLyricItem.Voices"/>.</param>
public sealed record ParsedLyricsResult(
    string? Title,
    string? Artist,
    List<SyltLyricItem>? Lyrics,
    LyricsSource Source,
    List<(long Start, string Text)>? Chords = null,
    IReadOnlyList<string>? VoiceNames = null)
{
    /// <summary>I tratti del testo, o nessuno.</summary>
    public IReadOnlyList<SyltLyricItem> Items => (IReadOnlyList<SyltLyricItem>?)Lyrics ?? [];
}
