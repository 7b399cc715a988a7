/*
 * Builds the player's catalogue of voice presets once, in the static constructor. Studio holds the
 * studio presets. DiSerie lists «Senza effetti», then those studio presets, then the built-in
 * VoiceFxPresets under player names. Each entry carries a factory, and the studio factories build
 * new settings on every call. The light and strong variants wrap a factory and scale its result
 * with Dosa. Trova looks entries up by Id in DiSerie.
 */
using System.Linq;
using System.Text.Json;
using SELVIMEX.Core.Registrazioni;

namespace SELVIMEX.Core.Effetti;

/// <summary>
/// Preset voce per il karaoke nel player: «Senza effetti», gli Studio e i preset di sempre.
/// </summary>
public static class PresetVoce
{
    /// <summary>
    /// Id of the no-effects entry, which is always the first item of DiSerie.
    /// </summary>
    public const string Nessuno = "none";
    public const string InSala = "room";
    public const string PrefissoUtente = "user:";
    /// <summary>
    /// Intensity factors for the light and strong variants; they are passed to Dosa as k and stored
    /// as Intensita.
    /// </summary>
    public const double Leggero = 0.5;
    public const double Forte = 1.5;
    /// <summary>
    /// Holds only the studio entries, light and strong variants included, in insertion order.
    /// </summary>
    public static readonly IReadOnlyList<PresetDiSerie> Studio;

    /// <summary>
    /// Switches off gate, EQ, compressor and reverb explicitly; every other section keeps what
    /// VoiceFxSettings gives by default.
    /// </summary>
    public static VoiceFxSettings SenzaEffetti()
        => new()
        {
            Gate = new() { On = false },
            Eq = new() { On = false },
            Compressor = new() { On = false },
            Reverb = new() { On = false }
        };

    public static IReadOnlyList<PresetDiSerie> DiSerie { get; }

    /// <summary>
    /// Returns the preset followed by its light and strong variants, with Ids suffixed «-light» and
    /// «-strong» (for example studio-pop-light and studio-pop-strong). Each variant factory calls
    /// the base factory on every use and doses the object it returns. For the studio presets, which
    /// build a new object per call, the base settings are therefore never scaled.
    /// </summary>
    private static PresetDiSerie[] ConVarianti(PresetDiSerie p)
        => new[]
        {
            p,
            p with
            {
                Id = p.Id + "-light",
                Crea = () => Dosa(p.Crea(), Leggero),
                Intensita = Leggero
            },
            p with
            {
                Id = p.Id + "-strong",
                Crea = () => Dosa(p.Crea(), Forte),
                Intensita = Forte
            }
        };

    /// <summary>
    /// Dosa l'intensità del preset: k attorno a 1 cambia l'effetto («leggero», «forte»),
    /// nei limiti di <see cref="VoiceFxSettings.Normalize"/>.
    /// </summary>
    public static VoiceFxSettings Dosa(VoiceFxSettings s, double k)
    {
        // EQ gains scale linearly: a HighDb of 4 becomes 2 at k = 0.5 and 6 at k = 1.5.
        s.Eq.LowDb *= k; s.Eq.MidDb *= k; s.Eq.HighDb *= k;
        // The ratio is scaled around 1, where compression does nothing. Ratio 4 becomes 2.5 at k =
        // 0.5 and 5.5 at k = 1.5, and k = 0 gives exactly 1.
        s.Compressor.Ratio = 1 + (s.Compressor.Ratio - 1) * k;
        s.Compressor.MakeupDb *= k;
        // Amounts and levels scale in proportion. On flags are not touched, so a section that is
        // off stays off.
        s.DeEsser.Amount *= k;
        s.AutoTune.Amount *= k;
        s.Doubler.Level *= k; s.Harmonizer.Level1 *= k; s.Harmonizer.Level2 *= k;
        s.Chorus.Level *= k; s.Echo.Level *= k; s.Reverb.Level *= k;
        // s itself is modified; the caller receives whatever Normalize returns.
        return s.Normalize();
    }

    /// <summary>
    /// This is an exact, case-sensitive match on Id; an unknown Id gives null.
    /// </summary>
    public static PresetDiSerie? Trova(string id) => DiSerie.FirstOrDefault(p => p.Id == id);

    static PresetVoce()
    {
        // Seven studio presets get light and strong variants, while voce doppia, cori and
        // Auto-Tune exist at one intensity only, giving 24 studio entries.
        var studio = new List<PresetDiSerie>();
        studio.AddRange(ConVarianti(new PresetDiSerie(
            "studio-natural", "Studio: naturale", () => new VoiceFxSettings
            {
                Gate = new() { On = false },
                Eq = new() { LowCutHz = 90, HighDb = 2 },
                Compressor = new() { ThresholdDb = -20, Ratio = 3, AttackMs = 8, ReleaseMs = 150, MakeupDb = 4 },
                DeEsser = new() { On = true, FrequencyHz = 6500, Amount = 40 },
                Reverb = new() { On = false }
            }, Studio: true)));
        studio.AddRange(ConVarianti(new PresetDiSerie(
            "studio-pop", "Studio: pop", () => new VoiceFxSettings
            {
                Gate = new() { On = false },
                Eq = new() { LowCutHz = 100, LowDb = -1, MidDb = -1, MidHz = 500, HighDb = 4 },
                Compressor = new() { ThresholdDb = -24, Ratio = 4, AttackMs = 5, ReleaseMs = 120, MakeupDb = 6 },
                DeEsser = new() { On = true, FrequencyHz = 6500, Amount = 50 },
                Echo = new() { On = true, TimeMs = 180, Feedback = 15, HighCutHz = 4000, Level = 8 },
                Reverb = new() { On = false }
            }, Studio: true)));
        studio.AddRange(ConVarianti(new PresetDiSerie(
            "studio-ballad", "Studio: ballata", () => new VoiceFxSettings
            {
                Gate = new() { On = false },
                Eq = new() { LowCutHz = 80, LowDb = 1, HighDb = 2 },
                Compressor = new() { ThresholdDb = -22, Ratio = 3, AttackMs = 10, ReleaseMs = 200, MakeupDb = 5 },
                DeEsser = new() { On = true, FrequencyHz = 6500, Amount = 40 },
                Echo = new() { On = true, TimeMs = 420, Feedback = 25, HighCutHz = 3500, Level = 12 },
                Reverb = new() { On = false }
            }, Studio: true)));
        studio.AddRange(ConVarianti(new PresetDiSerie(
            "studio-rock", "Studio: rock", () => new VoiceFxSettings
            {
                Gate = new() { On = false },
                Eq = new() { LowCutHz = 120, LowDb = -2, MidDb = 3, MidHz = 1800, HighDb = 2 },
                Compressor = new() { ThresholdDb = -28, Ratio = 6, AttackMs = 3, ReleaseMs = 100, MakeupDb = 8 },
                DeEsser = new() { On = true, FrequencyHz = 6000, Amount = 50 },
                Echo = new() { On = true, TimeMs = 110, Feedback = 5, HighCutHz = 3000, Level = 12 },
                Reverb = new() { On = false }
            }, Studio: true)));
        studio.AddRange(ConVarianti(new PresetDiSerie(
            "studio-rap", "Studio: rap e parlato", () => new VoiceFxSettings
            {
                Gate = new() { On = false },
                Eq = new() { LowCutHz = 110, LowDb = -1, MidDb = 2, MidHz = 2500, HighDb = 3 },
                Compressor = new() { ThresholdDb = -26, Ratio = 5, AttackMs = 3, ReleaseMs = 100, MakeupDb = 7 },
                DeEsser = new() { On = true, FrequencyHz = 6000, Amount = 60 },
                Reverb = new() { On = false }
            }, Studio: true)));
        studio.AddRange(ConVarianti(new PresetDiSerie(
            "studio-warm", "Studio: voce calda", () => new VoiceFxSettings
            {
                Gate = new() { On = false },
                Eq = new() { LowCutHz = 75, LowDb = 3, MidDb = -2, MidHz = 3000, HighDb = 0 },
                Compressor = new() { ThresholdDb = -22, Ratio = 3, AttackMs = 12, ReleaseMs = 180, MakeupDb = 4 },
                DeEsser = new() { On = true, FrequencyHz = 6500, Amount = 30 },
                Reverb = new() { On = false }
            }, Studio: true)));
        studio.AddRange(ConVarianti(new PresetDiSerie(
            "studio-bright", "Studio: voce brillante", () => new VoiceFxSettings
            {
                Gate = new() { On = false },
                Eq = new() { LowCutHz = 110, LowDb = -1, MidDb = 2, MidHz = 3000, HighDb = 5 },
                Compressor = new() { ThresholdDb = -22, Ratio = 3.5, AttackMs = 6, ReleaseMs = 140, MakeupDb = 5 },
                DeEsser = new() { On = true, FrequencyHz = 7000, Amount = 60 },
                Reverb = new() { On = false }
            }, Studio: true)));
        studio.Add(new PresetDiSerie(
            "studio-double", "Studio: voce doppia", () => new VoiceFxSettings
            {
                Gate = new() { On = false },
                Eq = new() { LowCutHz = 90, HighDb = 2 },
                Compressor = new() { ThresholdDb = -22, Ratio = 3, AttackMs = 8, ReleaseMs = 150, MakeupDb = 5 },
                DeEsser = new() { On = true, FrequencyHz = 6500, Amount = 40 },
                Doubler = new() { On = true, DetuneCents = 8, DelayMs = 20, Width = 80, Level = 40 },
                Reverb = new() { On = false }
            }, Studio: true));
        studio.Add(new PresetDiSerie(
            "studio-backing", "Studio: cori e seconde voci", () => new VoiceFxSettings
            {
                Gate = new() { On = false },
                Eq = new() { LowCutHz = 180, LowDb = -3, MidDb = -2, MidHz = 400, HighDb = 3 },
                Compressor = new() { ThresholdDb = -26, Ratio = 5, AttackMs = 5, ReleaseMs = 120, MakeupDb = 6 },
                DeEsser = new() { On = true, FrequencyHz = 6500, Amount = 60 },
                Doubler = new() { On = true, DetuneCents = 12, DelayMs = 25, Width = 100, Level = 50 },
                Reverb = new() { On = false }
            }, Studio: true));
        studio.Add(new PresetDiSerie(
            "studio-autotune", "Studio: Auto-Tune naturale", () => new VoiceFxSettings
            {
                Gate = new() { On = false },
                Eq = new() { LowCutHz = 90, HighDb = 2 },
                Compressor = new() { ThresholdDb = -22, Ratio = 3, AttackMs = 8, ReleaseMs = 150, MakeupDb = 5 },
                DeEsser = new() { On = true, FrequencyHz = 6500, Amount = 40 },
                AutoTune = new() { On = true, SpeedMs = 120, Humanize = 60, Amount = 60 },
                Reverb = new() { On = false }
            }, Studio: true));
        // Studio must be assigned here, because building elenco reads it two steps later.
        Studio = [.. studio];

        // DiSerie: «Senza effetti», poi gli Studio e i preset di sempre, rinominati; pop, ballata,
        // rock e stadio anche nelle varianti «leggero» e «forte».
        var elenco = new List<PresetDiSerie>
        {
            new(Nessuno, "Senza effetti", SenzaEffetti)
        };
        elenco.AddRange(Studio);
        // Each built-in keeps its Id and factory but takes a player name. Pop, ballad, rock and
        // stadium expand to three entries each, so Ids such as pop-light and rock-strong exist.
        elenco.AddRange(VoiceFxPresets.BuiltIn.SelectMany(p =>
        {
            // Built-in entries are never flagged Studio and keep intensity 1.
            var naturale = new PresetDiSerie(p.Id, NomePlayer(p.Id), p.Create);
            return p.Id is "pop" or "ballad" or "rock" or "stadium"
                ? ConVarianti(naturale)
                : [naturale];
        }));
        // The order is kept as built: none first, then the 24 studio entries, then the built-ins
        // in BuiltIn order.
        DiSerie = [.. elenco];
    }

    /// <summary>
    /// Maps built-in Ids to Italian player names. An Id that is not listed becomes its own name,
    /// and Titolo still passes it to L.T.
    /// </summary>
    private static string NomePlayer(string id) => id switch
    {
        "natural" => "Naturale",
        "clean" => "Voce pulita (senza riverbero)",
        "pop" => "Pop",
        "ballad" => "Ballata",
        "rock" => "Rock",
        "stadium" => "Stadio",
        "fifties" => "Eco anni '50",
        "autotune-soft" => "Auto-Tune leggero",
        "autotune-robot" => "Auto-Tune robotico",
        "robot" => "Robot",
        "squirrel" => "Scoiattolo",
        "monster" => "Mostro",
        "alien" => "Alieno",
        "radio" => "Radio",
        "telephone" => "Telefono",
        "megaphone" => "Megafono",
        "choir" => "Coro",
        _ => id
    };
}
