using System.Threading;
using SELVIMEX.Core.Audio;
using SoundTouch;

namespace SELVIMEX.Core.Karaoke;

/// <summary>
/// Ricostruzione della traccia originale da registrare a fianco del canto: la base rimontata
/// tratto per tratto come la mappa del canto la mandava in riga, e portata al volume della
/// registrazione. La durata della traccia resta quella della registrazione.
/// </summary>
public static class BaseOriginale
{
    /// <summary>Quanto dura il raccordo a ogni giuntura del montaggio, in secondi: cinque
    /// millisecondi di rampa, per non lasciare un clic dove un tratto attacca o si chiude.</summary>
    public const double Dissolvenza = 0.005;

    /// <summary>Perché non prepararla per questo brano, o <c>null</c> se si può.</summary>
    public static string? Impedimento(string? percorsoBrano, BranoKaraoke? brano, MappaBrano mappa, int trasposizione)
    {
        if (string.IsNullOrWhiteSpace(percorsoBrano))
        {
            return I18n.L.T("Non si sa che brano si cantava.");
        }

        if (brano?.EMidi == true)
        {
            return I18n.L.T("Il brano è un MIDI: per ora la base si rifà solo dai brani audio.");
        }

        if (!FormatiAudio.EAudio(percorsoBrano))
        {
            return I18n.L.T("Il file del brano non è un file audio.");
        }

        return null;
    }

    /// <summary>
    /// Scrive la traccia ricostruita. <paramref name="trasposizione"/> sono i semitoni con cui
    /// girava il canto: la base va alzata o abbassata così.
    /// </summary>
    public static void Rendi(string brano, MappaBrano mappa, string registrata, string uscita, int trasposizione = 0, CancellationToken annulla = default)
    {
        int frequenza;
        long frame;
        double rms = 0;

        // Il volume della registrazione si misura in una lettura a parte.
        Span<float> block = new float[8192 * 2];
        var letta = new LettoreWav(registrata);
        using (var misurata = new SorgenteTraccia(letta, letta.Frequenza))
        {
            frequenza = misurata.Frequenza;
            frame = misurata.Frame;
            int n;
            while ((n = misurata.Leggi(block.Slice(0, 8192 * misurata.Canali))) > 0)
            {
                var dove = block.Slice(0, n * misurata.Canali);
                for (int i = 0; i < dove.Length; i++)
                {
                    // A mono sample counts twice so its energy compares with the two channels
                    // summed for the stereo result below.
                    rms += (double)dove[i] * dove[i] * (misurata.Canali == 1 ? 2 : 1);
                }
            }
        }

        // The output is always stereo and exactly as long as the recording, so a gap the map
        // leaves unfilled stays silent.
        var risultato = new float[frame * 2];
        // At least one frame, so the ramp divisions below never divide by zero; at 48000 Hz the
        // ramp is 240 frames.
        long dissolvenza = Math.Max(1, (long)Math.Round(Dissolvenza * frequenza));

        using (var brani = new SorgenteTraccia(brano, frequenza))
        {
            foreach (var t in mappa.Tratti)
            {
                annulla.ThrowIfCancellationRequested();
                long da = (long)Math.Round(t.Da * frequenza);
                long a = double.IsPositiveInfinity(t.A) ? frame : Math.Min(frame, (long)Math.Round(t.A * frequenza));
                long dal = (long)Math.Round(t.BranoMs / 1000.0 * frequenza);
                // Un tratto che cominciava prima del brano attacca più tardi, dall'inizio del brano.
                if (dal < 0)
                {
                    // The skipped source is shortened by the segment's tempo: with dal = -4800
                    // frames and Tempo 2 the segment starts 2400 frames later in the output.
                    da += (long)Math.Round(-dal / t.Tempo);
                    dal = 0;
                }
                // Empty segments and those that start past the end of the track write nothing.
                if (a <= da || dal >= brani.Frame)
                {
                    continue;
                }

                brani.Vai(dal);
                // A segment that starts at the very beginning of both output and track gets no
                // fade-in, and one that runs to the end of the output gets no fade-out.
                bool dissolvenzaIn = da > 0 || dal > 0;
                bool dissolvenzaOut = a < frame;
                long scritti = da;
                int canali = brani.Canali;
                // Without tempo or pitch change the track is read directly; otherwise a new
                // SoundTouch processor is made per segment, so no audio leaks from one segment
                // into the next.
                Lettura leggi = Math.Abs(t.Tempo - 1) <= 1e-6 && trasposizione == 0
                    ? brani.Leggi
                    : Stirato(brani, frequenza, t.Tempo, trasposizione);
                var blocco = new float[8192 * canali];
                while (scritti < a)
                {
                    // Never asks for more frames than remain before the segment end, so the write
                    // never runs past a.
                    int n = leggi(blocco.AsSpan(0, (int)Math.Min(8192, a - scritti) * canali));
                    if (n == 0)
                    {
                        break;
                    }
                    for (int i = 0; i < n; i++)
                    {
                        long indice = scritti + i;
                        float fattore = 1.0f;
                        if (dissolvenzaIn && indice - da < dissolvenza)
                        {
                            // The half-sample offset keeps the ramp between 0 and 1 exclusive at
                            // both ends.
                            fattore = (indice - da + 0.5f) / dissolvenza;
                        }
                        if (dissolvenzaOut && a - indice <= dissolvenza)
                        {
                            // When fade-in and fade-out overlap in a short segment the smaller
                            // factor wins.
                            fattore = Math.Min(fattore, (a - indice - 0.5f) / dissolvenza);
                        }
                        risultato[2 * indice]     = blocco[i * canali] * fattore;
                        // A mono track is copied to both output channels; only the first two
                        // channels of a wider track are kept.
                        risultato[2 * indice + 1] = blocco[i * canali + (canali > 1 ? 1 : 0)] * fattore;
                    }
                    scritti += n;
                }
            }
        }

        // Portata al volume della registrazione.
        double rBase = 0;
        foreach (float v in risultato)
        {
            rBase += (double)v * v;
        }
        if (rBase > 0 && rms > 0)
        {
            // The scale is clamped to between 0.1 and 10 so a near-silent result or recording
            // cannot blow up or crush the level; an all-silent side leaves the result unchanged.
            float scala = (float)Math.Clamp(Math.Sqrt(rms / rBase), 0.1, 10.0);
            for (int i = 0; i < risultato.Length; i++)
            {
                risultato[i] *= scala;
            }
        }

        // Ci si scrive in un file a parte e lo si mette a posto alla fine.
        string temporaneo = uscita + ".tmp";
        try
        {
            using (var wav = new ScrittoreWav(temporaneo, frequenza, 2, FormatoWav.Float32))
            {
                wav.Scrivi(risultato);
            }
            // The output is replaced only after the writer is closed, so a failed write never
            // leaves a half-written file under the final name.
            File.Move(temporaneo, uscita, overwrite: true);
        }
        catch
        {
            try
            {
                File.Delete(temporaneo);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            // Cleanup failures are swallowed so the original exception is the one rethrown.
            throw;
        }
    }

    /// <summary>
    /// Stessa traccia ma alterata del tempo e/o della tonalità, nella stessa forma a blocchi letta
    /// sopra.
    /// </summary>
    private static Lettura Stirato(SorgenteTraccia s, int frequenza, double tempo, int semitoni)
    {
        int sc = s.Canali;
        var st = new SoundTouchProcessor { SampleRate = frequenza, Channels = sc, Tempo = tempo, PitchSemiTones = semitoni };
        var ingresso = new float[4096 * sc];
        bool finito = false;
        return leggi;

        int leggi(Span<float> dove)
        {
            int voluti = dove.Length / sc;
            int resi = 0;
            while (resi < voluti)
            {
                // Output already processed is drained first, so input is fed only when SoundTouch
                // has nothing more to give.
                int n = st.ReceiveSamples(dove.Slice(resi * sc), voluti - resi);
                resi += n;
                if (resi >= voluti)
                {
                    break;
                }
                if (finito)
                {
                    if (n == 0)
                    {
                        // After Flush, a receive returning nothing means the processor is empty
                        // and the read ends short.
                        break; // non può uscire più niente
                    }
                    continue;
                }
                int letti = s.Leggi(ingresso);
                if (letti == 0)
                {
                    // At the end of the source, Flush pushes out what SoundTouch still holds, then
                    // only draining remains.
                    st.Flush();
                    finito = true;
                }
                else
                {
                    st.PutSamples(ingresso.AsSpan(0, letti * sc), letti);
                }
            }
            return resi;
        }
    }

    /// <summary>Una lettura a blocchi di un mucchietto di campioni; <c>0</c> quando sono finiti.</summary>
    private delegate int Lettura(Span<float> dove);
}
