using SELVIMEX.Core.Audio;
using SELVIMEX.Core.Effetti;

namespace SELVIMEX.Core.Karaoke;

/// <summary>
/// Sposta l'intonazione della registrazione verso le note della guida, momento per
/// momento. Senza guida, verso la nota più vicina della scala.
/// </summary>
public static class Correzione
{
    /// <summary>Passo della curva di intonazione e lunghezza delle rampe di raccordo, in secondi.</summary>
    public const double Incrocio = 0.01;

    /// <summary>Per quanto tempo dopo la sua fine una nota della guida resta la meta.</summary>
    public const double TenutaNota = 0.3;

    /// <summary>Dopo quanti secondi senza voce la correzione torna a zero.</summary>
    public const double SenzaVoce = 0.06;

    /// <summary>Lo spostamento in semitoni della correzione a ogni fetta di <see cref="Incrocio"/>.</summary>
    /// <param name="melodia">
    /// Le note della guida. Se è vuota, il cantato va portato alla nota più vicina
    /// della scala, tenendo conto dell'accordatura misurata sulla curva.
    /// </param>
    /// <param name="spostamento">Scarto in secondi fra l'inizio della curva e il tempo della guida.</param>
    public static float[] Spostamenti(CurvaIntonazione curva, IReadOnlyList<NotaNelTempo> melodia,
        double spostamento, CorrezioneIntonazione c)
    {
        var gradini = curva.Semitoni;
        var risultato = new float[gradini.Length];
        if (!c.Accesa) return risultato;

        const double passo = Incrocio;
        bool conGuida = melodia.Count > 0;
        double accordatura = conGuida ? 0 : Pagella.Accordatura(curva);
        double forza = c.Forza / 100.0;
        // Filtro esponenziale con costante di tempo VelocitaMs.
        double coefficiente = c.VelocitaMs <= 0 ? 0 : Math.Exp(-passo * 1000 / c.VelocitaMs);
        int fetteSenzaVoce = (int)Math.Round(SenzaVoce / passo);

        double corrente = 0, filtrata = 0;
        double notaInScala = double.NaN;   // in scala, senza accordare
        int senzaVoce = 0;
        int indiceNota = 0;
        NotaNelTempo? nota = null;
        for (int fetta = 0; fetta < gradini.Length; fetta++)
        {
            // The middle of the step is used, shifted onto the guide's time.
            double momento = (fetta + 0.5) * passo + spostamento;
            while (indiceNota < melodia.Count && melodia[indiceNota].Inizio <= momento)
                nota = melodia[indiceNota++];

            float gradino = gradini[fetta];
            if (!float.IsNaN(gradino))
            {
                senzaVoce = 0;
                double? meta = null;
                if (conGuida)
                {
                    if (nota != null && momento < nota.Fine + TenutaNota)
                        // La nota della guida nell'ottava più vicina al cantato.
                        meta = nota.Nota + 12 * Math.Round((gradino - nota.Nota) / 12.0);
                }
                else
                {
                    // Scala intera, con isteresi: il gradino attraversa .5 spesso e
                    // oscillerebbe fra due note adiacenti ad ogni fetta.
                    double senzaAccordatura = gradino - accordatura;
                    // The note changes only when the pitch moves 0.6 semitones from the current
                    // one, more than half a semitone.
                    if (double.IsNaN(notaInScala) || Math.Abs(senzaAccordatura - notaInScala) >= 0.6)
                        notaInScala = Math.Round(senzaAccordatura);
                    meta = notaInScala + accordatura;
                }
                double obiettivo = meta is { } m ? (m - gradino) * forza : 0;
                // No ramp here; the smoothing is done by the filter below.
                corrente = obiettivo;
            }
            else if (++senzaVoce > fetteSenzaVoce)
            {
                corrente = 0;
                notaInScala = double.NaN;
            }
            filtrata = coefficiente * filtrata + (1 - coefficiente) * corrente;
            risultato[fetta] = (float)filtrata;
        }
        return risultato;
    }

    /// <summary>Corregge l'intonazione di un file WAV e scrive il risultato in <paramref name="uscita"/>.</summary>
    /// <param name="spostamenti">Semitoni di correzione per ogni fetta di <see cref="Incrocio"/> secondi.</param>
    /// <param name="formanti">Se riportare sul risultato le formanti dell'originale.</param>
    public static void Applica(string ingresso, string uscita, float[] spostamenti,
        bool formanti = true, CancellationToken annulla = default)
    {
        int frequenza, canali;
        float[] audio;
        using (var lettore = new LettoreWav(ingresso))
        {
            frequenza = lettore.Frequenza;
            canali = lettore.Canali;
            audio = new float[lettore.Frame * canali];
            int letti = lettore.Leggi(audio);
            // A short read trims the buffer so frame counts later reflect only the data actually
            // read.
            if (letti < lettore.Frame) Array.Resize(ref audio, letti * canali);
        }
        long frame = audio.Length / canali;
        var uscite = (float[])audio.Clone();

        double passo = Incrocio;

        double Semitoni(long da)
        {
            // Step centres are at (k+0.5)·step, so subtracting 0.5 interpolates linearly between
            // centres; values outside are held at the first or last step.
            double fetta = da / (double)frequenza / passo - 0.5;
            if (fetta <= 0) return spostamenti.Length > 0 ? spostamenti[0] : 0;
            int a = (int)fetta;
            if (a >= spostamenti.Length - 1) return spostamenti.Length > 0 ? spostamenti[^1] : 0;
            return spostamenti[a] + (spostamenti[a + 1] - spostamenti[a]) * (fetta - a);
        }

        int finestra = 2 * (int)Math.Round(frequenza * VoiceTypes.Range(VoiceTypes.Any).WindowMs / 2000.0);
        var misura = new PitchShifter(frequenza, finestra * 1000.0 / frequenza);
        // The output of the shifter lags the input by this much, so the sample written is da =
        // campione - latenza.
        int latenza = (int)Math.Round(misura.LatencySamples);
        int incrocio = Math.Max(1, (int)Math.Round(Incrocio * frequenza));

        // Solo i tratti con qualcosa da spostare; il resto resta com'è.
        foreach (var tratto in Tratti(spostamenti, frequenza, frame, incrocio))
        {
            long inizio = tratto.Da, fine = tratto.A;
            annulla.ThrowIfCancellationRequested();
            for (int canale = 0; canale < canali; canale++)
            {
                // A new shifter for each channel and segment keeps state from leaking between
                // them.
                var shifter = new PitchShifter(frequenza, finestra * 1000.0 / frequenza);
                // Starting one window early fills the shifter before the segment, and feeding
                // zeros past the end pushes out the last delayed samples.
                for (long campione = Math.Max(0, inizio - finestra); campione < fine + latenza; campione++)
                {
                    long da = campione - latenza;
                    float corretto = shifter.Process(campione < frame ? audio[campione * canali + canale] : 0,
                        da >= inizio ? Math.Pow(2, Semitoni(da) / 12.0) : 1);
                    if (da >= inizio && da < fine)
                    {
                        // Rampa di raccordo di incrocio campioni ai bordi del tratto.
                        double peso = 1;
                        // Ramps are skipped at the file edges, where there is no original audio to
                        // blend with.
                        if (inizio > 0 && da - inizio < incrocio) peso = (da - inizio + 0.5) / incrocio;
                        if (fine < frame && fine - da <= incrocio)
                            peso = Math.Min(peso, (fine - da - 0.5) / incrocio);
                        float s = audio[da * canali + canale];
                        uscite[da * canali + canale] = (float)(s * (1 - peso) + corretto * peso);
                    }
                }
            }
        }

        if (formanti)
            Formanti.Trasferisci(audio, uscite, frequenza, canali, annulla);

        // Writing to a temporary file then moving it means a failure never leaves a partial output
        // file.
        string temporaneo = uscita + ".tmp";
        try
        {
            using (var uscitaWav = new ScrittoreWav(temporaneo, frequenza, canali, FormatoWav.Float32))
            {
                uscitaWav.Scrivi(uscite);
            }
            File.Move(temporaneo, uscita, overwrite: true);
        }
        catch
        {
            try { File.Delete(temporaneo); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    /// <summary>
    /// I tratti da elaborare, in campioni: ogni fetta con uno spostamento apprezzabile,
    /// allargata di 20 ms più <paramref name="incrocio"/> per parte; i tratti a meno di
    /// 50 ms l'uno dall'altro si fondono.
    /// </summary>
    /// <param name="frame">Lunghezza del file in campioni per canale.</param>
    internal static List<(long Da, long A)> Tratti(float[] spostamenti, int frequenza,
        long frame, int incrocio)
    {
        double passo = Incrocio;
        // Example at 48000 Hz with incrocio 480: 960+480=1440 samples of margin per side.
        long confine = (long)Math.Round(0.02 * frequenza) + incrocio;
        long fusione = (long)Math.Round(0.05 * frequenza);
        var tratti = new List<(long, long)>();
        for (int fetta = 0; fetta < spostamenti.Length; fetta++)
        {
            if (Math.Abs(spostamenti[fetta]) < 0.001) continue;
            long da = Math.Max(0, (long)Math.Round(fetta * passo * frequenza) - confine);
            long a = Math.Min(frame, (long)Math.Round((fetta + 1) * passo * frequenza) + confine);
            if (da >= a) continue;
            // Slices are visited in order, so only the last segment can overlap; gaps shorter than
            // 2400 samples at 48000 Hz are merged.
            if (tratti.Count > 0 && da - tratti[^1].Item2 < fusione)
                tratti[^1] = (tratti[^1].Item1, Math.Max(tratti[^1].Item2, a));
            else tratti.Add((da, a));
        }
        return tratti;
    }
}
