/*
 * Restores the original voice's spectral envelope onto a shifted copy, one channel at a time over
 * interleaved samples. Both signals are cut into square-root-Hann frames that overlap by three
 * quarters. For each frame, a smoothed log-amplitude envelope is taken by cepstral liftering, and
 * the shifted spectrum is scaled by the envelope ratio, capped at MassimoDb. After the inverse
 * transform and overlap-add, the result is written back into spostato.
 */
using System.Threading;

namespace SELVIMEX.Core.Effetti;

/// <summary>
/// Conservazione delle formanti della voce: allo spettro del segnale spostato si riporta
/// l'inviluppo spettrale dell'originale.
/// </summary>
public static class Formanti
{
    public const double MassimoDb = 20;

    /// <summary>Fissa il taglio del cepstrum per l'inviluppo: frequenza / 400 coefficienti.</summary>
    public const int PeriodoSpettroHz = 400;

    // Dove originale e spostato coincidono il frame non si analizza e quei campioni restano com'erano.
    public static void Trasferisci(float[] originale, float[] spostato, int frequenza, int canali, CancellationToken annulla = default)
    {
        int dim = Fft.DimensionePer(frequenza);
        int passo = dim / 4;
        // At 44100 Hz this keeps 110 cepstral coefficients; very low rates keep at least 2.
        int taglio = Math.Max(2, frequenza / PeriodoSpettroHz);
        var fft = new Fft(dim);
        var finestra = Fft.RadiceHann(dim);
        // A 20 dB cap is a factor of 10, so the limit in the log domain is ln 10 ≈ 2.303.
        float limite = (float)Math.Log(Math.Pow(10.0, Formanti.MassimoDb / 20.0));
        var origIm = new float[dim]; var zero = new float[dim];
        var orig = new float[dim]; var sposRe = new float[dim]; var sposIm = new float[dim];
        var envOrig = new float[dim]; var envSpos = new float[dim];

        for (int canale = 0; canale < canali; canale++)
        {
            var ottenuto = new float[originale.Length / canali];
            var attivo = new bool[ottenuto.Length];
            // Starting dim − passo samples before zero (−768 for dim 1024) gives the first samples
            // the same four overlapping frames as every other sample. Indices outside the channel
            // read as silence.
            for (long inizio = -(dim - passo); inizio < ottenuto.LongLength; inizio += passo)
            {
                annulla.ThrowIfCancellationRequested();
                bool neutro = true;
                for (int i = 0; i < dim; i++)
                {
                    long idx = inizio + i;
                    float o = idx < 0 || idx >= ottenuto.Length ? 0 : originale[idx * canali + canale];
                    float s = idx < 0 || idx >= ottenuto.Length ? 0 : spostato[idx * canali + canale];
                    if (o != s) neutro = false;
                    orig[i] = o * finestra[i];
                    sposRe[i] = s * finestra[i];
                    // The imaginary parts are cleared because the previous frame's in-place
                    // transforms left data in them.
                    origIm[i] = sposIm[i] = 0;
                }
                if (!neutro)
                {
                    fft.Trasforma(orig, origIm);
                    fft.Trasforma(sposRe, sposIm);
                    Inviluppo(fft, orig, origIm, envOrig, zero, taglio);
                    Inviluppo(fft, sposRe, sposIm, envSpos, zero, taglio);
                    for (int i = 0; i < dim; i++)
                    {
                        // The envelopes are log amplitudes, so the exponent of their difference is
                        // the linear gain that moves the shifted envelope onto the original one.
                        float rapporto = MathF.Exp(Math.Clamp(envOrig[i] - envSpos[i], -limite, limite));
                        sposRe[i] *= rapporto; sposIm[i] *= rapporto;
                    }
                    fft.Trasforma(sposRe, sposIm, inversa: true);
                }
                for (int i = 0; i < dim; i++)
                {
                    long idx = inizio + i;
                    if (idx < 0 || idx >= ottenuto.Length) continue;
                    // The window is applied at both analysis and synthesis, so each frame is
                    // weighted by a full Hann. Four periodic Hann windows a quarter apart sum to
                    // 2, and the factor 0.5 restores unity gain.
                    ottenuto[idx] += sposRe[i] * finestra[i] * 0.5f;
                    if (!neutro) attivo[idx] = true;
                }
            }
            // Only samples covered by at least one changed frame are overwritten; the rest of
            // spostato keeps its values.
            for (long i = 0; i < ottenuto.LongLength; i++)
                if (attivo[i]) spostato[i * canali + canale] = ottenuto[i];
        }
    }

    /// <summary>Inviluppo spettrale: logaritmo dell’ampiezza, cepstrum tagliato a
    /// <paramref name="taglio"/>, di nuovo nello spettro.</summary>
    private static void Inviluppo(Fft fft, float[] re, float[] im, float[] env, float[] temp, int taglio)
    {
        int n = env.Length;
        for (int i = 0; i < n; i++)
        {
            // The floor of 1e-9 keeps the logarithm finite for silent bins.
            env[i] = MathF.Log(MathF.Max(1e-9f, MathF.Sqrt(re[i] * re[i] + im[i] * im[i])));
            temp[i] = 0;
        }
        fft.Trasforma(env, temp, inversa: true);
        // This keeps quefrencies 0..taglio and their mirror at the top. With n = 1024 and taglio =
        // 110, indices 111 to 913 are zeroed. The forward transform that follows leaves the
        // smoothed log amplitude in env.
        for (int i = taglio + 1; i < n - taglio; i++) env[i] = temp[i] = 0;
        fft.Trasforma(env, temp);
    }
}
