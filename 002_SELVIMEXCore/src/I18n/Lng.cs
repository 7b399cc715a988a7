namespace SELVIMEX.Core.I18n;

/// <summary>La lingua di chi usa il programma.</summary>
public enum Lng
{
    /// <summary>
    /// Explicit values keep each language's number fixed even if members are reordered.
    /// </summary>
    It = 0,
    En = 1,
    De = 2,
    Es = 3,
    Zh = 4,
    Hr = 5,
    Sl = 6,
    Fr = 7
}
