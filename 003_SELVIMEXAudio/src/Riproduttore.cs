/*
 * Plays a set of tracks mixed to stereo using two threads: a background reader pulls frames from
 * each track into per-channel rings, and the output callback drains those rings through the mixer
 * into the device buffer. All playback state lives in one Brano, which is swapped under _lock.
 * File reads happen outside _lock but under the Brano's own lock, so the callback is not held up
 * by file I/O. Changes that make buffered audio stale go through VaiSottoLock, which bumps a
 * generation counter so the reader discards any block read before the change.
 */
using SELVIMEX.Core.Audio;

namespace SELVIMEX.Audio;

public sealed class Riproduttore : IDisposable
{
    /// <summary>
    /// Largest number of frames mixed per step in Riempi; _mix holds this many stereo frames.
    /// </summary>
    private const int Blocco = 2048;
    /// <summary>
    /// Upper bound, in frames, of one read from the tracks in Leggi.
    /// </summary>
    private const int BloccoDisco = 8192;

    private readonly IUscitaAudio _uscita;
    private Brano? _brano;
    private Thread? _lettore;
    private bool _chiuso;
    private readonly object _lock = new();
    /// <summary>
    /// Wakes the reader thread early instead of letting it finish its 20 or 50 ms waits.
    /// </summary>
    private readonly AutoResetEvent _sveglia = new(false);
    private readonly float[] _mix = new float[Blocco * 2];

    /// <summary>
    /// Everything belonging to one loaded song, with one mixer channel per track and arrays indexed
    /// by track. Its fields are used under Riproduttore's _lock, while Sorgenti is accessed under a
    /// lock on the Brano itself.
    /// </summary>
    private sealed class Brano
    {
        public readonly TracciaMontata?[] Sorgenti;
        public readonly int[] Canali;
        public readonly Anello[] Anelli;
        public readonly float[][] Scratch;
        public readonly Mixer Mixer;
        /// <summary>
        /// Per track, the latency in frames reported by the mixer channel after effects are set;
        /// normally the reader reads this far ahead of Letto.
        /// </summary>
        public readonly int[] Ritardi;
        /// <summary>
        /// Frames that Riempi must still hand to Mixer.Innesca before it mixes that track normally;
        /// reset to Ritardi on every jump.
        /// </summary>
        public readonly int[] Debito;
        /// <summary>
        /// Set on a jump for each track with latency: the next read for that track starts at Letto
        /// and includes the extra Ritardi frames, instead of starting Ritardi frames ahead.
        /// </summary>
        public readonly bool[] Innescare;
        /// <summary>
        /// Buffers for those priming frames; ImpostaEffetti grows them when the latency needs more
        /// room.
        /// </summary>
        public readonly float[][] Innesco;
        public long Durata, RipetiDa, RipetiA;
        /// <summary>
        /// Posizione is the frame the callback mixes next and Letto is the frame the reader reads
        /// next, so between jumps the rings hold the audio from Posizione up to Letto.
        /// </summary>
        public long Posizione, Letto;
        /// <summary>
        /// Incremented on each jump so that a read started before it is discarded.
        /// </summary>
        public int Generazione;
        /// <summary>
        /// Finito is set by Riempi when playback reaches Durata, and cleared by ConsumaFine or
        /// Play.
        /// </summary>
        public bool Suona, Finito;

        public Brano(TracciaMontata?[] sorgenti, Mixer mixer, long durata, int frequenza)
        {
            Sorgenti = sorgenti;
            Canali  = mixer.Canali.Select(c => c.Canali).ToArray();
            // Each ring is created from the sample rate times the track's channel count.
            Anelli  = mixer.Canali.Select(c => new Anello(frequenza * c.Canali)).ToArray();
            Scratch = mixer.Canali.Select(c => new float[Blocco * c.Canali]).ToArray();
            Mixer = mixer;
            Ritardi = new int[sorgenti.Length];
            Debito  = new int[sorgenti.Length];
            Innescare = new bool[sorgenti.Length];
            Innesco = mixer.Canali.Select(_ => Array.Empty<float>()).ToArray();
            Durata = durata;
            // -1 in both loop bounds means no loop is set.
            RipetiDa = RipetiA = -1;
        }
    }

    /// <summary>Il thread di lettura è avviato qui e resta attivo finché il riproduttore non viene chiuso.</summary>
    public Riproduttore(IUscitaAudio uscita)
    {
        _uscita = uscita;
        // The thread is a background thread, so it does not keep the process alive; it runs Leggi
        // until Dispose sets _chiuso.
        _lettore = new Thread(Leggi) { IsBackground = true, Name = "SELVIMEX lettura tracce",
                                       Priority = ThreadPriority.AboveNormal };
        _lettore.Start();
    }

    /// <summary>
    /// Starts the device output with Riempi as its callback; the reader thread is already running
    /// from the constructor.
    /// </summary>
    public void Avvia() => _uscita.Avvia(Riempi);

    public int Frequenza => _uscita.SampleRate;

    /// <summary>
    /// Carica un brano e lo fa ripartire da capo, con tutti i canali sincronizzati.
    /// Le tracce che non si riescono a leggere vengono segnalate tra gli errori e
    /// omesse dal brano; le altre continuano normalmente.
    /// </summary>
    public Mixer Carica(IReadOnlyList<string> percorsi, out IReadOnlyList<string> errori,
                        double? durataSecondi = null, IReadOnlyList<IReadOnlyList<SELVIMEX.Core.Progetti.Clip>>? clip = null)
    {
        // A null path leaves a null source, which the reader fills with silence. A file that fails
        // with one of the caught exceptions is reported and also left null; other exceptions
        // propagate.
        var sorgenti = new TracciaMontata?[percorsi.Count];
        var errs = new List<string>();
        for (int i = 0; i < percorsi.Count; i++)
            if (percorsi[i] is { } p)
            {
                try { sorgenti[i] = new TracciaMontata(new SorgenteTraccia(p, Frequenza),
                                                      clip is not null && i < clip.Count ? clip[i] : null); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                               or InvalidDataException or NotSupportedException)
                { errs.Add($"{Path.GetFileName(p)}: {e.Message}"); }
            }
        errori = errs;

        // Missing tracks still get a mono mixer channel, so channel indices stay aligned with
        // percorsi.
        var mixer = new Mixer(Frequenza, sorgenti.Select(s => s?.Canali ?? 1), Blocco);
        // An explicit positive length wins, e.g. 2.5 s at 48000 Hz gives 120000 frames; otherwise
        // the longest source is used, or 0 when there are no tracks.
        long durata = durataSecondi is > 0 ? (long)Math.Round(durataSecondi.Value * Frequenza)
                                           : sorgenti.Select(s => s?.Frame ?? 0L).DefaultIfEmpty().Max();
        var nuovo = new Brano(sorgenti, mixer, durata, Frequenza);

        Brano? vecchio;
        // The new Brano, paused at frame 0, is published first. The old one is closed afterwards,
        // outside _lock: Chiudi takes the old Brano's lock and so waits for any read in progress.
        lock (_lock) { vecchio = _brano; _brano = nuovo; }
        Chiudi(vecchio);
        _sveglia.Set();
        return mixer;
    }

    /// <summary>
    /// Aggiorna le clip delle tracce di un brano già caricato, senza fermarlo
    /// né aprire nuovi sorgenti.
    /// </summary>
    public void Monta(IReadOnlyList<IReadOnlyList<SELVIMEX.Core.Progetti.Clip>> clip, double? durataSecondi = null)
    {   Brano? b;
        // The Brano is taken under _lock but changed under its own lock, so a concurrent Carica
        // can replace it; the later ReferenceEquals check then drops the update.
        lock (_lock) b = _brano;
        if (b is null) return;
        // Clips are changed under the Brano's lock, so the reader is never mid-read on a track
        // being changed.
        lock (b)
            for (int i = 0; i < b.Sorgenti.Length && i < clip.Count; i++)
                b.Sorgenti[i]?.Imposta(clip[i]);

        lock (_lock)
        {   if (!ReferenceEquals(_brano, b)) return;
            // The length is recomputed with the same rule as Carica. The loop end is then
            // re-clamped to it, and a jump to the current frame flushes audio buffered under the
            // old clips.
            b.Durata = durataSecondi is > 0 ? (long)Math.Round(durataSecondi.Value * Frequenza)
                                            : b.Sorgenti.Select(x => x?.Frame ?? 0L).DefaultIfEmpty().Max();
            LimitaRipetizione(b);
            VaiSottoLock(b, b.Posizione);
        }
        _sveglia.Set();
    }

    /// <summary>
    /// Fa suonare a una traccia del brano caricato un altro file, dalla stessa posizione e
    /// senza fermarlo né riaprire le altre tracce.
    /// </summary>
    public void Sostituisci(int traccia, string wav, IReadOnlyList<SELVIMEX.Core.Progetti.Clip>? clip)
    {   Brano? b;
        lock (_lock) b = _brano;
        if (b is null || traccia < 0 || traccia >= b.Sorgenti.Length) return;
        // The new file is opened before any lock is taken, so its I/O does not delay the reader or
        // the callback. If opening throws, the song is left unchanged.
        var nuova = new TracciaMontata(new SorgenteTraccia(wav, Frequenza), clip!);
        TracciaMontata? vecchia;
        lock (b)
        {   vecchia = b.Sorgenti[traccia];
            // The envelope carries over from the old source to the new one.
            nuova.Inviluppo = vecchia?.Inviluppo;
            b.Sorgenti[traccia] = nuova;
            // Disposing under the Brano's lock means the reader cannot be reading the old source
            // at that moment.
            vecchia?.Dispose();
        }
        lock (_lock)
        {   if (!ReferenceEquals(_brano, b)) return;
            // The rings still hold the old file: they are emptied and refilled from the same
            // position.
            VaiSottoLock(b, b.Posizione);
        }
        _sveglia.Set();
    }

    public void ImpostaEffetti(int traccia, SELVIMEX.Core.Effetti.EffettiTraccia? effetti)
    {   Brano? b;
        lock (_lock) b = _brano;
        if (b is null || traccia < 0 || traccia >= b.Ritardi.Length) return;
        b.Mixer.ImpostaEffetti(traccia, effetti);
        // The new latency after effects. The priming buffer is allocated before taking _lock, and
        // only if the existing one is too small; e.g. 2 channels and 256 frames of latency need
        // 512 floats.
        int ritardo = b.Mixer.Canali[traccia].Latenza;
        float[]? innesco = null;
        if (b.Innesco[traccia].Length < ritardo * b.Canali[traccia])
            innesco = new float[ritardo * b.Canali[traccia]];
        lock (_lock)
        { if (!ReferenceEquals(_brano, b) || b.Ritardi[traccia] == ritardo) return;
          if (innesco is not null) b.Innesco[traccia] = innesco;
          b.Ritardi[traccia] = ritardo;
          VaiSottoLock(b, b.Posizione);
        }
        _sveglia.Set();
    }

    public void ImpostaInviluppo(int traccia, Inviluppo? inviluppo)
    {   Brano? b;
        lock (_lock) b = _brano;
        if (b is null || traccia < 0 || traccia >= b.Sorgenti.Length) return;
        // The envelope is changed under the Brano's lock, then a jump to the same frame flushes
        // samples already read with the old envelope.
        lock (b) if (b.Sorgenti[traccia] is { } src) src.Inviluppo = inviluppo;
        lock (_lock)
        { if (!ReferenceEquals(_brano, b)) return;
          VaiSottoLock(b, b.Posizione);
        }
        _sveglia.Set();
    }

    internal int Ritardo(int traccia)
    {   lock (_lock) return _brano is { } b && traccia < b.Ritardi.Length ? b.Ritardi[traccia] : 0;
    }

    /// <summary>Ripete la parte del brano tra due istanti; <c>a</c> nullo o non valido la spegne.</summary>
    public void Ripeti(double? da, double? a)
    {
        lock (_lock)
        {   if (_brano is not { } b) return;
            b.RipetiDa = b.RipetiA = -1;
            // A missing bound or a span of 0.01 s or less leaves the loop off. For example, da 1
            // and a 3 at 48000 Hz give frames 48000 to 144000, and a negative da becomes 0.
            if (da is { } i && a is { } f && f - i > 0.01)
            {   b.RipetiDa = (long)Math.Round(Math.Max(0, i) * Frequenza);
                b.RipetiA  = (long)Math.Round(f * Frequenza);
            }
            LimitaRipetizione(b);
            VaiSottoLock(b, b.Posizione);
        }
        _sveglia.Set();
    }

    /// <summary>
    /// Clamps the loop end to Durata and turns the loop off if it is then shorter than one frame,
    /// e.g. a loop that starts past the end.
    /// </summary>
    private static void LimitaRipetizione(Brano b)
    {
        if (b.RipetiA < 0) return;
        b.RipetiA = Math.Min(b.RipetiA, b.Durata);
        if (b.RipetiA - b.RipetiDa < 1) b.RipetiDa = b.RipetiA = -1;
    }

    /// <summary>
    /// Loop bounds in seconds, or null when no loop is set.
    /// </summary>
    public (double, double)? Ripetizione
    {   get { lock (_lock) return _brano is { RipetiA: >= 0 } b
                ? ((double)b.RipetiDa / Frequenza, (double)b.RipetiA / Frequenza) : null; }
    }

    /// <summary>Scarica il brano corrente e chiude le sue tracce.</summary>
    public void Scarica()
    {
        Brano? b;

        // The song is unpublished under _lock, then its sources are closed outside it.
        lock (_lock) { b = _brano; _brano = null; }
        Chiudi(b);
    }

    /// <summary>
    /// Disposes every source of b under b's lock, which waits for any read the reader is doing.
    /// </summary>
    private void Chiudi(Brano? b)
    {
        if (b is null) return;
        lock (b) foreach (var s in b.Sorgenti) s?.Dispose();
    }

    public bool HaBrano { get { lock (_lock) return _brano is not null; } }
    public bool Suona { get { lock (_lock) return _brano?.Suona == true; } }
    public double DurataSecondi { get { lock (_lock) return (double)(_brano?.Durata ?? 0) / Frequenza; } }

    /// <summary>Il punto del brano che si sente ora (che l'uscita ha già suonato).</summary>
    public double PosizioneSecondi
    {
        get { lock (_lock)
        {   if (_brano is not { } b) return 0;
            // While playing, the output latency is subtracted; e.g. frame 48000 at 48000 Hz with
            // 0.05 s of latency reads as 0.95 s.
            double lat = b.Suona ? _uscita.Latenza : 0;
            double s = (double)b.Posizione / Frequenza - lat;
            // Just after wrapping to RipetiDa, the latency subtraction would point before the loop
            // start, so the value is held at RipetiDa.
            if (b.RipetiA >= 0 && b.Posizione >= b.RipetiDa && b.Posizione <= b.RipetiA)
                s = Math.Max(s, (double)b.RipetiDa / Frequenza);
            return Math.Max(0, s);
        } }
    }

    /// <summary>
    /// Vero una sola volta, nell'attimo in cui il brano è suonato fino alla
    /// fine: lì si ferma. Chi chiama prosegua, ripeta o ceda il posto.
    /// </summary>
    public bool ConsumaFine()
    {   lock (_lock)
            if (_brano is not { Finito: true } b) return false;
            else { b.Finito = false; return true; }
    }

    public void Play()
    {
        lock (_lock)
        {   if (_brano is not { } b) return;
            // Play at or past the end restarts from frame 0.
            if (b.Posizione >= b.Durata) VaiSottoLock(b, 0);
            b.Suona = true;
            b.Finito = false;
        }
    }
    /// <summary>
    /// Only stops the callback from consuming audio; rings and positions are kept, so resuming
    /// continues from the same frame.
    /// </summary>
    public void Pausa() { lock (_lock) if (_brano is { } b) b.Suona = false; }

    public void Vai(double secondi)
    {
        lock (_lock)
        {   if (_brano is not { } b) return;
            // Negative seconds become 0, and VaiSottoLock clamps values past the end to Durata.
            VaiSottoLock(b, (long)Math.Round(Math.Max(0, secondi) * Frequenza));
        }
        _sveglia.Set();
    }

    /// <summary>Salta di posizione e svuota gli anelli; va chiamato tenendo il lock.</summary>
    private static void VaiSottoLock(Brano b, long frame)
    {
        // Both positions move together, so the rings emptied here hold nothing stale. Debito and
        // Innescare are reset so every track with latency primes its mixer channel again, and
        // Mixer.Azzera clears the mixer's state.
        frame = Math.Clamp(frame, 0, b.Durata);
        b.Posizione = frame;
        b.Letto = frame;
        b.Generazione++;
        foreach (var a in b.Anelli) a.Svuota();
        for (int i = 0; i < b.Ritardi.Length; i++)
        {   b.Debito[i] = b.Ritardi[i];
            b.Innescare[i] = b.Ritardi[i] > 0;
        }
        b.Mixer.Azzera();
    }

    /// <summary>
    /// Vero quando ogni canale ha già in anticipo metà della capacità del suo anello
    /// di audio da consegnare, o tutto ciò che resta del brano se è meno.
    /// Un brano già terminato non chiede nulla di nuovo, e vale.
    /// </summary>
    internal bool Pronto
    {
        get { lock (_lock)
        {   if (_brano is not { } b) return false;
            long resta = b.Durata - b.Posizione;
            // Available frames minus unpaid debt are compared with half the ring's frames minus
            // the latency, or with what remains of the song if that is less. For example, a stereo
            // ring with Capacita 96000 and no latency needs 24000 frames.
            return Enumerable.Range(0, b.Anelli.Length).All(i => b.Anelli[i].Disponibili / b.Canali[i] - b.Debito[i]
                       >= Math.Min(resta, b.Anelli[i].Capacita / b.Canali[i] / 2 - b.Ritardi[i]));
        } }
    }

    /// <summary>Riempie gli anelli dei canali dalla loro posizione e la fa avanzare.</summary>
    private void Leggi()
    {
        // Buffers reused across iterations. debito and innescare are copies taken under _lock so
        // the read can proceed without holding it.
        float[][] scratch = [];
        int[] debito = [];
        bool[] innescare = [];
        while (!_chiuso)
        {   Brano? b;
            int gen;
            long letto;
            int n;
            lock (_lock)
            {   b = _brano;
                if (b is null) { n = 0; gen = 0; letto = 0; }
                else
                {   gen = b.Generazione;
                    letto = b.Letto;
                    if (debito.Length != b.Ritardi.Length)
                    {   debito = new int[b.Ritardi.Length];
                        innescare = new bool[b.Ritardi.Length];
                    }
                    b.Ritardi.CopyTo(debito, 0);
                    b.Innescare.CopyTo(innescare, 0);
                    // n is how many frames the reader can add this round. It is limited by the
                    // ring with the least free space (less the priming frames for a priming
                    // track), by BloccoDisco, and by the loop end or the song end.
                    long min = long.MaxValue;
                    for (int i = 0; i < b.Anelli.Length; i++)
                        min = Math.Min(min, b.Anelli[i].Spazio / b.Canali[i] - (innescare[i] ? debito[i] : 0));
                    // Before the loop end, reading stops at RipetiA; once past it, or with no
                    // loop, it stops at Durata.
                    long fine = b.RipetiA >= 0 && letto < b.RipetiA ? b.RipetiA : b.Durata;
                    n = (int)Math.Min(Math.Min(min, BloccoDisco), fine - letto);
                }
            }

            // Reads under 512 frames are put off so larger blocks can gather, unless they finish
            // the song or reach the loop end; e.g. 300 free frames with 300 left to the end are
            // read now.
            if (b is null || (n < 512 && (n <= 0 || letto + n < b.Durata && letto + n != b.RipetiA)))
            {   _sveglia.WaitOne(20); continue; }

            // Scratch buffers grow to fit the read and are never smaller than BloccoDisco frames.
            if (scratch.Length != b.Canali.Length)
                scratch = new float[b.Canali.Length][];
            for (int i = 0; i < scratch.Length; i++)
            {   int necessario = (n + (innescare[i] ? debito[i] : 0)) * b.Canali[i];
                if (scratch[i] is null || scratch[i].Length < necessario)
                    scratch[i] = new float[Math.Max(necessario, BloccoDisco * b.Canali[i])];
            }

            bool ok = true;
            // File reads run under the Brano's lock only, so Riempi, which takes _lock, is not
            // held up by I/O.
            lock (b)
                for (int i = 0; i < b.Sorgenti.Length && ok; i++)
                {
                    // A priming read starts at letto and also covers the latency frames; otherwise
                    // the source is read Ritardi frames ahead. The source is repositioned only
                    // when it is not already there, as after a loop wrap or a jump.
                    long posizione = innescare[i] ? letto : letto + debito[i];
                    var dati = scratch[i].AsSpan(0, (n + (innescare[i] ? debito[i] : 0)) * b.Canali[i]);
                    var src = b.Sorgenti[i];
                    // A track without a source contributes silence.
                    if (src is null) { dati.Clear(); continue; }
                    try
                    {
                        if (src.Posizione != posizione) src.Vai(posizione);
                        src.Leggi(dati);
                    }
                    catch (Exception e) when (e is IOException or ObjectDisposedException) { ok = false; }
                }
            if (!ok) { _sveglia.WaitOne(50); continue; }

            lock (_lock)
            {   if (!ReferenceEquals(_brano, b) || b.Generazione != gen || b.Letto != letto) continue;
                for (int i = 0; i < b.Anelli.Length; i++)
                {   b.Anelli[i].Scrivi(scratch[i].AsSpan(0, (n + (innescare[i] ? debito[i] : 0)) * b.Canali[i]));
                    // Priming happens once per jump.
                    if (innescare[i]) b.Innescare[i] = false;
                }
                b.Letto = letto + n;
                // Reaching the loop end wraps the read position back to the loop start.
                if (b.Letto == b.RipetiA) b.Letto = b.RipetiDa;
            }
        }
    }

    /// <summary>Riempie il buffer dell'uscita; gira nel thread a tempo reale, non deve mai aspettare.</summary>
    internal void Riempi(Span<float> stereo)
    {
        // Counts are in frames; stereo holds two floats per frame.
        int richiesti = stereo.Length / 2, scritti = 0;
        bool fatto = false;
        lock (_lock)
        {
            var b = _brano;
            if (b is not null && b.Suona)
            {
                while (scritti < richiesti)
                {
                    // At the song end, playback stops and Finito is raised for ConsumaFine. Inside
                    // the loop, the step instead stops at RipetiA.
                    long mancano = b.Durata - b.Posizione;
                    if (mancano <= 0) { b.Suona = false; b.Finito = true; break; }
                    if (b.RipetiA >= 0 && b.Posizione < b.RipetiA) mancano = b.RipetiA - b.Posizione;
                    // Each step mixes at most Blocco frames, so it fits in _mix.
                    int n = (int)Math.Min(Math.Min(Blocco, richiesti - scritti), mancano);
                    for (int i = 0; i < b.Anelli.Length; i++)
                    {   int debito = b.Debito[i];
                        // Once a track's ring holds its whole debt, those frames are taken out and
                        // given to Mixer.Innesca; until then they are reserved and not mixed.
                        if (debito > 0 && b.Anelli[i].Disponibili / b.Canali[i] >= debito)
                        {   var innesco = b.Innesco[i].AsSpan(0, debito * b.Canali[i]);
                            b.Anelli[i].Leggi(innesco); b.Mixer.Innesca(i, innesco);
                            b.Debito[i] = debito = 0;
                        }
                        // n shrinks to what the least filled ring can give; e.g. with 2048 frames
                        // asked and one ring holding 700 frames beyond its debt, n becomes 700.
                        n = Math.Min(n, b.Anelli[i].Disponibili / b.Canali[i] - debito);
                    }
                    if (n < 0) n = 0;
                    // An underrun ends the step; the rest of the buffer is silenced below and
                    // Posizione does not move.
                    if (n == 0) break;
                    for (int i = 0; i < b.Anelli.Length; i++)
                        b.Anelli[i].Leggi(b.Scratch[i].AsSpan(0, n * b.Canali[i]));
                    b.Mixer.Mixa(b.Scratch, n, _mix);
                    _mix.AsSpan(0, n * 2).CopyTo(stereo.Slice(scritti * 2, n * 2));
                    b.Posizione += n;
                    // The play position wraps at the loop end, just as the reader's position does.
                    if (b.Posizione == b.RipetiA) b.Posizione = b.RipetiDa;
                    scritti += n;
                    fatto = true;
                }
            }
        }
        // Whatever was not written, whether from pause, no song, the end or an underrun, becomes
        // silence.
        stereo.Slice(scritti * 2).Clear();
        // Wakes the reader to refill the space just freed.
        if (fatto) _sveglia.Set();
    }

    public void Dispose()
    {
        // The output is disposed first. The reader is then told to stop, woken and given up to 500
        // ms to exit, and finally the song's sources are closed.
        _uscita.Dispose();
        _chiuso = true;
        _sveglia.Set();
        _lettore?.Join(500);
        _lettore = null;
        Scarica();
    }
}
