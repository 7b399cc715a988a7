using SELVIMEX.Core.Audio;

namespace SELVIMEX.Core.Effetti;

// ═══════ Riferimento di mastering ════════════════════════════════════════════
//
/// <summary>Energia per ottava, centrata sulle bande del master EQ,
/// accumulata sul mix mono di un segnale interleaved, un buffer alla volta.</summary>
public sealed class SpettroOttave
{
    public const double MassimaCorrezione = 6;

    private readonly Biquad[] _filtri;
    private readonly double[] _energia = new double[MasterEqSettings.BandCount];
    private long _campioni;

    public SpettroOttave(int frequenza)
    {
        _filtri = MasterEqSettings.Frequencies
            .Select(f => { var b = new Biquad(); b.BandPass(frequenza, f, 1.41); return b; })
            .ToArray();
    }

    /// <summary>Interleaved, canali da mescolare a mono — un buffer alla volta.</summary>
    public void Aggiungi(ReadOnlySpan<float> x, int canali)
    {
        // An incomplete last frame is ignored; each complete frame is averaged to mono before
        // filtering.
        for (int i = 0; i + canali <= x.Length; i += canali)
        {
            float s = 0;
            for (int c = 0; c < canali; c++) s += x[i + c];
            s /= canali;
            for (int b = 0; b < _filtri.Length; b++)
            {
                float y = _filtri[b].Process(s);
                _energia[b] += y * y;
            }
            _campioni++;
        }
    }

    /// <summary>Livello medio di ogni banda in dB.</summary>
    public double[] Db() => _energia
        .Select(e => 10 * Math.Log10(e / Math.Max(1, _campioni) + 1e-20))
        .ToArray();

    /// <summary>Spettro di un WAV letto a blocchi, senza tenerlo in memoria.
    /// Annullabile : è il lavoro di fondo più pesante della sessione.</summary>
    public static SpettroOttave DaFile(string wav, System.Threading.CancellationToken annulla = default)
    {
        using var lettore = new Audio.LettoreWav(wav);
        var spettro = new SpettroOttave(lettore.Frequenza);
        // Read buffer of 8192 frames across all channels.
        var buffer = new float[8192 * lettore.Canali];
        int letti;
        while ((letti = lettore.Leggi(buffer)) > 0)
        {
            // Cancellation is checked between blocks, so it stops after at most one block.
            annulla.ThrowIfCancellationRequested();
            spettro.Aggiungi(buffer.AsSpan(0, letti * lettore.Canali), lettore.Canali);
        }
        return spettro;
    }

    /// <summary>Guadagno per banda proposto per portare un mix sullo spettro di una reference
    /// track : differenza di livello per ottava, **meno la sua media** perché conta la forma
    /// della curva e non un salto generale di livello. Tetto a sei dB per banda.</summary>
    public static double[] Correzione(SpettroOttave mix, SpettroOttave riferimento)
    {
        double[] own = mix.Db(), altro = riferimento.Db();
        var diff = own.Select((v, i) => altro[i] - v).ToArray();
        // Removing the mean keeps only the shape: differences of +4, +2, 0 have mean 2 and give
        // +2, 0, -2.
        double media = diff.Average();
        return diff.Select(v => Math.Round(Math.Clamp(v - media,
            -MassimaCorrezione, MassimaCorrezione), 1)).ToArray();
    }
}
