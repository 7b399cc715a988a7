/*
 * Describes one voice's effect chain as eleven mutable parts. Each part is a plain class whose
 * property initializers are its defaults and whose Normalize clamps its own values in place.
 * VoiceFxSettings.Normalize swaps null parts for new ones and then calls each part's Normalize,
 * which uses Lim for doubles and Tra for names and clamps ints directly. Clone and SameAs go
 * through System.Text.Json with default options, so they cover every public property. Because
 * those options refuse NaN and infinities, both expect finite values such as Normalize leaves.
 * SameAs compares serialized text, so two settings match only when every field of every part is
 * equal.
 */
using System.Text.Json;

namespace SELVIMEX.Core.Effetti;

/// <summary>
/// Le regolazioni degli effetti di una voce, nell'ordine della catena. Gate, equalizzatore,
/// compressore e riverbero nascono accesi, gli altri spenti. I limiti di ogni valore sono quelli
/// dei cursori del pannello degli effetti.
/// </summary>
public sealed class VoiceFxSettings
{
    /// <summary>
    /// Each part starts from its class initializers, but the setters accept null, as a JSON
    /// document with "Gate": null would produce; Normalize is what turns such a null back into
    /// defaults.
    /// </summary>
    public GateSettings Gate { get; set; } = new();
    public EqSettings Eq { get; set; } = new();
    public CompressorSettings Compressor { get; set; } = new();
    public DeEsserSettings DeEsser { get; set; } = new();
    public AutoTuneSettings AutoTune { get; set; } = new();
    public ChangerSettings Changer { get; set; } = new();
    public HarmonizerSettings Harmonizer { get; set; } = new();
    public DoublerSettings Doubler { get; set; } = new();
    public ChorusSettings Chorus { get; set; } = new();
    public EchoSettings Echo { get; set; } = new();
    public ReverbSettings Reverb { get; set; } = new();

    /// <summary>
    /// Le parti mancanti tornano di serie, i valori non finiti pure, e ogni valore rientra nei
    /// suoi limiti.
    /// </summary>
    public VoiceFxSettings Normalize()
    {
        // For a non-null part, the part's Normalize mutates that same object and returns it, so
        // the reference does not change; only a null part is replaced by a new default instance.
        // On flags are never touched, here or in any part's Normalize.
        Gate = (Gate ?? new()).Normalize();
        Eq = (Eq ?? new()).Normalize();
        Compressor = (Compressor ?? new()).Normalize();
        DeEsser = (DeEsser ?? new()).Normalize();
        AutoTune = (AutoTune ?? new()).Normalize();
        Changer = (Changer ?? new()).Normalize();
        Harmonizer = (Harmonizer ?? new()).Normalize();
        Doubler = (Doubler ?? new()).Normalize();
        Chorus = (Chorus ?? new()).Normalize();
        Echo = (Echo ?? new()).Normalize();
        Reverb = (Reverb ?? new()).Normalize();
        // Returning this lets a caller normalize right after building or deserializing, in one
        // expression.
        return this;
    }

    /// <summary>Un duplicato indipendente.</summary>
    public VoiceFxSettings Clone() =>
        JsonSerializer.Deserialize<VoiceFxSettings>(JsonSerializer.Serialize(this))!;

    /// <summary>Stessi valori, parte per parte.</summary>
    public bool SameAs(VoiceFxSettings other) =>
        JsonSerializer.Serialize(this) == JsonSerializer.Serialize(other);

    /// <summary>Il valore nei limiti; uno non finito vale quello di serie.</summary>
    internal static double Lim(double v, double min, double max, double diSerie) =>
        double.IsFinite(v) ? Math.Clamp(v, min, max) : diSerie;

    /// <summary>Un nome fra quelli ammessi, o quello di serie.</summary>
    internal static string Tra(string? v, IReadOnlyList<string> ammessi, string diSerie) =>
        v is not null && ammessi.Contains(v) ? v : diSerie;
}

public sealed class GateSettings
{
    public bool On { get; set; } = true;
    public double ThresholdDb { get; set; } = -55;
    public double ReleaseMs { get; set; } = 600;

    internal GateSettings Normalize()
    {
        // d is used only as the source of fallbacks, so each default is written once, in the
        // property initializers; changing an initializer also changes what a non-finite value is
        // reset to.
        var d = new GateSettings();
        // Example: ThresholdDb -90 becomes -80, -10 becomes -20 and NaN becomes -55; ReleaseMs 5
        // becomes 20.
        ThresholdDb = VoiceFxSettings.Lim(ThresholdDb, -80, -20, d.ThresholdDb);
        ReleaseMs = VoiceFxSettings.Lim(ReleaseMs, 20, 1000, d.ReleaseMs);
        return this;
    }
}

public sealed class EqSettings
{
    public bool On { get; set; } = true;
    public double LowCutHz { get; set; } = 80;
    public double LowDb { get; set; }
    public double MidDb { get; set; }
    public double MidHz { get; set; } = 1000;
    public double HighDb { get; set; }

    internal EqSettings Normalize()
    {
        var d = new EqSettings();
        LowCutHz = VoiceFxSettings.Lim(LowCutHz, 20, 300, d.LowCutHz);
        // The three gains share a symmetric ±12 dB range with a default of 0, so a non-finite gain
        // becomes flat; for example, LowDb 15 becomes 12.
        LowDb = VoiceFxSettings.Lim(LowDb, -12, 12, d.LowDb);
        MidDb = VoiceFxSettings.Lim(MidDb, -12, 12, d.MidDb);
        MidHz = VoiceFxSettings.Lim(MidHz, 200, 5000, d.MidHz);
        HighDb = VoiceFxSettings.Lim(HighDb, -12, 12, d.HighDb);
        return this;
    }
}

public sealed class CompressorSettings
{
    public bool On { get; set; } = true;
    public double ThresholdDb { get; set; } = -18;
    public double Ratio { get; set; } = 2.5;
    public double AttackMs { get; set; } = 10;
    public double ReleaseMs { get; set; } = 150;
    public double MakeupDb { get; set; } = 3;

    internal CompressorSettings Normalize()
    {
        var d = new CompressorSettings();
        ThresholdDb = VoiceFxSettings.Lim(ThresholdDb, -50, 0, d.ThresholdDb);
        // Ratio never falls below 1, so 0.5 becomes 1 and 30 becomes 20; ThresholdDb is capped at
        // 0 from above.
        Ratio = VoiceFxSettings.Lim(Ratio, 1, 20, d.Ratio);
        AttackMs = VoiceFxSettings.Lim(AttackMs, 1, 100, d.AttackMs);
        ReleaseMs = VoiceFxSettings.Lim(ReleaseMs, 20, 1000, d.ReleaseMs);
        MakeupDb = VoiceFxSettings.Lim(MakeupDb, 0, 24, d.MakeupDb);
        return this;
    }
}

public sealed class DeEsserSettings
{
    public bool On { get; set; }
    public double FrequencyHz { get; set; } = 6500;
    public double Amount { get; set; } = 40;

    internal DeEsserSettings Normalize()
    {
        var d = new DeEsserSettings();
        // FrequencyHz stays between 3000 and 10000; Amount stays between 0 and 100, like the other
        // 0 to 100 values in these parts.
        FrequencyHz = VoiceFxSettings.Lim(FrequencyHz, 3000, 10000, d.FrequencyHz);
        Amount = VoiceFxSettings.Lim(Amount, 0, 100, d.Amount);
        return this;
    }
}

public sealed class AutoTuneSettings
{
    public bool On { get; set; }
    public double SpeedMs { get; set; } = 50;
    public double Humanize { get; set; } = 30;
    public double Amount { get; set; } = 100;
    public string Voice { get; set; } = VoiceTypes.Any;
    public string Scale { get; set; } = Scales.Chromatic;
    /// <summary>La tonica, 0 = Do.</summary>
    public int Key { get; set; }
    /// <summary>Le note della scala «custom», un bit per nota da Do.</summary>
    public int CustomNotes { get; set; } = Scales.AllNotes;
    public bool FollowSong { get; set; }
    /// <summary>La frequenza del La.</summary>
    public double ReferenceHz { get; set; } = 440;
    public int Transpose { get; set; }
    public double VibratoHz { get; set; } = 5;
    public double VibratoCents { get; set; }

    internal AutoTuneSettings Normalize()
    {
        var d = new AutoTuneSettings();
        SpeedMs = VoiceFxSettings.Lim(SpeedMs, 0, 400, d.SpeedMs);
        Humanize = VoiceFxSettings.Lim(Humanize, 0, 100, d.Humanize);
        Amount = VoiceFxSettings.Lim(Amount, 0, 100, d.Amount);
        // Tra keeps a name only when the list holds it exactly, using ordinary case-sensitive
        // string equality. A null, an unknown name or a different casing therefore falls back to
        // VoiceTypes.Any or Scales.Chromatic.
        Voice = VoiceFxSettings.Tra(Voice, VoiceTypes.All, d.Voice);
        Scale = VoiceFxSettings.Tra(Scale, Scales.All, d.Scale);
        // Ints cannot be non-finite, so they are only clamped, with no fallback: Key 14 becomes 11
        // and -1 becomes 0, without wrapping around the octave.
        Key = Math.Clamp(Key, 0, 11);
        // The AND clears any bit that Scales.AllNotes does not have; a mask of 0 stays 0.
        CustomNotes &= Scales.AllNotes;
        // ReferenceHz is held between 430 and 450, so 415 becomes 430.
        ReferenceHz = VoiceFxSettings.Lim(ReferenceHz, 430, 450, d.ReferenceHz);
        Transpose = Math.Clamp(Transpose, -12, 12);
        VibratoHz = VoiceFxSettings.Lim(VibratoHz, 2, 8, d.VibratoHz);
        VibratoCents = VoiceFxSettings.Lim(VibratoCents, 0, 100, d.VibratoCents);
        return this;
    }
}

public sealed class ChangerSettings
{
    public bool On { get; set; }
    public int Semitones { get; set; }
    public double Cents { get; set; }
    public string Character { get; set; } = VoiceCharacters.None;
    public double RobotHz { get; set; } = 100;
    /// <summary>Quanta parte del carattere si sente, in percento.</summary>
    public double Intensity { get; set; } = 100;

    internal ChangerSettings Normalize()
    {
        var d = new ChangerSettings();
        // Like Transpose, Semitones is an int clamped to ±12 with no fallback; Cents adds at most
        // half a semitone either way.
        Semitones = Math.Clamp(Semitones, -12, 12);
        Cents = VoiceFxSettings.Lim(Cents, -50, 50, d.Cents);
        // A Character outside VoiceCharacters.All, null included, becomes VoiceCharacters.None.
        Character = VoiceFxSettings.Tra(Character, VoiceCharacters.All, d.Character);
        RobotHz = VoiceFxSettings.Lim(RobotHz, 30, 300, d.RobotHz);
        Intensity = VoiceFxSettings.Lim(Intensity, 0, 100, d.Intensity);
        return this;
    }
}

public sealed class HarmonizerSettings
{
    public bool On { get; set; }
    public int Interval1 { get; set; } = 4;
    public double Level1 { get; set; } = 60;
    public double Pan1 { get; set; } = -40;
    public int Interval2 { get; set; } = 7;
    public double Level2 { get; set; } = 50;
    public double Pan2 { get; set; } = 40;
    public bool FollowScale { get; set; } = true;

    internal HarmonizerSettings Normalize()
    {
        var d = new HarmonizerSettings();
        // Both intervals clamp to ±12 semitones; FollowScale, like On, is left as set.
        Interval1 = Math.Clamp(Interval1, -12, 12);
        Level1 = VoiceFxSettings.Lim(Level1, 0, 100, d.Level1);
        Pan1 = VoiceFxSettings.Lim(Pan1, -100, 100, d.Pan1);
        Interval2 = Math.Clamp(Interval2, -12, 12);
        Level2 = VoiceFxSettings.Lim(Level2, 0, 100, d.Level2);
        Pan2 = VoiceFxSettings.Lim(Pan2, -100, 100, d.Pan2);
        return this;
    }
}

public sealed class DoublerSettings
{
    public bool On { get; set; }
    public double DetuneCents { get; set; } = 10;
    public double DelayMs { get; set; } = 20;
    public double Width { get; set; } = 80;
    public double Level { get; set; } = 50;

    internal DoublerSettings Normalize()
    {
        var d = new DoublerSettings();
        DetuneCents = VoiceFxSettings.Lim(DetuneCents, 0, 30, d.DetuneCents);
        DelayMs = VoiceFxSettings.Lim(DelayMs, 5, 40, d.DelayMs);
        Width = VoiceFxSettings.Lim(Width, 0, 100, d.Width);
        Level = VoiceFxSettings.Lim(Level, 0, 100, d.Level);
        return this;
    }
}

public sealed class ChorusSettings
{
    public bool On { get; set; }
    /// <summary>«chorus» o «flanger».</summary>
    public string Mode { get; set; } = "chorus";
    public double RateHz { get; set; } = 0.8;
    public double Depth { get; set; } = 50;
    public double Feedback { get; set; } = 50;
    public double Level { get; set; } = 50;

    internal ChorusSettings Normalize()
    {
        var d = new ChorusSettings();
        // Only the exact strings "chorus" and "flanger" survive, so "Flanger" or null becomes
        // "chorus".
        Mode = VoiceFxSettings.Tra(Mode, ["chorus", "flanger"], d.Mode);
        RateHz = VoiceFxSettings.Lim(RateHz, 0.1, 5, d.RateHz);
        Depth = VoiceFxSettings.Lim(Depth, 0, 100, d.Depth);
        // Feedback tops out at 90, here and in EchoSettings, so 100 becomes 90.
        Feedback = VoiceFxSettings.Lim(Feedback, 0, 90, d.Feedback);
        Level = VoiceFxSettings.Lim(Level, 0, 100, d.Level);
        return this;
    }
}

public sealed class EchoSettings
{
    public bool On { get; set; }
    /// <summary>Al massimo 1,5 s: la linea dell'eco ne tiene 1,6.</summary>
    public double TimeMs { get; set; } = 350;
    public double Feedback { get; set; } = 30;
    public double HighCutHz { get; set; } = 4000;
    public double Level { get; set; } = 25;
    public bool PingPong { get; set; }

    internal EchoSettings Normalize()
    {
        var d = new EchoSettings();
        // Example: TimeMs 2000 becomes 1500, 10 becomes 40, and a NaN time goes back to 350.
        TimeMs = VoiceFxSettings.Lim(TimeMs, 40, 1500, d.TimeMs);
        Feedback = VoiceFxSettings.Lim(Feedback, 0, 90, d.Feedback);
        HighCutHz = VoiceFxSettings.Lim(HighCutHz, 1000, 12000, d.HighCutHz);
        Level = VoiceFxSettings.Lim(Level, 0, 100, d.Level);
        return this;
    }
}

public sealed class ReverbSettings
{
    public bool On { get; set; } = true;
    public double Size { get; set; } = 50;
    public double Damping { get; set; } = 45;
    public double PreDelayMs { get; set; } = 25;
    public double Width { get; set; } = 100;
    public double LowCutHz { get; set; } = 200;
    public double Level { get; set; } = 25;

    internal ReverbSettings Normalize()
    {
        var d = new ReverbSettings();
        Size = VoiceFxSettings.Lim(Size, 0, 100, d.Size);
        Damping = VoiceFxSettings.Lim(Damping, 0, 100, d.Damping);
        PreDelayMs = VoiceFxSettings.Lim(PreDelayMs, 0, 200, d.PreDelayMs);
        Width = VoiceFxSettings.Lim(Width, 0, 100, d.Width);
        // LowCutHz allows 20 to 1000 here, a wider range than the equalizer's 20 to 300.
        LowCutHz = VoiceFxSettings.Lim(LowCutHz, 20, 1000, d.LowCutHz);
        Level = VoiceFxSettings.Lim(Level, 0, 100, d.Level);
        return this;
    }
}
