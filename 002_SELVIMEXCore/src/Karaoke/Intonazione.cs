using SELVIMEX.Core.Audio;

namespace SELVIMEX.Core.Karaoke;

/// <summary>
/// Altezza in semitoni (il LA di 440 Hz vale 69), ogni centesimo di secondo.
/// Si ricava dalla base: qui non si guarda la voce ma
/// quale nota la base stava accompagnando.
/// </summary>
public sealed class CurvaIntonazione
{
    private const double Soglia = 0.15;
    private const float SilenzioRms = 0.003f;
    private const double Passo = 0.01;
    private const float Buco = float.NaN;

    public float[] Semitoni { get; }
    public CurvaIntonazione(float[] semitoni) => Semitoni = semitoni;
    public int Passi => Semitoni.Length;

    /// <summary>Nota della base in quel momento. NaN dove la base non è intonata.</summary>
    public float A(double secondi)
    {
        int i = (int)Math.Floor(secondi / Passo);
        if (i < 0 || i >= Semitoni.Length) return Buco;
        return Semitoni[i];
    }

    /// <summary>
    /// Altezza in semitoni dalla frequenza. Il LA di 440 vale 69.
    /// </summary>
    public static double DaHz(double hz) => 69 + 12 * Math.Log2(hz / 440);

    /// <summary>Estremi della ricerca, in Hz.</summary>
    private const double MinHz = 65, MaxHz = 1000;

    /// <summary>
    /// Estrae la curva da un accompagnamento con YIN.
    /// </summary>
    public static CurvaIntonazione Calcola(string percorso, CancellationToken annulla = default)
    {
        using var wav = new LettoreWav(percorso);
        return Calcola(wav, annulla);
    }

    public static CurvaIntonazione Calcola(LettoreWav wav, CancellationToken annulla = default)
    {
        int rate = wav.Frequenza, canali = wav.Canali;
        // Decimate by an integer factor to about 16 kHz or more: 48000 gives step 3 and r 16000,
        // 44100 gives step 2 and r 22050.
        int step = Math.Max(1, rate / 16000);
        double r = (double)rate / step;

        // Two cascaded biquads with Q 0.5412 and 1.3066 form a fourth-order low-pass at 0.42 of
        // the decimated rate, so content above its Nyquist is cut before samples are dropped.
        var b = new Biquad(); b.LowPass(rate, 0.42 * r, 0.5412);
        var b2 = new Biquad(); b2.LowPass(rate, 0.42 * r, 1.3066);
        // One slot per kept sample; the cap keeps the length a valid array size, and cmono guards
        // against writing past it.
        var mono = new float[(int)Math.Min(int.MaxValue - 64, wav.Frame / step + 1)];
        int cmono = 0, cont = 0;
        var blocco = new float[8192 * canali];
        wav.Vai(0);
        int letti;
        while ((letti = wav.Leggi(blocco)) > 0)
        {
            annulla.ThrowIfCancellationRequested();
            for (int i = 0; i < letti; i++)
            {
                float somma = 0;
                for (int k = 0; k < canali; k++) somma += blocco[i * canali + k];
                float s = b2.Process(b.Process(somma / canali));
                // Keeps one filtered sample in every step; the filters still run on every input
                // sample so their state stays continuous.
                if (++cont >= step) { cont = 0; if (cmono < mono.Length) mono[cmono++] = s; }
            }
        }

        // Analysis window of 25 ms: at r 16000 that is 400 samples.
        int n = (int)(r * 0.025);
        // maxLag is the largest lag (lowest pitch, 65 Hz), minLag the smallest (highest pitch,
        // 1000 Hz); at r 16000 they are 247 and 16.
        int maxLag = (int)Math.Ceiling(r / MinHz);
        int minLag = Math.Max(2, (int)Math.Floor(r / MaxHz));
        // One step every 10 ms over the whole file, rounded up so the tail gets a slot.
        int passi = (int)Math.Ceiling((double)wav.Frame / rate / Passo);
        var c = new float[passi];
        var d = new double[maxLag + 2];

        for (int p = 0; p < passi; p++)
        {
            if ((p & 0xff) == 0) annulla.ThrowIfCancellationRequested();
            c[p] = Buco;
            // Centres the window plus the extra lag span on the middle of the 10 ms step.
            int start = (int)((p + 0.5) * Passo * r) - (n + maxLag) / 2;
            // Steps whose window would run past either end of the signal stay NaN.
            if (start < 0 || start + n + maxLag + 1 >= cmono) continue;

            // Segnale, un blocco più lungo per il lag più grande: YIN
            // confronta ogni lag su una finestra piena.
            var seg = mono.AsSpan(start, n + maxLag + 1);
            double e = 0;
            for (int i = 0; i < n + maxLag; i++) e += (double)seg[i] * seg[i];
            // RMS below 0.003 counts as silence and leaves the step NaN.
            if (Math.Sqrt(e / (n + maxLag)) < SilenzioRms) continue;   // silenzio, niente da dire

            // Differenza cumulativa normalizzata di YIN. Da sola prende i
            // sottomultipli della fondamentale per buoni.
            // Ogni minimo dice "qui il segnale si ripete da X campioni";
            // si prende il PRIMO che basta.
            d[0] = 1;
            double corrente = 0;
            var a = seg[..n];
            for (int tau = 1; tau <= maxLag; tau++)
            {
                double q = Differenza(a, seg.Slice(tau, n));
                corrente += q;
                // Each difference is divided by the running mean of the earlier ones, so the curve
                // starts near 1 and dips below it where the signal repeats.
                d[tau] = corrente > 0 ? q * tau / corrente : 1;
            }

            int lag = -1;
            // Scans from the shortest allowed period upward, so the first dip under 0.15 wins over
            // its multiples; then it slides down to the bottom of that dip.
            for (int tau = minLag; tau <= maxLag; tau++)
            {
                if (d[tau] >= Soglia) continue;
                while (tau + 1 <= maxLag && d[tau + 1] < d[tau]) tau++;
                lag = tau;
                break;
            }
            if (lag < 0) continue;

            // Interpolazione parabolica del minimo.
            double esatto = 0;
            if (lag > 1 && lag < maxLag)
            {
                double y0 = d[lag - 1], y1 = d[lag], y2 = d[lag + 1];
                double den = y0 - 2 * y1 + y2;
                // Only a positive denominator, meaning a true minimum, is used; the offset stays
                // within half a sample.
                if (den > 1e-12) esatto = Math.Clamp(0.5 * (y0 - y2) / den, -0.5, 0.5);
            }

            double hz = r / (lag + esatto);
            c[p] = (float)DaHz(hz);
        }

        // Cleanup runs on the whole curve after every step is done, since it looks at neighbours
        // on both sides.
        Ripulisci(c);
        return new CurvaIntonazione(c);
    }

    /// <summary>Somma dei quadrati delle differenze, il calcolo che occupa la CPU.</summary>
    private static double Differenza(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        int i = 0;
        var somma = System.Numerics.Vector<float>.Zero;
        if (System.Numerics.Vector.IsHardwareAccelerated)
        {
            int w = System.Numerics.Vector<float>.Count;
            // Whole vector widths first; the scalar loop below adds what is left and covers the
            // case without acceleration.
            for (; i <= a.Length - w; i += w)
            {
                var d = new System.Numerics.Vector<float>(a.Slice(i, w))
                      - new System.Numerics.Vector<float>(b.Slice(i, w));
                somma += d * d;
            }
        }
        double s = System.Numerics.Vector.Sum(somma);
        for (; i < a.Length; i++) { float d = a[i] - b[i]; s += d * d; }
        return s;
    }

    /// <summary>
    /// Via i tratti intonati più corti di 30 ms e i salti di ottava isolati.
    /// </summary>
    private static void Ripulisci(float[] s)
    {
        int n = s.Length;
        // Isole corte.
        for (int i = 0; i < n;)
        {
            // Runs of fewer than 3 steps (under 30 ms) become NaN.
            if (float.IsNaN(s[i])) { i++; continue; }
            int j = i; while (j < n && !float.IsNaN(s[j])) j++;
            if (j - i < 3) for (int k = i; k < j; k++) s[k] = Buco;
            i = j;
        }
        // Salti di più di 9 semitoni dalla mediana dei vicini: riportati
        // all'ottava della mediana.
        var w = new List<float>(7);
        // Medians are read from a copy so a corrected value does not change its neighbours'
        // medians.
        var orig = (float[])s.Clone();
        for (int i = 0; i < n; i++)
        {
            if (float.IsNaN(orig[i])) continue;
            w.Clear();
            for (int k = Math.Max(0, i - 3); k <= Math.Min(n - 1, i + 3); k++)
                if (!float.IsNaN(orig[k])) w.Add(orig[k]);
            w.Sort();
            float mediana = w[w.Count / 2];
            if (Math.Abs(orig[i] - mediana) > 9)
                s[i] = orig[i] + 12 * MathF.Round((mediana - orig[i]) / 12);
        }
    }

    /// <summary>
    /// File signature; Carica rejects a stream that does not start with it.
    /// </summary>
    private static readonly byte[] Firma = "EKDINT1\0"u8.ToArray();

    public void Salva(Stream s)
    {
        using var w = new BinaryWriter(s, System.Text.Encoding.UTF8, true);
        w.Write(Firma);
        w.Write(Semitoni.Length);
        foreach (float v in Semitoni) w.Write(v);
    }

    public static CurvaIntonazione? Carica(Stream s)
    {
        try
        {
            using var r = new BinaryReader(s, System.Text.Encoding.UTF8, true);
            if (!r.ReadBytes(Firma.Length).AsSpan().SequenceEqual(Firma)) return null;
            int n = r.ReadInt32();
            // Bounds the length before allocating, so a corrupt header cannot ask for a huge
            // array.
            if (n < 0 || n > 100_000_000) return null;
            var c = new float[n];
            for (int i = 0; i < n; i++) c[i] = r.ReadSingle();
            return new CurvaIntonazione(c);
        }
        catch (EndOfStreamException) { return null; }
    }
}

/// <summary>
/// Cache su disco delle curve, un file per brano.
/// </summary>
public sealed class ArchivioIntonazione(string cartella)
{
    public string Cartella { get; } = cartella;

    private string PercorsoPer(string wav)
        => Path.Combine(Cartella, SELVIMEX.Core.Audio.ChiaveCache.Di(wav, 24) + ".intonazione");

    public CurvaIntonazione Ottieni(string wav, CancellationToken annulla = default)
    {
        var p = PercorsoPer(wav);
        try
        {
            if (File.Exists(p))
            {
                using var f = File.OpenRead(p);
                // A null result, meaning an unreadable or foreign file, falls through to
                // recomputing.
                if (CurvaIntonazione.Carica(f) is { } c) return c;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        // Computed outside the try, so cancellation and read errors on the WAV reach the caller.
        var curva = CurvaIntonazione.Calcola(wav, annulla);
        try
        {
            Directory.CreateDirectory(Cartella);
            // Write to a temporary file, then move it in one step, so a half-written cache file is
            // never seen under its final name.
            string tmp = p + ".tmp";
            using (var f = File.Create(tmp)) curva.Salva(f);
            File.Move(tmp, p, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return curva;
    }
}
