namespace SELVIMEX.Core.Brani.Lyrics;

/// <summary>
/// Un tratto del testo sincronizzato (di solito una sillaba): quando attacca, il testo e se chiude
/// la riga.
/// </summary>
/// <param name="Id">Identificativo con il prefisso della fonte (<c>sylt-</c>, <c>lrc-</c>, <c>kfn-</c>, <c>midi-</c>…).</param>
/// <param name="Timestamp">Attacco in millisecondi.</param>
/// <param name="Text">Il testo così com'è nel file.</param>
/// <param name="IsLineBreak">Ultimo tratto della sua riga.</param>
/// <param name="Duration">Durata in millisecondi.</param>
/// <param name="Voices">Maschera delle voci che lo cantano, un bit per voce.</param>
public sealed record SyltLyricItem(string Id, long Timestamp, string Text, bool IsLineBreak = false, long Duration = 0, int Voices = 1);
