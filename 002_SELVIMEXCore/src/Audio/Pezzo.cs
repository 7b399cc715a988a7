using System;

namespace SELVIMEX.Core.Audio;

/// <summary>
/// Un clip montato, essenzialmente: da quale campione del file si legge (in
/// frame alla frequenza della traccia), per quanti, a che livello e con quali
/// dissolvenze.
/// </summary>
public readonly record struct Pezzo(long Inizio, long Sorgente, long Durata, float Guadagno,
    long In, long Out, FormaDissolvenza FormaIn = FormaDissolvenza.PotenzaCostante,
    FormaDissolvenza FormaOut = FormaDissolvenza.PotenzaCostante)
{
    public long Fine => Inizio + Durata;

    /// <summary>Guadagno al frame <paramref name="k"/> dentro il pezzo.</summary>
    public float GuadagnoA(long k)
    {
        float g = Guadagno;
        // The half-frame offset keeps the first frame of a fade-in above zero gain.
        if (k < In) g *= Dissolvenze.Guadagno(FormaIn, (k + 0.5f) / In);
        // r runs from Durata at k = 0 down to 1 at the last frame, so the fade-out ends at gain
        // (0.5)/Out rather than at zero.
        long r = Durata - k; // frame dalla fine
        if (r <= Out) g *= Dissolvenze.Guadagno(FormaOut, (r - 0.5f) / Out);
        return g;
    }
}

/// <summary>Le cinque forme di dissolvenza, come guadagni lineari in 0..1.</summary>
public static class Dissolvenze
{
    /// <summary>Guadagno a posizione normalizzata <paramref name="x"/> (0..1) dentro la dissolvenza.</summary>
    public static float Guadagno(FormaDissolvenza forma, float x)
    {
        // Out-of-range positions are clamped, so any x is valid input.
        x = Math.Clamp(x, 0, 1);
        return forma switch
        {
            FormaDissolvenza.Lineare => x,
            FormaDissolvenza.Coseno => 0.5f - 0.5f * MathF.Cos(MathF.PI * x),
            FormaDissolvenza.Lenta => x * x * x,
            FormaDissolvenza.Veloce => 1 - (1 - x) * (1 - x) * (1 - x),
            _ => MathF.Sin(MathF.PI / 2 * x),
        };
    }
}
