using SELVIMEX.Core.Audio;
using SELVIMEX.Core.Effetti;

namespace SELVIMEX.Core.Karaoke;

/// <summary>
/// Risultato della misura: quanto è in ritardo la voce rispetto alla
/// base, in secondi, più una seconda grandezza che dice se la risposta
/// è netta o se è rumore di fondo vinto per caso.
/// </summary>
public sealed record MisuraLatenza(double Ritardo, double Affidabilita)
{
    /// <summary>
    /// Picco almeno 8 volte il valore efficace della risposta lontano
    /// dal picco.
    /// </summary>
    public bool Sicura => Affidabilita >= Latenza.SogliaSicura;
}

/// <summary>
/// Misura la latenza di una registrazione sulla sua base: quanto la voce
/// sta in ritardo rispetto al waveform della base.
///
/// Cross-correlazione via FFT su mono a circa 12 kHz. Le fasce oltre
/// <see cref="Massimo"/> non si misurano.
///
/// Il segno: un valore positivo vuol dire che la voce arriva dopo la
/// base, e quello è il caso normale.
/// </summary>
public static class Latenza
{
    public const double Massimo = 0.5;
    /// <summary>Soglia di <see cref="MisuraLatenza.Sicura"/>, in unità
    /// del rapporto picco/valore efficace.</summary>
    public const double SogliaSicura = 8;

    /// <summary>
    /// Spostamento trascurabile, in secondi (2 ms).
    /// </summary>
    public const double Trascurabile = 0.002;

    /// <summary>Lunghezza della trasformata.</summary>
    private const int N = 32768;

    public static MisuraLatenza? Misura(string voceWav, string baseWav, CancellationToken annulla = default)
    {
        // La frequenza di lavoro è quella della base.
        int frequenza;
        using (var p = new LettoreWav(baseWav)) frequenza = p.Frequenza;
        // Decimate toward 12 kHz: 48000 gives factor 4 and rate 12000, 44100 gives 3 and 14700.
        int decimazione = Math.Max(1, frequenza / 12000);
        double rate = (double)frequenza / decimazione;
        // Both files are read at the base frequency, so the samples of the two line up.
        var voce = Mono(voceWav, frequenza, decimazione, rate, annulla);
        var baseMono = Mono(baseWav, frequenza, decimazione, rate, annulla);
        return Misura(voce, baseMono, rate, annulla);
    }

    /// <summary>
    /// Cuore della misura, a campioni già pronti.
    ///
    /// La risposta è la media del cross-power spectrum normalizzato
    /// (PHAT) su finestre sovrapposte: l'averaging fa morire il rumore
    /// della registrazione, mentre il ritardo vero resta coerente e
    /// sopravvive.
    ///
    /// Affidabilita: rapporto tra il picco e il valore efficace della
    /// risposta oltre 4 campioni dal picco: se il picco non stacca vuol
    /// dire che non c'era nulla da risolvere.
    /// </summary>
    public static MisuraLatenza? Misura(float[] voce, float[] @base, double rate,
        CancellationToken annulla = default)
    {
        // Windows of 16384, zero-padded to 32768 so the circular correlation does not wrap within
        // the lags searched.
        int n = 16384;
        int lunghezza = Math.Min(voce.Length, @base.Length);
        // Lags searched up to half a second: 6000 samples at 12 kHz.
        int maxLag = (int)Math.Min(n - 1, Math.Ceiling(Massimo * rate));

        // Finestre di 16384 campioni, trasformate a N con zeri in coda.
        var fft = new SELVIMEX.Core.Effetti.Fft(N);
        var vr = new float[N];
        // A negative lag reads from the top of the inverse transform: lag -1 is index N-1.
        float R(int lag) => vr[(lag + N) % N];
        var vi = new float[N];
        var bvr = new float[N];
        var bvi = new float[N];
        var sr = new double[N];
        var si = new double[N];

        // Solo la fascia tra 150 Hz e 4 kHz entra nella media.
        int fftMin = Math.Max(1, (int)(150.0 * N / rate));
        int fftMax = Math.Min(N / 2 - 1, (int)(4000.0 * N / rate));
        int mediati = 0;
        // Windows overlap by half; a signal shorter than 16384 gives no window and so null.
        for (int i = 0; i + n <= lunghezza; i += n / 2)
        {
            annulla.ThrowIfCancellationRequested();
            double ep = 0, eb = 0;
            for (int k = 0; k < n; k++)
            {
                ep += voce[i + k] * voce[i + k];
                eb += @base[i + k] * @base[i + k];
            }
            // Troppo poco segnale o solo silenzio e rumore: la fase è
            // rumore e non porta nessun ritardo.
            if (eb / n < 1e-8 || ep / n < 1e-10) continue;

            Array.Clear(vr); Array.Clear(vi); Array.Clear(bvr); Array.Clear(bvi);
            for (int k = 0; k < n; k++) { vr[k] = voce[i + k]; bvr[k] = @base[i + k]; }
            fft.Trasforma(vr, vi, false);
            fft.Trasforma(bvr, bvi, false);

            for (int k = fftMin; k <= fftMax; k++)
            {
                // C = V * conj(Base), normalizzato al suo modulo.
                double cr = vr[k] * bvr[k] + vi[k] * bvi[k];
                double ci = vi[k] * bvr[k] - vr[k] * bvi[k];
                double m = Math.Sqrt(cr * cr + ci * ci);
                // A near-zero bin has no usable phase and is left out.
                if (m < 1e-20) continue;
                sr[k] += cr / m;
                si[k] += ci / m;
            }
            mediati++;
        }
        // Troppo poche finestre utili: nessuna misura.
        if (mediati < 3) return null;

        Array.Clear(vr); Array.Clear(vi);
        for (int k = fftMin; k <= fftMax; k++)
        {
            vr[k] = (float)sr[k]; vi[k] = (float)si[k];
            // Mirrored with conjugate imaginary part so the inverse transform gives a real
            // response.
            vr[N - k] = (float)sr[k]; vi[N - k] = (float)(-si[k]);
        }
        fft.Trasforma(vr, vi, true);

        int campionePicco = 0;
        float picco = float.MinValue;
        for (int k = -maxLag; k <= maxLag; k++)
            if (R(k) > picco) { picco = R(k); campionePicco = k; }

        // Affidabilità: il picco contro il valore efficace della risposta
        // oltre 4 campioni da lui.
        double potenza = 0;
        int contati = 0;
        for (int lag = -maxLag; lag <= maxLag; lag++)
            if (Math.Abs(lag - campionePicco) > 4)
            { double a = R(lag); potenza += a * a; contati++; }
        double efficace = contati > 0 ? Math.Sqrt(potenza / contati) : 0;
        // Ratio of peak to RMS; 8 or more counts as Sicura.
        double affidabilita = efficace > 0 ? picco / efficace : 0;

        // Spostamento subcampione: parabola sul picco.
        double esatto = 0;
        // The parabola needs a neighbour on both sides, so a peak at the edge of the range keeps
        // an integer lag.
        if (campionePicco > -maxLag && campionePicco < maxLag)
        {
            double y0 = R(campionePicco - 1), y1 = R(campionePicco), y2 = R(campionePicco + 1);
            double den = y0 - 2 * y1 + y2;
            if (Math.Abs(den) > 1e-12) esatto = Math.Clamp(0.5 * (y0 - y2) / den, -0.5, 0.5);
        }

        // Positive lag means the voice comes after the base.
        return new MisuraLatenza((campionePicco + esatto) / rate, affidabilita);
    }

    /// <summary>
    /// Un file in mono, filtrato passa basso e decimato di
    /// <paramref name="decimazione"/>.
    /// </summary>
    private static float[] Mono(string wav, int frequenza, int decimazione, double rate,
        CancellationToken annulla)
    {
        using var f = new SorgenteTraccia(wav, frequenza);
        int canali = f.Canali;
        var b = new Biquad(); b.LowPass(frequenza, 0.42 * rate, 0.5412);
        var b2 = new Biquad(); b2.LowPass(frequenza, 0.42 * rate, 1.3066);
        var r = new List<float>((int)Math.Min(int.MaxValue / 2, f.Frame / decimazione + 1));
        var blocco = new float[8192 * canali];
        int cont = 0;
        f.Vai(0);
        int letti;
        while ((letti = f.Leggi(blocco)) > 0)
        {
            annulla.ThrowIfCancellationRequested();
            for (int i = 0; i < letti; i++)
            {
                float somma = 0;
                for (int c = 0; c < canali; c++) somma += blocco[i * canali + c];
                float s = b2.Process(b.Process(somma / canali));
                if (++cont >= decimazione) { cont = 0; r.Add(s); }
            }
            // Stops at the stated frame count even if the source would go on.
            if (f.Posizione >= f.Frame) break;
        }
        return r.ToArray();
    }
}

/// <summary>
/// Voto di una riga della pagella: intonazione, tempo e parte cantata.
/// </summary>
public sealed record VotoRiga(double? Intonazione, double? Cent,
    double? Tempo, double? AnticipoMs,
    double Cantato, bool ConMelodia)
{
    public const double MinimoCantato = 0.20;

    public bool CantataAbbastanza => Cantato >= MinimoCantato;

    /// <summary>
    /// Media pesata: 15 alla parte cantata, 60 all'intonazione, 25 al
    /// tempo; una voce senza valore non pesa. Null sotto
    /// <see cref="MinimoCantato"/>.
    /// </summary>
    public int? Voto
    {
        get
        {
            if (!CantataAbbastanza) return null;
            // Cantato is a 0 to 1 fraction scaled to 100; Intonazione and Tempo enter as they are,
            // so a 0 to 100 result assumes they are 0 to 100 too.
            double punti = 15 * Cantato * 100;
            double peso = 15;
            if (Intonazione is double i) { punti += 60 * i; peso += 60; }
            if (Tempo is double t) { punti += 25 * t; peso += 25; }
            // Example: Cantato 0.8, Intonazione 70, no Tempo gives (1200 + 4200) / 75 = 72.
            return (int)Math.Round(punti / peso);
        }
    }
}

/// <summary>
/// Una voce da valutare nella pagella: analisi, curva della base e
/// spostamento in secondi.
/// </summary>
public sealed class VoceDaValutare
{
    public VoceDaValutare(SELVIMEX.Core.Audio.AnalisiVoce analisi, CurvaIntonazione? curva, double spostamento)
    {
        Analisi = analisi;
        Curva = curva;
        Spostamento = spostamento;
        var livelli = analisi.Livelli();
        // With no levels the threshold is float.MaxValue, the value passed to Attacchi.
        Soglia = livelli.HasValue ? livelli.Value.Soglia : float.MaxValue;
        // Onsets are shifted by the measured delay, so they are on the same time axis as the base.
        Attacchi = Pagella.Attacchi(analisi, curva, Soglia).Select(a => a + spostamento).ToList();
        Accordatura = curva is null ? 0 : Pagella.Accordatura(curva);
    }

    public SELVIMEX.Core.Audio.AnalisiVoce Analisi { get; }
    public CurvaIntonazione? Curva { get; }
    public double Spostamento { get; }
    /// <summary>Soglia dai livelli dell'analisi; float.MaxValue se non ci sono.</summary>
    public float Soglia { get; }
    /// <summary>Attacchi, spostamento applicato.</summary>
    public List<double> Attacchi { get; }
    /// <summary>Accordatura dalla curva; 0 senza curva.</summary>
    public double Accordatura { get; }
}
