namespace SELVIMEX.Core.Karaoke;

/// <summary>
/// Il bilanciamento tra voci e base nel mix.
/// </summary>
public enum StileMix
{
    /// <summary>Le voci alla pari con la base.</summary>
    Equilibrato = 0,

    /// <summary>Le voci in primo piano.</summary>
    VoceAvanti = 1,

    /// <summary>La base in primo piano.</summary>
    BaseAvanti = 2
}
