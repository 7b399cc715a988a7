namespace SELVIMEX.Core.Effetti;

/// <summary>
/// Tipi di voce dell'Auto-Tune: l'estensione in cui cercare la nota cantata e la finestra dello
/// spostatore, lunga abbastanza per un paio di periodi della nota più grave.
/// </summary>
public static class VoiceTypes
{
    public const string Any = "any";

    public static readonly IReadOnlyList<string> All = [Any, "soprano", "alto", "tenor", "baritone", "bass"];

    /// <summary>Estensione in Hz e finestra in ms; un tipo sconosciuto vale «any».</summary>
    public static (double MinHz, double MaxHz, double WindowMs) Range(string voice) => voice switch
    {
        "soprano" => (240, 1100, 20),
        "alto" => (160, 800, 25),
        "tenor" => (120, 600, 30),
        "baritone" => (90, 450, 35),
        "bass" => (70, 350, 40),
        _ => (60, 1100, 40)
    };
}

/// <summary>I caratteri del cambio voce.</summary>
public static class VoiceCharacters
{
    public const string None = "none";

    public static readonly IReadOnlyList<string> All = [None, "robot", "alien", "radio", "telephone", "megaphone", "distortion"];
}
