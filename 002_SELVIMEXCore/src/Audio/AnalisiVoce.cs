using System.Text;
using SELVIMEX.Core.Effetti;

namespace SELVIMEX.Core.Audio;

/// <summary>Analisi della traccia vocale: livello di fonazione e rumore persistente. Indipendente dal buffer di riproduzione.</summary>
public sealed class AnalisiVoce
{
    /// <summary>Passo fisso dell'analisi, 10 ms.</summary>
    public const double Passo = 0.01;
    /// <summary>Silenzio convenzionale: sotto questa soglia un fotogramma non è fonazione e non alimenta né la banda né il rumore.</summary>
    public const float SilenzioDb = -90f;
    private const int Fasce = 120;

    public AnalisiVoce(int frequenza, long frame, float[] livello, float[] piattezza, ProfiloRumore? rumore)
    {
        Frequenza = frequenza; Frame = frame; Livello = livello; Piattezza = piattezza; Rumore = rumore;
    }

    /// <summary>Frequenza della sorgente, in Hz.</summary>
    public int Frequenza { get; }
    /// <summary>Lunghezza della traccia, in frame.</summary>
    public long Frame { get; }
    /// <summary>Un valore in dB per fotogramma; -120 è silenzio, 0 è pieno scala.</summary>
    public float[] Livello { get; }
    /// <summary>Planarità spettrale di ogni fotogramma, in [0,1]: alta dove il fotogramma è rumore, bassa dove è fonazione.</summary>
    public float[] Piattezza { get; }
    /// <summary>Spettro medio dei fotogrammi più silenziosi sopra al silenzio convenzionale, o null se sono meno di 50.</summary>
    public ProfiloRumore? Rumore { get; }
    /// <summary>Numero di fotogrammi analizzati.</summary>
    public int Passi => Livello.Length;

    /// <summary>Estremi della banda di normalizzazione: <c>piano</c> dal 10° percentile, <c>alto</c> dal 95°, <c>soglia</c> all'altezza di fonazione. Null se i fotogrammi sopra al silenzio sono meno di 10.</summary>
    public (float Piano, float Alto, float Soglia)? Livelli()
    {
        var attivi = Livello.Where(v => v > SilenzioDb).Order().ToArray();
        if (attivi.Length < 10) return null;
        var p10 = Inviluppo.Percentile(attivi, 0.10);
        var p95 = Inviluppo.Percentile(attivi, 0.95);
        return (p10, p95, Math.Max(p10 + 12f, p95 - 30f));
    }

    /// <summary>Analizza un file WAV 32-bit IEEE già convertito.</summary>
    public static AnalisiVoce Calcola(string percorso, CancellationToken annulla = default)
    {
        using var wav = new LettoreWav(percorso);
        return Calcola(wav, annulla);
    }

    /// <summary>
    /// Analizza dall'inizio della traccia, fotogramma per fotogramma; legge a passi, non l'intero file.
    /// </summary>
    public static AnalisiVoce Calcola(LettoreWav wav, CancellationToken annulla = default)
    {
        var fs = wav.Frequenza;
        var canali = wav.Canali;
        // Hop of 10 ms in samples: at 44100 Hz it is 441, never less than 1.
        var passo = Math.Max(1, (int)Math.Round(fs * Passo));
        var n = Fft.DimensionePer(fs);
        var meta = n / 2 + 1;
        // Rounded up so a final partial hop still gets a frame: 1000 samples with a hop of 441
        // give 3 frames.
        var passi = (int)((wav.Frame + passo - 1) / passo);
        var livello = new float[passi];
        var piattezza = new float[passi];
        var fft = new Fft(n);
        var finestra = Fft.RadiceHann(n);

        var reali = new float[n];
        var immaginarie = new float[n];
        // Sliding window: it holds at least one FFT block, and at least one hop so each read fits.
        var mono = new float[Math.Max(n, passo)];
        var blocco = new float[passo * canali];

        // Spettro accumulato per fascia di livello, così il profilo si costruisce dai fotogrammi più silenziosi
        var rumore = new double[Fasce][];
        var conta = new int[Fasce];
        var b1 = Math.Max(1, (int)(300.0 * n / fs));
        var b2 = Math.Min(meta - 1, (int)(8000.0 * n / fs));

        wav.Vai(0);
        for (var f = 0; f < passi; f++)
        {
            if ((f & 255) == 0) annulla.ThrowIfCancellationRequested();
            var letti = wav.Leggi(blocco);
            // Shifts left by the samples just read, keeping the tail of earlier hops as the start
            // of this FFT window. At the start of the track the window is zero-padded.
            Array.Copy(mono, letti, mono, 0, mono.Length - letti); // in testa restano gli ultimi campioni del fotogramma precedente
            double energia = 0;
            for (var i = 0; i < letti; i++)
            {
                float c = 0;
                for (var k = 0; k < canali; k++) c += blocco[i * canali + k];
                c /= canali;
                mono[mono.Length - letti + i] = c;
                energia += c * c;
            }
            // Mean power of this hop alone, not of the whole FFT window, clamped to -120 dB.
            var db = letti == 0 || energia <= 0 ? -120f : (float)Math.Max(-120.0, 10 * Math.Log10(energia / letti));
            livello[f] = db;

            var inizio = mono.Length - n;
            for (var i = 0; i < n; i++) { reali[i] = mono[inizio + i] * finestra[i]; immaginarie[i] = 0; }
            fft.Trasforma(reali, immaginarie, false);

            // Planarità: media geometrica delle potenze sulla media aritmetica, in [0,1]
            double log = 0, somma = 0;
            for (var b = b1; b <= b2; b++)
            {
                // The tiny offset keeps Log finite on empty bins.
                var p = reali[b] * reali[b] + immaginarie[b] * immaginarie[b] + 1e-20;
                log += Math.Log(p); somma += p;
            }
            var k2 = b2 - b1 + 1;
            // Measured only between 300 Hz and 8 kHz; with a degenerate band the value is 0.
            piattezza[f] = k2 > 0 && somma > 0 ? (float)Math.Clamp(Math.Exp(log / k2) / (somma / k2), 0, 1) : 0;

            // Solo i fotogrammi sopra al silenzio convenzionale entrano nella fascia del loro livello
            if (db > SilenzioDb)
            {
                // Bands one dB wide: -90 dB goes in band 30, and anything at or above -1 dB shares
                // the top band.
                var fascia = Math.Clamp((int)(db + 120f), 0, Fasce - 1);
                var acc = rumore[fascia] ??= new double[meta];
                for (var i = 0; i < meta; i++) acc[i] += reali[i] * reali[i] + immaginarie[i] * immaginarie[i];
                conta[fascia]++;
            }
        }

        ProfiloRumore? prof = null;
        var attivi = conta.Sum();
        // Example: 2000 active frames give 200; 300 give the minimum of 50.
        var soglia = Math.Max(50, attivi / 10); // almeno un decimo dei fotogrammi attivi
        if (attivi >= 50)
        {
            // Dal più silenzioso verso l'alto
            var acc = new double[meta];
            var presi = 0;
            // Whole bands are added until the quota is reached, so the profile can hold more
            // frames than the quota; the division uses the real count.
            for (var fascia = 0; fascia < Fasce && presi < soglia; fascia++)
            {
                if (conta[fascia] == 0) continue;
                for (var i = 0; i < meta; i++) acc[i] += rumore[fascia][i];
                presi += conta[fascia];
            }
            prof = new ProfiloRumore(fs, n, acc.Select(v => (float)(v / presi)).ToArray());
        }
        return new AnalisiVoce(fs, wav.Frame, livello, piattezza, prof);
    }

    private static readonly byte[] Firma = "EKDANV1\0"u8.ToArray();

    /// <summary>Scrive l'analisi; serve alle prove di regressione e a non ricalcolare a ogni avvio.</summary>
    public void Salva(Stream s)
    {
        using var w = new BinaryWriter(s, Encoding.UTF8, true);
        w.Write(Firma);
        w.Write(Frequenza);
        w.Write(Frame);
        w.Write(Livello.Length);
        foreach (var v in Livello) w.Write(v);
        foreach (var v in Piattezza) w.Write(v);
        w.Write(Rumore?.Dimensione ?? 0);
        if (Rumore is not null) foreach (var v in Rumore.Potenza) w.Write(v);
    }

    /// <summary>Legge un'analisi salvata; null se il flusso non è leggibile o il numero di fotogrammi non torna.</summary>
    public static AnalisiVoce? Carica(Stream s)
    {
        try
        {
            using var r = new BinaryReader(s, Encoding.UTF8, true);
            // A missing or different signature, a truncated file included, gives null, so the
            // caller recomputes.
            if (!r.ReadBytes(Firma.Length).AsSpan().SequenceEqual(Firma)) return null;
            var frequenza = r.ReadInt32();
            var frame = r.ReadInt64();
            var passi = r.ReadInt32();
            if (frequenza <= 0 || frame < 0 || passi < 0 || passi > 100_000_000) return null;
            var livello = new float[passi];
            var piattezza = new float[passi];
            for (var i = 0; i < passi; i++) livello[i] = r.ReadSingle();
            for (var i = 0; i < passi; i++) piattezza[i] = r.ReadSingle();
            var dimensione = r.ReadInt32();
            ProfiloRumore? rumore = null;
            if (dimensione > 0)
            {
                // The FFT size must be a power of two up to 65536; the profile then holds size/2+1
                // bins, as in Calcola.
                if ((dimensione & (dimensione - 1)) != 0 || dimensione > 65536) return null;
                var p = new float[dimensione / 2 + 1];
                for (var i = 0; i < p.Length; i++) p[i] = r.ReadSingle();
                rumore = new ProfiloRumore(frequenza, dimensione, p);
            }
            return new AnalisiVoce(frequenza, frame, livello, piattezza, rumore);
        }
        catch (EndOfStreamException) { return null; }
    }
}

/// <summary>Cache locale degli esiti dell'analisi.</summary>
public sealed class ArchivioAnalisi
{
    public ArchivioAnalisi(string cartella) => Cartella = cartella;
    public string Cartella { get; }

    /// <summary>Percorso del file di cache per il wav indicato.</summary>
    private string PercorsoPer(string wav) => Path.Combine(Cartella, ChiaveCache.Di(wav, 24) + ".analisi");

    /// <summary>L'analisi dalla cache, o calcolata e salvata.</summary>
    public AnalisiVoce Ottieni(string wav, CancellationToken annulla = default)
    {
        var percorso = PercorsoPer(wav);
        try
        {
            if (File.Exists(percorso))
            {
                using var f = File.OpenRead(percorso);
                if (AnalisiVoce.Carica(f) is { } salvata) return salvata;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        var calcolata = AnalisiVoce.Calcola(wav, annulla);
        try
        {
            Directory.CreateDirectory(Cartella);
            var temp = percorso + ".tmp";
            // Written to a temporary file and then moved over the target, so a reader never sees a
            // half-written cache; write failures only cost a later recomputation.
            using (var f = File.Create(temp)) calcolata.Salva(f);
            File.Move(temp, percorso, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return calcolata;
    }
}
