namespace SELVIMEX.Core.Audio;

/// <summary>
/// Filtro IIR del secondo ordine (formule del «cookbook» di R. Bristow-Johnson), forma diretta I
/// con stato in double. Cambiare i coefficienti non tocca lo stato, così un filtro in corsa si
/// ritocca senza scatti; solo <see cref="Reset"/> lo azzera.
/// </summary>
public sealed class Biquad
{
    private double _b0 = 1, _b1, _b2, _a1, _a2;
    private double _x1, _x2, _y1, _y2;

    public void LowPass(int rate, double hz, double q)
    {
        var (c, alfa) = Angolo(rate, hz, q);
        Imposta((1 - c) / 2, 1 - c, (1 - c) / 2, 1 + alfa, -2 * c, 1 - alfa);
    }

    public void HighPass(int rate, double hz, double q)
    {
        var (c, alfa) = Angolo(rate, hz, q);
        Imposta((1 + c) / 2, -(1 + c), (1 + c) / 2, 1 + alfa, -2 * c, 1 - alfa);
    }

    /// <summary>Passa-banda con guadagno 0 dB al centro.</summary>
    public void BandPass(int rate, double hz, double q)
    {
        var (c, alfa) = Angolo(rate, hz, q);
        Imposta(alfa, 0, -alfa, 1 + alfa, -2 * c, 1 - alfa);
    }

    /// <summary>Campana di <paramref name="gainDb"/> attorno a <paramref name="hz"/>.</summary>
    public void Peak(int rate, double hz, double q, double gainDb)
    {
        var (c, alfa) = Angolo(rate, hz, q);
        double a = Math.Pow(10, gainDb / 40);
        Imposta(1 + alfa * a, -2 * c, 1 - alfa * a, 1 + alfa / a, -2 * c, 1 - alfa / a);
    }

    /// <summary>Scaffale basso di pendenza 1 (Q equivalente 0,7071).</summary>
    public void LowShelf(int rate, double hz, double gainDb)
    {
        var (c, alfa) = Angolo(rate, hz, Math.Sqrt(0.5));
        double a = Math.Pow(10, gainDb / 40), r = 2 * Math.Sqrt(a) * alfa;
        Imposta(a * ((a + 1) - (a - 1) * c + r),
            2 * a * ((a - 1) - (a + 1) * c),
            a * ((a + 1) - (a - 1) * c - r),
            (a + 1) + (a - 1) * c + r,
            -2 * ((a - 1) + (a + 1) * c),
            (a + 1) + (a - 1) * c - r);
    }

    /// <summary>Scaffale alto di pendenza 1 (Q equivalente 0,7071).</summary>
    public void HighShelf(int rate, double hz, double gainDb)
    {
        var (c, alfa) = Angolo(rate, hz, Math.Sqrt(0.5));
        double a = Math.Pow(10, gainDb / 40), r = 2 * Math.Sqrt(a) * alfa;
        Imposta(a * ((a + 1) + (a - 1) * c + r),
            -2 * a * ((a - 1) + (a + 1) * c),
            a * ((a + 1) + (a - 1) * c - r),
            (a + 1) - (a - 1) * c + r,
            2 * ((a - 1) - (a + 1) * c),
            (a + 1) - (a - 1) * c - r);
    }

    public void Reset() => _x1 = _x2 = _y1 = _y2 = 0;

    public float Process(float x)
    {
        double y = _b0 * x + _b1 * _x1 + _b2 * _x2 - _a1 * _y1 - _a2 * _y2;
        _x2 = _x1; _x1 = x;
        _y2 = _y1; _y1 = y;
        return (float)y;
    }

    /// <summary>Filtra il blocco sul posto.</summary>
    public void Process(Span<float> x)
    {
        for (int i = 0; i < x.Length; i++) x[i] = Process(x[i]);
    }

    /// <summary>Coseno dell'angolo della frequenza e alfa = sen / 2Q.</summary>
    private static (double Cos, double Alfa) Angolo(int rate, double hz, double q)
    {
        double w = 2 * Math.PI * hz / rate;
        return (Math.Cos(w), Math.Sin(w) / (2 * q));
    }

    /// <summary>Coefficienti normalizzati su a0; lo stato resta com'è.</summary>
    private void Imposta(double b0, double b1, double b2, double a0, double a1, double a2)
    {
        _b0 = b0 / a0; _b1 = b1 / a0; _b2 = b2 / a0;
        _a1 = a1 / a0; _a2 = a2 / a0;
    }
}
