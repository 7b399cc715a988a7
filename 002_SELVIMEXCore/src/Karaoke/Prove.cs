using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SELVIMEX.Core.Audio;

namespace SELVIMEX.Core.Karaoke;

/// <summary>
/// Composizione di una traccia con le prove al posto di singole righe.
/// </summary>
public static class Prove
{
    /// <summary>Anticipo del tratto sull'inizio della riga, in secondi.</summary>
    const double Preavviso = 0.4;

    public const double Incrocio = 0.02;

    /// <summary>
    /// Il tratto che una prova sostituisce attorno alla riga i: da 0,4 s prima
    /// dell'inizio a 0,6 s dopo la fine, senza oltrepassare il punto medio con le
    /// righe vicine e comprendendo sempre la riga intera.
    /// </summary>
    public static (double Da, double A) Tratto(IReadOnlyList<RigaNelTempo> righe, int i)
    {
        var riga = righe[i];
        double da = riga.Inizio - Preavviso, a = riga.Fine + 0.6;
        // Never reaches back past the midpoint of the gap with the previous line, so adjacent
        // stretches do not overlap.
        if (i > 0) da = Math.Max(da, (righe[i - 1].Fine + riga.Inizio) / 2);
        if (i + 1 < righe.Count) a = Math.Min(a, (riga.Fine + righe[i + 1].Inizio) / 2);
        // Always covers the whole line even if the midpoints fall inside it, and never starts
        // before 0.
        return (Math.Max(0, Math.Min(da, riga.Inizio)), Math.Max(a, riga.Fine));
    }

    /// <summary>
    /// La riga di una prova al posto di questa, quella che il cantore ha messo qui:
    /// tra le righe del brano provato, se ne ha di questa, quella al posto di questa
    /// nell'ordine dei tratti — la prima ripetizione, la seconda, e così via.
    /// </summary>
    public static RigaNelTempo? Corrispondente(BranoNelTempo principale, RigaNelTempo riga, BranoNelTempo prova)
    {
        // How many earlier occurrences of the same lyric line come before this one: the third
        // repeat is matched to the third in the take, or to its last one if the take has fewer.
        int quante = principale.Righe.Count(r => r.Riga.Indice == riga.Riga.Indice && r.Inizio < riga.Inizio);
        var stesse = prova.Righe.Where(r => r.Riga.Indice == riga.Riga.Indice).ToList();
        return stesse.Count == 0 ? null : stesse[Math.Min(quante, stesse.Count - 1)];
    }

    /// <summary>Lo spostamento che farebbe cadere la riga della prova sotto quella principale.</summary>
    public static double Scarto(RigaNelTempo riga, double spostamento, RigaNelTempo rigaProva, double spostamentoProva)
        => spostamento + rigaProva.Inizio - riga.Inizio - spostamentoProva;

    /// <summary>
    /// Compone il file scrivendo pezzo per pezzo: la principale dove non ci sono
    /// prove e la prova al posto indicato dove sì.
    /// </summary>
    public static void Componi(string principale, IReadOnlyList<string> prove,
        IReadOnlyList<PezzoProva> pezzi, string uscita, CancellationToken annulla = default)
    {
        // La principale entra tutta in memoria.
        const int buffer = 8192;
        int sampleRate;
        int ch;
        float[] bufferA;
        long f;
        using (var a = new LettoreWav(principale))
        {
            sampleRate = a.Frequenza;
            ch = a.Canali;
            bufferA = new float[a.Frame * ch];
            int got = a.Leggi(bufferA);
            // A short read shrinks the buffer so the frame count below matches the samples
            // actually read.
            if (got < a.Frame) System.Array.Resize(ref bufferA, got * ch);
        }
        f = bufferA.Length / ch;
        double durata = (double)f / sampleRate;
        var sequenza = new List<PezzoProva>();
        double posto = 0;
        foreach (var p in pezzi.OrderBy(p => p.Da))
        {
            // Sorted by start and clipped to what is already placed and to the main track's
            // length, so overlapping pieces never cover the same span twice.
            double da = Math.Max(p.Da, posto), a = Math.Min(p.A, durata);
            if (a <= da) continue;
            // Gaps between pieces are filled with the main track (take -1, no offset).
            if (da > posto) sequenza.Add(new PezzoProva(posto, da, -1, 0));
            sequenza.Add(p with { Da = da, A = a });
            posto = a;
        }
        if (posto < durata) sequenza.Add(new PezzoProva(posto, durata, -1, 0));
        var aggiunto = new float[bufferA.Length];
        // Incrocio a potenza costante fra pezzi adiacenti.
        int incrocio = Math.Max(1, (int)Math.Round(Incrocio * sampleRate));
        var sorgenti = new Dictionary<int, SorgenteTraccia>();
        try
        {
            var copia = new float[buffer];
            foreach (var pezzo in sequenza)
            {
                annulla.ThrowIfCancellationRequested();
                long da = (long)Math.Round(pezzo.Da * sampleRate);
                long a = (long)Math.Round(pezzo.A * sampleRate);
                // Each internal boundary is widened by half a crossfade on both sides; at the file
                // edges there is no widening, so nothing is read past 0 or f.
                long da0 = da > 0 ? Math.Max(0, da - incrocio / 2) : 0;
                long a0 = a < f ? Math.Min(f, a + incrocio - incrocio / 2) : f;
                // Dissolvenza sui confini interni, a cavallo del taglio; ai bordi del
                // file il pezzo resta a pieno volume.
                double Guadagno(long re)
                {
                    double g = 1;
                    // Sine fade-in and cosine fade-out: where two pieces overlap, the squares of
                    // the gains add up to 1, which keeps the power constant.
                    if (da > 0) g *= Math.Sin(Math.PI / 2 * Math.Clamp((re - da0 + 0.5) / incrocio, 0, 1));
                    if (a < f) g *= Math.Cos(Math.PI / 2 * Math.Clamp((re - (a0 - incrocio) + 0.5) / incrocio, 0, 1));
                    return g;
                }
                if (pezzo.Prova < 0)
                {
                    for (long r = da0; r < a0; r++)
                    {
                        float peso = (float)Guadagno(r);
                        for (int i = 0; i < ch; i++) aggiunto[r * ch + i] += bufferA[r * ch + i] * peso;
                    }
                    continue;
                }
                if (!sorgenti.TryGetValue(pezzo.Prova, out var sorgente))
                    sorgenti[pezzo.Prova] = sorgente = new SorgenteTraccia(prove[pezzo.Prova], sampleRate);
                // The offset in frames moves the read position in the take; if it would start
                // before the take's beginning, the start is moved forward and the stretch before
                // it stays as it is.
                long scarto = (long)Math.Round(pezzo.Scarto * sampleRate);
                long pos = da0;
                if (pos + scarto < 0) pos = -scarto;
                if (pos >= a0) continue;
                sorgente.Vai(pos + scarto);
                int canaliProva = sorgente.Canali;
                while (pos < a0)
                {
                    int chiesti = (int)Math.Min(copia.Length / canaliProva, a0 - pos);
                    int got = sorgente.Leggi(copia.AsSpan(0, chiesti * canaliProva));
                    // A take that ends early leaves the rest of its stretch with only the fading
                    // edge of the neighbours.
                    if (got == 0) break;
                    for (int i = 0; i < got; i++)
                    {
                        long re = pos + i;
                        float peso = (float)Guadagno(re);
                        for (int k = 0; k < ch; k++)
                        {
                            // Same channel count is copied directly, mono is duplicated on every
                            // channel, and otherwise the first two channels are averaged.
                            float campione = canaliProva == ch ? copia[i * canaliProva + k]
                                : canaliProva == 1 ? copia[i] : 0.5f * (copia[i * canaliProva] + copia[i * canaliProva + 1]);
                            aggiunto[re * ch + k] += campione * peso;
                        }
                    }
                    pos += got;
                }
            }
        }
        finally { foreach (var s in sorgenti.Values) s.Dispose(); }
        // Si scrive su un file temporaneo e poi lo si sposta sull'uscita: se qualcosa
        // fallisce, il temporaneo viene cancellato.
        var temporaneo = uscita + ".tmp";
        try
        {
            using (var w = new ScrittoreWav(temporaneo, sampleRate, ch, FormatoWav.Float32)) w.Scrivi(aggiunto);
            // Overwrites an existing output only once the whole temporary file has been written.
            File.Move(temporaneo, uscita, true);
        }
        catch
        {
            // Cleanup errors are ignored so that the original exception is the one rethrown.
            try { File.Delete(temporaneo); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }
}
