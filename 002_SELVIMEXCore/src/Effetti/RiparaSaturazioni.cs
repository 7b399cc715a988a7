namespace SELVIMEX.Core.Effetti;

/// <summary>
/// Repara en temps real, amb una latència absoluta fixa, els trams saturats
/// (mostres a ±1): els reconstrueix per interpolació amb les dues mostres
/// vàlides anteriors i les dues posteriors.
/// </summary>
public sealed class RiparaSaturazioni
{
    public const float Soglia = 0.9999f;
    public const int RunMinimo = 3;

    private readonly float[] _linea;
    private long _scritti;
    private bool _abbandonato;
    private int _dopo;
    private long _inizioRun = -1;

    public RiparaSaturazioni(int frequenza)
    {
        Latenza = LatenzaPer(frequenza);
        // Eight extra slots keep the two samples before a run in the line alongside the latency
        // span.
        _linea = new float[Latenza + 8];
    }

    /// <summary>Latència absoluta que introdueix (10 ms, mínim 16 mostres).</summary>
    public int Latenza { get; }

    /// <summary>
    /// Example: 48000 Hz gives 480 samples; any rate below 1600 Hz gives 16.
    /// </summary>
    public static int LatenzaPer(int frequenza) => Math.Max(16, frequenza / 100);

    public void Reset()
    {
        Array.Clear(_linea);
        _scritti = 0;
        _inizioRun = -1;
        _abbandonato = false;
        _dopo = 0;
    }

    public void Process(Span<float> x)
    {
        var n = _linea.Length;
        for (var i = 0; i < x.Length; i++)
        {
            var amostra = x[i];
            var escriptura = _scritti++;
            _linea[(int)(escriptura % n)] = amostra;

            if (Math.Abs(amostra) >= Soglia)
            {
                if (!_abbandonato)
                {
                    if (_inizioRun < 0)
                        _inizioRun = escriptura;
                    else if (escriptura - _inizioRun > Latenza - 2)
                    {
                        _inizioRun = -1; // massa llarg per reconstruir-lo
                        // Stays set until an unclipped sample, so the rest of a long run is never
                        // taken as a new run.
                        _abbandonato = true;
                    }
                }
                // A single unclipped sample inside a run does not end it; clipping again restarts
                // the count.
                _dopo = 0;
            }
            else
            {
                _abbandonato = false;
                // Two valid samples after the run are needed as the right-hand nodes.
                if (_inizioRun >= 0 && ++_dopo == 2)
                {
                    // fi is the first valid sample after the run, so the run is [inici, fi).
                    var fi = escriptura - 1;
                    // Runs shorter than RunMinimo are left as they are. _inizioRun ≥ 2 ensures the
                    // two left nodes exist in the stream.
                    if (fi - _inizioRun >= RunMinimo && _inizioRun >= 2)
                        Ricostruisci(_inizioRun, fi);
                    _inizioRun = -1;
                    _dopo = 0;
                }
            }

            var lectura = escriptura - Latenza;
            // The first Latenza outputs are silence.
            x[i] = lectura >= 0 ? _linea[(int)(lectura % n)] : 0;
        }
    }

    /// <summary>
    /// Reconstrucció <i>Lagrange</i> amb quatre nodes (dos abans i dos a partir de
    /// <paramref name="fi"/>) sobre l'interval [<paramref name="inici"/>..<paramref name="fi"/>).
    /// </summary>
    private void Ricostruisci(long inici, long fi)
    {
        var n = _linea.Length;
        var durada = fi - inici;
        // Node positions relative to inici; for example, durada 3 gives nodes at −2, −1, 3, 4 and
        // a cubic evaluated at 0, 1, 2.
        Span<double> t = stackalloc double[] { -2, -1, durada, durada + 1 };
        Span<double> v =
        [
            _linea[(int)((inici - 2) % n)],
            _linea[(int)((inici - 1) % n)],
            _linea[(int)(fi % n)],
            _linea[(int)((fi + 1) % n)]
        ];
        for (var m = 0L; m < durada; m++)
        {
            double resposta = 0;
            for (var i = 0; i < 4; i++)
            {
                double factor = v[i];
                for (var j = 0; j < 4; j++)
                    if (j != i) factor *= (m - t[j]) / (t[i] - t[j]);
                resposta += factor;
            }
            _linea[(int)((inici + m) % n)] = (float)resposta;
        }
    }
}
