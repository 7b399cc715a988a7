using SELVIMEX.Core.Audio;

namespace SELVIMEX.App.ViewModels;

/// <summary>
/// Le regole del misuratore, fuori dalla finestra: così si possono
/// provare senza dover aprire una griglia.
/// 60 dB sotto zero equivalgono al silenzio; la tenuta resta per 40 giri.
/// </summary>
public static class Misuratore
{
    public const double Minimo = -60;
    public const double Massimo = 6;

    /// <summary>La discesa, in dB al giro: è un picco, non uno specchio dell'audio.</summary>
    public const double Caduta = 1.2;

    public const int GiriTenuta = 40;

    /// <summary>Il livello sale subito al picco e scende di Caduta dB al giro.</summary>
    public static double Cadi(double precedente, float picco) =>
        Math.Max(Math.Max(Minimo, Mixer.InDb(picco)), Math.Max(Minimo, precedente - Caduta));

    public static double Tieni(double tenuta, ref int giri, double livello)
    {
        // A new high restarts the countdown; otherwise the hold stays until GiriTenuta ticks pass,
        // then follows the level.
        if (livello >= tenuta) { giri = GiriTenuta; return livello; }
        if (giri > 0) giri--;
        return giri <= 0 ? livello : tenuta;
    }

    /// <summary>Satura dalla lettura di un campione.</summary>
    public static bool Satura(float picco) => picco >= 0.9999f;
}
