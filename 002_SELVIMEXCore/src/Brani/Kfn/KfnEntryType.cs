namespace SELVIMEX.Core.Brani.Kfn;

/// <summary>
/// Tipo di voce dentro un file KFN.
/// </summary>
public enum KfnEntryType
{
    /// <summary>song.ini</summary>
    SongIni = 1,

    /// <summary>Musica.</summary>
    Music = 2,

    /// <summary>Immagine.</summary>
    Image = 3,

    /// <summary>Font.</summary>
    Font = 4,

    /// <summary>Video.</summary>
    Video = 5
}
