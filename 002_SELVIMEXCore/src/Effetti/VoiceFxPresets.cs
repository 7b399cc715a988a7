/*
 * Holds the fixed list of voice presets. Each one pairs a string id with a factory that builds a
 * brand-new VoiceFxSettings on every call, so a caller can edit what it gets without changing the
 * preset or anyone else's copy. Every factory starts from the defaults of VoiceFxSettings and its
 * parts and replaces only the parts named in its initializer. A replaced part is a whole new
 * object, so any field not written there takes that part's own default, never a value from another
 * preset.
 */
namespace SELVIMEX.Core.Effetti;

/// <summary>Un preset voce di serie: il suo id e le regolazioni, nuove a ogni chiamata.</summary>
public sealed record VoiceFxPreset(string Id, Func<VoiceFxSettings> Create);

/// <summary>
/// I preset voce di sempre; <see cref="PresetVoce"/> dà loro il nome nel player. Ciascuno parte dalle
/// regolazioni di serie (gate, equalizzatore, compressore e un po' di riverbero) e cambia solo
/// quello che il nome dice.
/// </summary>
public static class VoiceFxPresets
{
    /// <summary>
    /// Example: "pop" writes Eq = new() { LowCutHz = 100, HighDb = 3 }. Its Eq therefore stays on
    /// with MidHz 1000, while LowDb and MidDb stay at 0. Its Reverb keeps On, Damping 45 and
    /// PreDelayMs 25 from ReverbSettings, and only Size and Level become 55 and 25. Parts a preset
    /// does not write, such as Gate and Compressor in "robot", keep their defaults unchanged. Every
    /// number written here lies inside the range the matching Normalize clamps to, so normalizing a
    /// fresh preset leaves those numbers as they are.
    /// </summary>
    public static readonly IReadOnlyList<VoiceFxPreset> BuiltIn =
    [
        new("natural", () => new VoiceFxSettings()),
        new("clean", () => new VoiceFxSettings
        {
            DeEsser = new() { On = true },
            Reverb = new() { On = false }
        }),
        new("pop", () => new VoiceFxSettings
        {
            Eq = new() { LowCutHz = 100, HighDb = 3 },
            Compressor = new() { ThresholdDb = -22, Ratio = 4, AttackMs = 5, ReleaseMs = 120, MakeupDb = 6 },
            DeEsser = new() { On = true, Amount = 50 },
            Echo = new() { On = true, TimeMs = 180, Feedback = 15, Level = 10 },
            Reverb = new() { Size = 55, Level = 25 }
        }),
        new("ballad", () => new VoiceFxSettings
        {
            Eq = new() { LowDb = 1, HighDb = 2 },
            DeEsser = new() { On = true },
            Echo = new() { On = true, TimeMs = 420, Feedback = 25, HighCutHz = 3500, Level = 12 },
            Reverb = new() { Size = 75, Damping = 40, PreDelayMs = 40, Level = 35 }
        }),
        new("rock", () => new VoiceFxSettings
        {
            Eq = new() { LowCutHz = 120, LowDb = -2, MidDb = 3, MidHz = 1800, HighDb = 2 },
            Compressor = new() { ThresholdDb = -28, Ratio = 6, AttackMs = 3, ReleaseMs = 100, MakeupDb = 8 },
            Echo = new() { On = true, TimeMs = 110, Feedback = 5, HighCutHz = 3000, Level = 12 },
            Reverb = new() { Size = 35, Level = 15 }
        }),
        new("stadium", () => new VoiceFxSettings
        {
            Echo = new() { On = true, TimeMs = 300, Feedback = 25, HighCutHz = 3000, Level = 15 },
            Reverb = new() { Size = 95, Damping = 30, PreDelayMs = 60, Level = 45 }
        }),
        new("fifties", () => new VoiceFxSettings
        {
            Eq = new() { LowCutHz = 150, HighDb = -3 },
            Echo = new() { On = true, TimeMs = 120, Feedback = 10, HighCutHz = 2500, Level = 35 },
            Reverb = new() { On = false }
        }),
        new("autotune-soft", () => new VoiceFxSettings
        {
            AutoTune = new() { On = true, SpeedMs = 80, Humanize = 50, Amount = 70 }
        }),
        new("autotune-robot", () => new VoiceFxSettings
        {
            AutoTune = new() { On = true, SpeedMs = 0, Humanize = 0, Amount = 100 }
        }),
        new("robot", () => new VoiceFxSettings
        {
            Changer = new() { On = true, Character = "robot", RobotHz = 80 }
        }),
        new("squirrel", () => new VoiceFxSettings
        {
            Changer = new() { On = true, Semitones = 8 }
        }),
        new("monster", () => new VoiceFxSettings
        {
            Changer = new() { On = true, Semitones = -8, Character = "distortion", Intensity = 30 }
        }),
        new("alien", () => new VoiceFxSettings
        {
            Changer = new() { On = true, Semitones = 4, Character = "alien" }
        }),
        new("radio", () => new VoiceFxSettings
        {
            Changer = new() { On = true, Character = "radio" },
            Reverb = new() { On = false }
        }),
        new("telephone", () => new VoiceFxSettings
        {
            Changer = new() { On = true, Character = "telephone" },
            Reverb = new() { On = false }
        }),
        new("megaphone", () => new VoiceFxSettings
        {
            Changer = new() { On = true, Character = "megaphone" },
            Echo = new() { On = true, TimeMs = 250, Feedback = 20, HighCutHz = 2500, Level = 15 },
            Reverb = new() { On = false }
        }),
        new("choir", () => new VoiceFxSettings
        {
            Harmonizer = new() { On = true },
            Doubler = new() { On = true, DetuneCents = 12, DelayMs = 25, Width = 100, Level = 40 },
            Reverb = new() { Size = 70, Level = 35 }
        })
    ];
}
