/*
 * Precomputes a bit-reversal table and half-length cosine and sine tables for a fixed power-of-two
 * size, then runs an in-place radix-2 complex transform over caller buffers. One instance serves
 * any number of transforms of its size. DimensionePer picks a size from a sample rate, and
 * RadiceHann builds the matching window.
 */
namespace SELVIMEX.Core.Effetti;

/// <summary>
/// FFT in virgola mobile, radice 2, decimazione nel tempo.
/// </summary>
public sealed class Fft
{
    private readonly int[] _riordino;
    private readonly float[] _cos, _sin;

    public Fft(int dimensione)
    {
        // This is the power-of-two test: 12 & 11 = 8 is rejected, while 16 & 15 = 0 passes.
        if (dimensione < 2 || (dimensione & (dimensione - 1)) != 0)
            throw new ArgumentException("La dimensione deve essere una potenza di 2.", nameof(dimensione));
        Dimensione = dimensione;
        int bit = 0;
        while ((1 << bit) < dimensione) bit++;

        _riordino = new int[dimensione];
        // This builds each position's bit-reversed index. With 8 points (3 bits), 1 = 001 maps to
        // 4 = 100 and 3 = 011 maps to 6 = 110.
        for (int i = 0; i < dimensione; i++)
        {
            int inverso = 0;
            for (int b = 0; b < bit; b++)
                inverso |= ((i >> b) & 1) << (bit - 1 - b);
            _riordino[i] = inverso;
        }

        // Only n/2 twiddles are needed, because k * passo in the butterflies stays below n/2.
        _cos = new float[dimensione / 2];
        _sin = new float[dimensione / 2];
        for (int k = 0; k < dimensione / 2; k++)
        {
            _cos[k] = (float)Math.Cos(2.0 * Math.PI * k / dimensione);
            _sin[k] = (float)Math.Sin(2.0 * Math.PI * k / dimensione);
        }
    }

    public int Dimensione { get; }

    /// <summary>
    /// La dimensione da usare per l’analisi: potenza di 2, da 256 a 16384, che non superi
    /// circa 30 ms di suono.
    /// </summary>
    public static int DimensionePer(int frequenza)
    {
        // At 44100 Hz the bound is 1323 samples. The size doubles from 256 to 512 and then to
        // 1024, and stops because 2048 would exceed the bound, so it is 1024. Very low rates still
        // get 256.
        int dim = 256;
        while (dim < 16384 && dim * 2 <= frequenza * 0.03) dim *= 2;
        return dim;
    }

    /// <summary>
    /// Trasformata diretta o inversa, sul posto, di re e im lunghi <see cref="Dimensione"/>.
    /// L'inversa include 1/N.
    /// </summary>
    public void Trasforma(Span<float> re, Span<float> im, bool inversa = false)
    {
        // Spans shorter than Dimensione make the indexers throw; longer spans are used only up to
        // n.
        int n = Dimensione;
        for (int i = 0; i < n; i++)
        {
            int j = _riordino[i];
            // Swapping only when j > i exchanges each pair once; a swap at both ends of the pair
            // would undo it.
            if (j > i)
            {
                (re[j], re[i]) = (re[i], re[j]);
                (im[j], im[i]) = (im[i], im[j]);
            }
        }
        // The forward pass uses the negative exponent and the inverse the positive one, so the
        // same tables serve both directions.
        float segno = inversa ? 1f : -1f;
        for (int apertura = 2; apertura <= n; apertura <<= 1)
        {
            int dimensioneMeta = apertura / 2;
            int passo = n / apertura;
            for (int inizio = 0; inizio < n; inizio += apertura)
            {
                for (int k = 0; k < dimensioneMeta; k++)
                {
                    float c = _cos[k * passo], s = segno * _sin[k * passo];
                    int a = inizio + k, b = a + dimensioneMeta;
                    float tempRe = re[b] * c - im[b] * s;
                    float tempIm = re[b] * s + im[b] * c;
                    re[b] = re[a] - tempRe; im[b] = im[a] - tempIm;
                    re[a] += tempRe; im[a] += tempIm;
                }
            }
        }
        if (inversa)
        {
            float k = 1f / n;
            for (int i = 0; i < n; i++) { re[i] *= k; im[i] *= k; }
        }
    }

    /// <summary>
    /// Finestra radice di Hann (sinusoidale).
    /// </summary>
    public static float[] RadiceHann(int n)
    {
        var f = new float[n];
        for (int i = 0; i < n; i++)
            f[i] = (float)Math.Sqrt(0.5 - 0.5 * Math.Cos(2.0 * Math.PI * i / n));
        return f;
    }
}
