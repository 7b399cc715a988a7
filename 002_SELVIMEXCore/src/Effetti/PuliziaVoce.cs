using System.Text.Json.Serialization;

namespace SELVIMEX.Core.Effetti;

// Pulizia del canto: riduzione del rumore, fuori dal canto, respiri, livellamento, fuori dal
// testo, saturazioni e continua. DiSerie: rumore ridotto, tolto il fuori dal canto, respiri
// ammorbiditi, continua via.
public sealed class PuliziaVoce
{
    public const double FuoriDalTestoDiSerie = 40;

    public double RiduzioneRumore { get; set; }          // 0–100
    public double FuoriDalCantoDb { get; set; }          // 0–60
    public double RespiriDb { get; set; }                // 0–30
    public double LivellamentoDb { get; set; }           // 0–12
    public double FuoriDalTestoDb { get; set; }          // 0–60
    public bool RiparaSaturazioni { get; set; }
    public bool TogliContinua { get; set; }               // toglie la corrente continua

    /// <summary>
    /// Spenta only when every level is zero or below and both switches are off; a single nonzero
    /// setting keeps the cleanup active.
    /// </summary>
    public bool Spenta => RiduzioneRumore <= 0 && FuoriDalCantoDb <= 0 && RespiriDb <= 0
        && LivellamentoDb <= 0 && FuoriDalTestoDb <= 0 && !RiparaSaturazioni && !TogliContinua;

    /// <summary>
    /// Only the four dB settings need the envelope; noise reduction, saturation repair and DC
    /// removal do not, and JsonIgnore keeps this derived flag out of saved data.
    /// </summary>
    [JsonIgnore] public bool UsaInviluppo => FuoriDalCantoDb > 0 || RespiriDb > 0 || LivellamentoDb > 0 || FuoriDalTestoDb > 0;

    public static PuliziaVoce DiSerie()
        => new() { RiduzioneRumore = 50, FuoriDalCantoDb = 30, RespiriDb = 10, TogliContinua = true };

    /// <summary>
    /// Clamps in place and returns this so it can be chained; the two switches are left untouched.
    /// </summary>
    public PuliziaVoce Normalize()
    {
        RiduzioneRumore = Limita(RiduzioneRumore, 0, 100);
        FuoriDalCantoDb = Limita(FuoriDalCantoDb, 0, 60);
        RespiriDb = Limita(RespiriDb, 0, 30);
        LivellamentoDb = Limita(LivellamentoDb, 0, 12);
        FuoriDalTestoDb = Limita(FuoriDalTestoDb, 0, 60);
        return this;
    }

    /// <summary>
    /// NaN and infinities become 0, which turns that setting off rather than pinning it to a limit.
    /// </summary>
    private static double Limita(double v, double min, double max)
        => double.IsFinite(v) ? Math.Clamp(v, min, max) : 0;
}
