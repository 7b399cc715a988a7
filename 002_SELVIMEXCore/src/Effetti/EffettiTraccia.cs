using System.Text.Json;

namespace SELVIMEX.Core.Effetti;

/// <summary>Una traccia voce: regolazioni del suo preset e attivazione per-traccia.</summary>
public sealed class EffettiTraccia
{
    /// <summary>Un duplicato indipendente: mutarlo non tocca la traccia di partenza.</summary>
    public EffettiTraccia Copia() =>
        JsonSerializer.Deserialize<EffettiTraccia>(JsonSerializer.Serialize(this))!;

    /// <summary>True quando almeno un effetto della voce è acceso.</summary>
    public bool QualcheEffetto()
    {
        var v = Voce;
        return v.Gate.On || v.Eq.On || v.Compressor.On || v.DeEsser.On
            || v.AutoTune.On || v.Changer.On || v.Harmonizer.On || v.Doubler.On
            || v.Chorus.On || v.Echo.On || v.Reverb.On;
    }

    /// <summary>Catena del tutto spenta (effetti disattivati, oppure nessun effetto acceso e pulizia spenta): input e
    /// output identici.</summary>
    public bool Neutri => !Attivi || (!QualcheEffetto() && Pulizia.Spenta);

    public EffettiTraccia Normalize()
    {
        // Normalize replaces any null part with its default, so code that runs after it can read
        // Voce, Pulizia and Intonazione without checking for null.
        Preset ??= "";
        Voce = (Voce ?? PresetVoce.SenzaEffetti()).Normalize();
        Pulizia = (Pulizia ?? new PuliziaVoce()).Normalize();
        Intonazione = (Intonazione ?? new CorrezioneIntonazione()).Normalize();
        return this;
    }

    public bool Attivi { get; set; } = true;
    public string Preset { get; set; } = "";

    public VoiceFxSettings Voce { get; set; } = PresetVoce.SenzaEffetti();

    /// <summary>
    /// La pulizia della traccia: ogni traccia ha la propria.
    /// </summary>
    public PuliziaVoce Pulizia { get; set; } = new();

    public CorrezioneIntonazione Intonazione { get; set; } = new();
}

/// <summary>
/// Correzione continua dell'intonazione: forza, velocità in millisecondi e conservazione delle formanti.
/// </summary>
public sealed class CorrezioneIntonazione
{
    public const double VelocitaDiSerie = 50;

    public double Forza { get; set; }
    public double VelocitaMs { get; set; } = VelocitaDiSerie;
    public bool Formanti { get; set; } = true;

    /// <summary>Accesa quando la forza è sopra zero.</summary>
    public bool Accesa => Forza > 0;

    public CorrezioneIntonazione Normalize()
    {
        // NaN or infinite values fall back to 0 and to the default speed; finite values are
        // clamped to 0–100 and 0–500 ms.
        Forza = double.IsFinite(Forza) ? Math.Clamp(Forza, 0, 100) : 0;
        VelocitaMs = double.IsFinite(VelocitaMs) ? Math.Clamp(VelocitaMs, 0, 500) : VelocitaDiSerie;
        return this;
    }
}
