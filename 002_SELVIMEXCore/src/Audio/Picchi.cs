namespace SELVIMEX.Core.Audio;

/// <summary>
/// Inviluppo a più risoluzioni di un file audio: minimo, massimo, RMS e campioni
/// saturi per blocco, per disegnare forme d'onda e misurare intervalli senza
/// rileggere i campioni.
/// </summary>
public sealed class Picchi
{
    // Firma del formato su disco, con il conteggio dei campioni saturi.
    private static readonly byte[] Firma = "EKDPK3"u8.ToArray();
    /// <summary>
    /// Level 0 has one block per 256 frames; with Fattore 16 and three levels, blocks cover 256,
    /// 4096 and 65536 frames.
    /// </summary>
    public const int FramePerPicco = 256;
    private const int Fattore = 16, NumeroLivelli = 3;
    /// <summary>Soglia in valore assoluto oltre la quale un campione conta come saturo.</summary>
    public const float Saturazione = 0.9999f;
    /// <summary>Campioni saturi consecutivi sullo stesso canale perché si conti
    /// una saturazione.</summary>
    private const int SaturiMinimi = 3;

    // Livello 0 a risoluzione piena, il resto riduzione di Fattore su Fattore
    private readonly float[][] _min, _max, _rms;
    /// <summary>Campioni in saturazione per blocco, a ogni livello.</summary>
    private readonly int[][] _saturi;

    private Picchi(int frequenza, long frame, float[] min, float[] max, float[] rms, int[] saturi)
    {
        Frequenza = frequenza; Frame = frame;
        _min = new float[NumeroLivelli][]; _max = new float[NumeroLivelli][]; _rms = new float[NumeroLivelli][];
        _saturi = new int[NumeroLivelli][];
        _min[0] = min; _max[0] = max; _rms[0] = rms; _saturi[0] = saturi;
        for (int l = 1; l < NumeroLivelli; l++)
        {
            (_min[l], _max[l]) = Riduci(_min[l - 1], _max[l - 1]);
            _rms[l] = RiduciRms(_rms[l - 1]);
            _saturi[l] = RiduciSomma(_saturi[l - 1]);
        }
    }

    public int Frequenza { get; }
    public long Frame { get; }
    /// <summary>Blocchi del livello 0, uno ogni <see cref="FramePerPicco"/> frame.</summary>
    public int Blocchi => _min[0].Length;

    private static (float[] min, float[] max) Riduci(float[] min, float[] max)
    {
        // Rounded up, so a partial last group still gets its own block.
        int n = (min.Length + Fattore - 1) / Fattore;
        var rmin = new float[n]; var rmax = new float[n];
        for (int i = 0; i < n; i++)
        {
            float mn = float.MaxValue, mx = float.MinValue;
            for (int j = i * Fattore; j < Math.Min(min.Length, (i + 1) * Fattore); j++)
            { mn = Math.Min(mn, min[j]); mx = Math.Max(mx, max[j]); }
            rmin[i] = mn; rmax[i] = mx;
        }
        return (rmin, rmax);
    }

    private static float[] RiduciRms(float[] rms)
    {
        int n = (rms.Length + Fattore - 1) / Fattore;
        var r = new float[n];
        for (int i = 0; i < n; i++)
        {
            double s = 0; int k = Math.Min(rms.Length, (i + 1) * Fattore);
            for (int j = i * Fattore; j < k; j++) s += (double)rms[j] * rms[j];
            // Root of the mean of squares, valid because each input block had equal weight; the
            // last group divides only by how many blocks it really has.
            r[i] = (float)Math.Sqrt(s / (k - i * Fattore));
        }
        return r;
    }

    /// <summary>La somma, non il massimo: il conteggio dei campioni saturi si
    /// conserva a ogni livello.</summary>
    private static int[] RiduciSomma(int[] v)
    {
        var r = new int[(v.Length + Fattore - 1) / Fattore];
        // Example: 33 blocks at level 0 give 3 at level 1, the last holding only block 32.
        for (int i = 0; i < v.Length; i++) r[i / Fattore] += v[i];
        return r;
    }

    private (int l, int l0, int l1)? BlocchiFra(long da, long a)
    {
        da = Math.Max(0, da); a = Math.Min(Frame, a);
        if (a <= da) return null;
        // Il livello più grosso che non perde dettaglio per questo intervallo.
        int lev = 0; long bloccoCampioni = FramePerPicco;
        // Climbs a level only while a block of the next level fits in the interval, so a short
        // interval still reads fine blocks.
        while (lev + 1 < NumeroLivelli && bloccoCampioni * Fattore <= a - da) { lev++; bloccoCampioni *= Fattore; }
        int n = _min[lev].Length;
        // Indices are clamped to the last block, so an end frame equal to Frame stays in range.
        return (lev, (int)Math.Min(n - 1, da / bloccoCampioni), (int)Math.Min(n - 1, (a - 1) / bloccoCampioni));
    }

    /// <summary>Minimo e massimo fra due frame, al livello adatto: si leggono i
    /// blocchi, non i campioni.</summary>
    public (float min, float max) Intervallo(long da, long a)
    {
        // An empty or out-of-range interval yields zeros instead of the MaxValue/MinValue
        // sentinels.
        if (BlocchiFra(da, a) is not var (l, l0, l1)) return (0, 0);
        var mins = _min[l]; var maxs = _max[l];
        float mn = float.MaxValue, mx = float.MinValue;
        for (int i = l0; i <= l1; i++) { mn = Math.Min(mn, mins[i]); mx = Math.Max(mx, maxs[i]); }
        return (mn, mx);
    }

    /// <summary>RMS dell'intervallo, dai blocchi e non dai campioni.</summary>
    public float Rms(long da, long a)
    {
        if (BlocchiFra(da, a) is not var (l, l0, l1)) return 0f;
        var r = _rms[l];
        double s = 0;
        for (int i = l0; i <= l1; i++) s += (double)r[i] * r[i];
        // Blocks are weighted equally, so a short final block counts as much as a full one.
        return (float)Math.Sqrt(s / (l1 - l0 + 1));
    }

    /// <summary>Se l'intervallo ha campioni in saturazione in qualche blocco.</summary>
    public bool Saturo(long da, long a)
    {
        if (BlocchiFra(da, a) is not var (l, l0, l1)) return false;
        var s = _saturi[l];
        for (int i = l0; i <= l1; i++) if (s[i] > 0) return true;
        return false;
    }

    /// <summary>Campioni saturi contati in tutto il file.</summary>
    public long CampioniSaturi => _saturi[^1].Sum(v => (long)v);

    /// <summary>Picco assoluto per colonna, limitato a 0..1.</summary>
    public float[] Profilo(int colonne)
    {
        var r = new float[colonne];
        for (int c = 0; c < colonne; c++)
        {
            var (mn, mx) = Intervallo(Frame * c / colonne, Frame * (c + 1) / colonne);
            r[c] = Math.Clamp(Math.Max(-mn, mx), 0, 1);
        }
        return r;
    }

    /// <summary>Il picco assoluto del file intero.</summary>
    public float Massimo
    {
        get
        {
            float m = 0;
            // The coarsest level keeps the same extremes in fewer blocks.
            var mins = _min[^1]; var maxs = _max[^1];
            for (int i = 0; i < mins.Length; i++) m = Math.Max(m, Math.Max(-mins[i], maxs[i]));
            return m;
        }
    }

    /// <summary>
    /// Una lettura sola del file, a blocchi di 16k frame, senza tenerlo tutto
    /// in memoria.
    /// </summary>
    public static Picchi Calcola(string percorso, CancellationToken annulla = default)
    { using var w = new LettoreWav(percorso); return Calcola(w, annulla); }

    public static Picchi Calcola(LettoreWav wav, CancellationToken annulla = default)
    {
        int canali = wav.Canali;
        // Example: 1000 frames give 4 blocks, the last covering only 232 frames.
        int blocchi = (int)((wav.Frame + FramePerPicco - 1) / FramePerPicco);
        var min = new float[blocchi]; var max = new float[blocchi]; var rms = new float[blocchi]; var saturi = new int[blocchi];
        // The buffer holds 16384 frames, a multiple of 256, so blocks never straddle two reads
        // except the final partial one.
        var buf = new float[16384 * canali];
        wav.Vai(0);
        int b = 0;
        // Serie in corso per canale: il conteggio corre per canale e si
        // smarrirebbe mescolando i canali.
        var serie = new int[canali];
        // Stops when the expected blocks are filled or the reader returns no more frames; unfilled
        // blocks stay at zero.
        while (b < blocchi)
        {
            annulla.ThrowIfCancellationRequested();
            int n = wav.Leggi(buf);
            if (n == 0) break;
            for (int f = 0; f < n && b < blocchi; f += FramePerPicco, b++)
            {
                int fine = Math.Min(n, f + FramePerPicco);
                float mn = float.MaxValue, mx = float.MinValue; double somma = 0;
                for (int i = f * canali; i < fine * canali; i++)
                {
                    float s = buf[i];
                    if (s < mn) mn = s; if (s > mx) mx = s;
                    somma += (double)s * s;
                    // The buffer starts on a frame boundary, so the channel follows from the
                    // sample index.
                    int ch = i % canali;
                    if (s >= Saturazione || s <= -Saturazione)
                    {
                        // Una serie conta dal terzo campione consecutivo, e allora conta tutta.
                        if (++serie[ch] == SaturiMinimi) saturi[b] += SaturiMinimi; else if (serie[ch] > SaturiMinimi) saturi[b]++;
                    }
                    else serie[ch] = 0;
                }
                // The mean uses the real frame count of a partial last block.
                min[b] = mn; max[b] = mx; rms[b] = (float)Math.Sqrt(somma / ((fine - f) * canali));
            }
        }
        return new Picchi(wav.Frequenza, wav.Frame, min, max, rms, saturi);
    }

    public void Salva(Stream s)
    {
        using var bw = new BinaryWriter(s, System.Text.Encoding.UTF8, leaveOpen: true);
        bw.Write(Firma);
        bw.Write(Frequenza);
        bw.Write(Frame);
        // Only level 0 is stored; the coarser levels are rebuilt by the constructor on load.
        bw.Write(_min[0].Length);
        for (int i = 0; i < _min[0].Length; i++)
        { bw.Write(_min[0][i]); bw.Write(_max[0][i]); bw.Write(_rms[0][i]); bw.Write(_saturi[0][i]); }
    }

    /// <summary>
    /// Null se i dati non hanno la firma giusta o sono troncati: si ricalcola da capo.
    /// </summary>
    public static Picchi? Carica(Stream s)
    {
        try
        {
            using var br = new BinaryReader(s, System.Text.Encoding.UTF8, leaveOpen: true);
            if (!br.ReadBytes(Firma.Length).AsSpan().SequenceEqual(Firma)) return null;
            int frequenza = br.ReadInt32();
            long frame = br.ReadInt64();
            int livello0 = br.ReadInt32();
            // Un numero di blocchi che non torna con i frame vuol dire dati rovinati.
            if (frequenza <= 0 || frame < 0 || livello0 != (frame + FramePerPicco - 1) / FramePerPicco) return null;
            var min = new float[livello0]; var max = new float[livello0]; var rms = new float[livello0]; var saturi = new int[livello0];
            for (int i = 0; i < livello0; i++) { min[i] = br.ReadSingle(); max[i] = br.ReadSingle(); rms[i] = br.ReadSingle(); saturi[i] = br.ReadInt32(); }
            return new Picchi(frequenza, frame, min, max, rms, saturi);
        }
        catch (EndOfStreamException) { return null; }
    }
}

/// <summary>Cache dei picchi in una cartella: un file per audio, col nome dalla
/// chiave di cache.</summary>
public sealed class ArchivioPicchi
{
    public ArchivioPicchi(string cartella) => Cartella = cartella;
    public string Cartella { get; }

    /// <summary>
    /// The 24 is passed to ChiaveCache.Di as given; the file name depends only on that key.
    /// </summary>
    private string PercorsoPer(string wav) => Path.Combine(Cartella, ChiaveCache.Di(wav, 24) + ".picchi");

    /// <summary>Dalla cache, o calcolato al primo uso e poi salvato.</summary>
    public Picchi Ottieni(string wav, CancellationToken annulla = default)
    {
        string p = PercorsoPer(wav);
        // A missing, unreadable or invalid cache file falls through to recomputing.
        try { if (File.Exists(p)) using (var fs = File.OpenRead(p)) if (Picchi.Carica(fs) is { } v) return v; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

        var calcolato = Picchi.Calcola(wav, annulla);
        try
        {
            Directory.CreateDirectory(Cartella);
            // Scrittura su .tmp e rinomina: un file scritto a metà non finisce in cache.
            string tmp = p + ".tmp";
            using (var fs = File.Create(tmp)) calcolato.Salva(fs);
            File.Move(tmp, p, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return calcolato;
    }
}
