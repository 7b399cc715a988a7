namespace SELVIMEX.Core.Brani.Lyrics;

/// <summary>
/// Da dove è venuto il testo del brano.
/// </summary>
public enum LyricsSource
{
    /// <summary>
    /// Explicit values keep each name's number fixed even if members are reordered.
    /// </summary>
    None = 0,
    Sylt = 1,
    UsltLrc = 2,
    UsltPlain = 3,
    Lyrics3 = 4,
    LrcFile = 5,
    Midi = 6,
    Kfn = 7,
    Mkf = 8
}
