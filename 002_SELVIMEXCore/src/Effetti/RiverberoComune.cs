/*
 * Holds the one reverb shared by every karaoke voice, with its on/off state kept in Attivo.
 * PresetUtente is the record for a voice the user has saved.
 */
using System.Text.Json.Serialization;

namespace SELVIMEX.Core.Effetti;

// Il riverbero, uguale per tutte le voci del karaoke.
public sealed class RiverberoComune
{
    public bool Attivo { get; set; }
    public ReverbSettings Impostazioni { get; set; } = DiSerie();

    public static ReverbSettings DiSerie()
        => new()
        {
            On = true, Size = 50, Damping = 45, PreDelayMs = 25, Width = 100,
            LowCutHz = 200, Level = 25
        };

    /// <summary>
    /// Makes a deep copy by a JSON round trip; only serialized properties carry over.
    /// </summary>
    public RiverberoComune Copia()
        => System.Text.Json.JsonSerializer.Deserialize<RiverberoComune>(
            System.Text.Json.JsonSerializer.Serialize<RiverberoComune>(this))!;

    public RiverberoComune Normalize()
    {
        Impostazioni ??= DiSerie();
        // Clamping reuses VoiceFxSettings.Normalize by wrapping the reverb, then takes the clamped
        // Reverb back.
        var limitata = new VoiceFxSettings { Reverb = Impostazioni }.Normalize();
        Impostazioni = limitata.Reverb;
        // Forcing On to true leaves Attivo as the only switch for the shared reverb.
        Impostazioni.On = true;
        return this;
    }
}

// Una voce salvata dall'utente.
public sealed class PresetUtente
{
    public string Nome { get; set; } = "";
    public VoiceFxSettings Voce { get; set; } = new();
}
