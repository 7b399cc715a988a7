using CommunityToolkit.Mvvm.ComponentModel;
using SELVIMEX.Core.Audio;
using SELVIMEX.Core.I18n;
using SELVIMEX.Core.Karaoke;
using SELVIMEX.Core.Progetti;
using SELVIMEX.Core.Registrazioni;

namespace SELVIMEX.App.ViewModels;

/// <summary>
/// Tutto ciò che il karaoke aggiunge a un progetto: il testo del brano, la melodia e
/// l'intonazione di ogni voce.
/// </summary>
public sealed class GestoreKaraoke
{
    private ArchivioIntonazione _archivio;
    private GestoreEffetti _effetti;
    private readonly Action<string?> _modificato;

    private readonly object _lock = new();
    private readonly Dictionary<string, Task<CurvaIntonazione>> _curve = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _curveArrivate = new(StringComparer.OrdinalIgnoreCase);

    private Progetto? _progetto;
    private CartellaRegistrazione? _registrazione;
    private Func<TracciaProgetto, string?> _leggibile = _ => null;

    private CancellationTokenSource? _annulla;
    private Task<(BranoKaraoke?, string?)>? _caricamento;
    private string? _percorsoCaricato;

    private Dictionary<(int Numero, TracciaProgetto), VotoRiga>? _voti;
    private int _analisiPronte;

    public GestoreKaraoke(ArchivioIntonazione archivio, GestoreEffetti effetti, Action<string?> modificato)
    {
        _archivio = archivio;
        _effetti = effetti;
        _modificato = modificato;
    }

    /// <summary>Il testo, la melodia o l'intonazione sono cambiati: le schiere si rifanno.</summary>
    public event Action? Cambiati;

    /// <summary>Cresce a ogni cosa che si rifà.</summary>
    public int Versione { get; private set; }

    public Progetto? Progetto => _progetto;
    public BranoKaraoke? Brano { get; private set; }
    public BranoNelTempo? NelTempo { get; private set; }

    public bool InCaricamento => _caricamento is { IsCompleted: false };

    /// <summary>Perché il brano non è caricato, se il caricamento è finito male.</summary>
    public string? Errore { get; private set; }

    public bool HaTesto => NelTempo?.Righe is { Count: > 0 };

    /// <summary>Il brano ha una melodia su cui misurare le voci.</summary>
    public bool HaMelodia => NelTempo?.Note is { Count: > 0 };

    /// <summary>Un brano con due o più voci scritte.</summary>
    public bool Duetto => Brano?.NumeroVoci > 1;

    /// <summary>
    /// Il testo è affidabile solo se la registrazione ha una mappa del tempo e il brano è
    /// il suo, non uno scelto a mano.
    /// </summary>
    public bool TestoAffidabile =>
        HaTesto && (_registrazione?.Descrizione?.MappaDelTempo?.Count ?? 0) > 0 && _progetto?.Brano is null;

    /// <summary>Il percorso del brano: quello scelto nel progetto, o quello della registrazione.</summary>
    public string? PercorsoBrano =>
        _progetto?.Brano ?? _registrazione?.Descrizione?.Brano?.Percorso;

    /// <summary>Il file del brano se esiste, altrimenti quello della base.</summary>
    public string? FileDaAprire
    {
        get
        {
            var p = PercorsoBrano;
            // If the song's file is gone, the backing track is opened instead, which may itself be
            // null.
            if (p is not null && File.Exists(p)) return p;
            return _registrazione?.Base?.Percorso;
        }
    }

    /// <summary>Le tracce che si cantano.</summary>
    public IReadOnlyList<TracciaProgetto> Voci =>
        _progetto?.Tracce.Where(t => t.Tipo == "voce").ToList() ?? [];

    private TracciaProgetto? Base => _progetto?.Tracce.FirstOrDefault(t => t.Tipo == "base");

    // ---------------------------------------------------------------------
    // Il caricamento
    // ---------------------------------------------------------------------

    /// <summary>
    /// Collega il testo e la melodia al progetto aperto, con l'analisi di ogni sua voce.
    /// </summary>
    public void Carica(Progetto progetto, CartellaRegistrazione? registrazione,
        Func<TracciaProgetto, string?> leggibile)
    {
        Scarica();
        _progetto = progetto;
        _registrazione = registrazione;
        _leggibile = leggibile;
        _annulla = new CancellationTokenSource();

        foreach (var t in Voci) CalcolaCurva(t);

        CaricaBrano();
    }

    private void CalcolaCurva(TracciaProgetto t)
    {
        // Without an active token (no project loaded) or without a readable WAV for the track, any
        // previous curve for that file is left in place.
        if (_annulla is null || _leggibile(t) is not { } wav) return;
        var token = _annulla.Token;
        lock (_lock)
        {
            _curveArrivate.Remove(t.File);
            // A new task replaces the entry for the same file. The old one keeps running, but only
            // the latest task is ever read back.
            _curve[t.File] = Task.Run(() =>
            {
                // Read errors become a null curve, so the task still completes successfully and
                // Curva returns null. Cancellation instead leaves the task cancelled, and Curva
                // also reports null for it.
                try { return _archivio.Ottieni(wav, token); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException)
                { return null; }
            }, token);
        }
    }

    /// <summary>Ricalcola la curva di intonazione della voce.</summary>
    public void Rianalizza(TracciaProgetto t)
    {
        CalcolaCurva(t);
        _voti = null;
        Cambiati?.Invoke();
    }

    /// <summary>Chiude il progetto e annulla i calcoli in corso.</summary>
    public void Scarica()
    {
        // Cancels every curve calculation started under this source; a new source is created only
        // by Carica.
        _annulla?.Cancel();
        _annulla = null;
        lock (_lock) { _curve.Clear(); _curveArrivate.Clear(); }
        _caricamento = null;
        _percorsoCaricato = null;
        _progetto = null;
        _registrazione = null;
        Brano = null;
        NelTempo = null;
        Errore = null;
        _voti = null;
        _analisiPronte = 0;
        // Versione also grows when the project is closed, so anything built for the previous
        // project counts as stale.
        Versione++;
    }

    /// <summary>Legge il brano in sottofondo, se il percorso è cambiato.</summary>
    private void CaricaBrano()
    {
        var percorso = PercorsoBrano;
        // A reload is skipped only when the path is unchanged and something is already pending or
        // settled (a load in flight, a song, or an error). With a null path and nothing loaded, it
        // falls through and clears the state again.
        if (percorso == _percorsoCaricato && (_caricamento is not null || Brano is not null || Errore is not null))
            return;
        _percorsoCaricato = percorso;

        Brano = null;
        NelTempo = null;
        Errore = null;
        _voti = null;

        if (string.IsNullOrWhiteSpace(percorso))
        {
            _caricamento = null;
            Rifatto();
            return;
        }
        var durata = _registrazione?.Descrizione?.Brano?.DurataMs ?? 0;
        _caricamento = Task.Run<(BranoKaraoke?, string?)>(() =>
        {
            if (!File.Exists(percorso)) return (null, L.T("Il file del brano non si trova: {0}", percorso));
            try { return (BranoKaraoke.Carica(percorso, durata), null); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
                or NotSupportedException or ArgumentException or IndexOutOfRangeException or OverflowException)
            { return (null, L.T("Impossibile leggere il brano {0}: {1}", Path.GetFileName(percorso), ex.Message)); }
        });
        Rifatto();
    }

    /// <summary>
    /// Raccoglie i lavori finiti in sottofondo: qui si aspetta, non si calcola.
    /// </summary>
    public void Tick()
    {
        if (_progetto is null) return;
        var lavoro = false;

        // The result is collected here, on the caller's thread, rather than inside the task, so
        // Brano, Errore and NelTempo are only written from here. A faulted or cancelled task gets
        // a generic message, not the exception text.
        if (_caricamento is { IsCompleted: true } cc)
        {
            _caricamento = null;
            if (!cc.IsCompletedSuccessfully)
            {
                Brano = null;
                Errore = L.T("Impossibile leggere il brano.");
            }
            else (Brano, Errore) = cc.Result;
            RifaiNelTempo();
            lavoro = true;
        }
        List<string> arrivate;
        lock (_lock)
            arrivate = [.. _curve.Where(x => x.Value.IsCompleted).Where(x => _curveArrivate.Add(x.Key)).Select(x => x.Key)];
        if (arrivate.Count > 0) { _voti = null; lavoro = true; }

        // The effects analyses are produced elsewhere, so the only way to notice one is by
        // counting how many are ready on each tick; any change in the count throws away the
        // scores.
        var pronte = Voci.Count(t => _effetti.Analisi(t) is not null);
        if (pronte != _analisiPronte) { _analisiPronte = pronte; _voti = null; lavoro = true; }

        if (lavoro) Cambiati?.Invoke();
    }

    /// <summary>Rimette il brano nel tempo della registrazione, con la sua melodia.</summary>
    private void RifaiNelTempo()
    {
        NelTempo = Brano is null || _progetto is null ? null
            : BranoNelTempo.Crea(Brano, MappaBrano.Da(_progetto.Brano is not null ? null : _registrazione?.Descrizione), _progetto.TonalitaBrano,
                _progetto.CanaleMelodia);
        Rifatto();
    }

    private void Rifatto()
    {
        _voti = null;
        Versione++;
        // Every rebuild also notifies the effects, since they depend on the lyric intervals.
        _effetti.TestoCambiato();
        Cambiati?.Invoke();
    }

    // ---------------------------------------------------------------------
    // Le scelte
    // ---------------------------------------------------------------------

    /// <summary>Rilegge il brano se il percorso è cambiato, altrimenti lo rimette nel tempo.</summary>
    public void Rileggi()
    {
        if (_progetto is null) return;
        if (PercorsoBrano != _percorsoCaricato) CaricaBrano();
        else RifaiNelTempo();
    }

    /// <summary>Sceglie a mano il file del brano e lo salva nel progetto.</summary>
    public void ScegliBrano(string percorso)
    {
        if (_progetto is null) return;
        _progetto.Brano = percorso;
        _modificato(null);
        CaricaBrano();
    }

    /// <summary>Torna al brano della registrazione, togliendo quello scelto a mano.</summary>
    public void BranoDelPlayer()
    {
        if (_progetto?.Brano is null) return;
        _progetto.Brano = null;
        _modificato(null);
        CaricaBrano();
    }

    public bool HaBranoScelto => _progetto?.Brano is not null;

    /// <summary>Salva nel progetto il canale da cui si prende la melodia.</summary>
    public void ImpostaCanaleMelodia(int? canale)
    {
        if (_progetto is null || _progetto.CanaleMelodia == canale) return;
        _progetto.CanaleMelodia = canale;
        _modificato(null);
        RifaiNelTempo();
    }

    /// <summary>Il riassunto della barra dei comandi: il brano, con quanto si è trovato dentro.</summary>
    public string Descrizione
    {
        get
        {
            if (_progetto is null) return "";
            if (InCaricamento) return L.T("Lettura del brano…");
            if (Errore is not null) return Errore;
            if (PercorsoBrano is null) return L.T("Non si sa che brano si cantava: scegli il suo file per vedere testo e melodia.");
            if (Brano is null) return "";

            var nome = Path.GetFileName(Brano.Percorso);
            if (!HaTesto) return L.T("{0}: il brano non ha un testo sincronizzato.", nome);

            var r = L.T("{0}: {1} righe", nome, NelTempo!.Righe.Count);
            // The melody channel is shown counting from 1; CanaleMelodia and CanaleMelodiaAuto
            // count from 0.
            if (Brano.EMidi)
                r += " · " + (HaMelodia
                    ? L.T("melodia dal canale {0}", (_progetto.CanaleMelodia ?? Brano.CanaleMelodiaAuto ?? 0) + 1)
                    : L.T("senza melodia"));
            if (Duetto) r += " · " + L.T("duetto a {0} voci", Brano.NumeroVoci);
            return r;
        }
    }

    /// <summary>
    /// Il nome di chi canta la traccia secondo la registrazione, o il nome della traccia.
    /// </summary>
    private string Cantante(TracciaProgetto t) => _registrazione?.Descrizione?.Traccia(t.File)?.Cantante is { Length: > 0 } n ? n : t.Nome;

    /// <summary>
    /// Le voci del brano che questa traccia canta, una per bit. Fuori dai duetti la traccia
    /// le canta tutte, a meno che non sia stata esclusa a mano.
    /// </summary>
    public int VociDi(TracciaProgetto t)
    {
        // 255 sets all eight voice bits. A track excluded by hand (VociTesto 0) sings nothing; any
        // other value means it sings every line.
        if (!Duetto) return t.VociTesto is 0 ? 0 : SELVIMEX.Core.Karaoke.Duetto.Tutte;
        // An index of -1, meaning the track is not among the voices, is clamped to 0.
        var numero = Voci.ToList().IndexOf(t);
        return SELVIMEX.Core.Karaoke.Duetto.Voci(t, Math.Max(0, numero), Cantante(t), Brano);
    }

    public void ImpostaVoci(TracciaProgetto t, int? voci)
    {
        if (t.VociTesto == voci) return;
        t.VociTesto = voci;
        _modificato(null);
        Rifatto();
    }

    /// <summary>La traccia che porta la voce <paramref name="numero"/>, o nessuna.</summary>
    public TracciaProgetto? TracciaDellaVoce(int numero) =>
        Voci.FirstOrDefault(t => (VociDi(t) & (1 << (numero - 1))) != 0);

    /// <summary>
    /// Il colore del cantante a questa riga. Una riga cantata da più voci insieme non ha
    /// un colore proprio.
    /// </summary>
    public string? ColoreDi(RigaNelTempo r)
    {
        // (v & (v - 1)) != 0 is true when more than one bit is set. For example, 0b0110 & 0b0101 =
        // 0b0100, so a shared line gets no colour.
        if (!Duetto || r.Voci == 0 || (r.Voci & (r.Voci - 1)) != 0) return null;
        // The single set bit gives the voice number: for 0b0100 the trailing-zero count is 2, so
        // it is voice 3.
        return TracciaDellaVoce(System.Numerics.BitOperations.TrailingZeroCount(r.Voci) + 1)?.Colore;
    }

    /// <summary>
    /// Dove il testo dice che si canta, nel tempo del file di questa traccia.
    /// <c>null</c> quando non c'è testo o non è una voce.
    /// </summary>
    public IReadOnlyList<(double Inizio, double Fine)>? IntervalliTesto(TracciaProgetto t)
    {
        if (!HaTesto || t.Tipo != "voce") return null;
        return NelTempo!.IntervalliNelFile(VociDi(t), t.Spostamento);
    }

    // ---------------------------------------------------------------------
    // Voti
    // ---------------------------------------------------------------------

    /// <summary>La curva della voce, o null: non è ancora pronta, oppure non è calcolabile.</summary>
    public CurvaIntonazione? Curva(TracciaProgetto t)
    {
        lock (_lock) return _curve.TryGetValue(t.File, out var tk) && tk.IsCompletedSuccessfully ? tk.Result : null;
    }

    public bool InAnalisi(TracciaProgetto t)
    {
        lock (_lock) return _curve.TryGetValue(t.File, out var tk) && !tk.IsCompleted;
    }

    public VotoRiga? Voto(RigaNelTempo riga, TracciaProgetto t)
    {
        CalcolaVoti();
        // _voti is never null after CalcolaVoti. A pair with no score (no analysis, or the line is
        // not sung by this track) gives null.
        return _voti!.GetValueOrDefault((riga.Numero, t));
    }

    /// <summary>Il voto complessivo della traccia: la media dei voti delle righe pesata per durata.</summary>
    public int? Totale(TracciaProgetto t)
    {
        if (NelTempo is null) return null;
        double somma = 0, dur = 0;
        foreach (var riga in NelTempo.Righe)
        {
            var v = Voto(riga, t)?.Voto;
            if (v is null) continue;
            // Each line weighs by its length. Scores of 80 over 2 s and 50 over 1 s give (160 +
            // 50) / 3 = 70.
            somma += v.Value * (riga.Fine - riga.Inizio);
            dur += riga.Fine - riga.Inizio;
        }
        // With no scored line the total is null rather than 0.
        return dur > 0 ? (int)Math.Round(somma / dur) : null;
    }

    private void CalcolaVoti()
    {
        // Scores are built lazily, all in one pass, and kept until something sets _voti back to
        // null.
        if (_voti is not null) return;
        _voti = [];
        if (NelTempo is null) return;
        foreach (var t in Voci)
        {
            if (_effetti.Analisi(t) is not { } a) continue;
            var cantante = new VoceDaValutare(a, Curva(t), t.Spostamento);
            var voci = VociDi(t);
            foreach (var riga in NelTempo.Righe)
                if (riga.CantataDa(voci))
                    _voti[(riga.Numero, t)] = Pagella.Valuta(riga, NelTempo, cantante);
        }
    }

    // ---------------------------------------------------------------------

    /// <summary>
    /// Ogni voce già registrata viene misurata contro la base e messa a tempo.
    /// </summary>
    public async Task<IReadOnlyList<EsitoAllineamento>> Allinea(CancellationToken annulla = default)
    {
        // Returns an empty list, touching nothing, when there is no project, no backing track or
        // the backing track has no readable file. Voices without a readable file are left out, so
        // each entry in misure lines up by index with voci.
        if (_progetto is not { } progetto || Base is not { } b || _leggibile(b) is not { } baseWav) return [];
        var voci = Voci.Where(t => _leggibile(t) is not null).Select(t => (Traccia: t, Wav: _leggibile(t)!)).ToList();
        var misure = await Task.Run(() => voci.Select(v =>
        {
            try { return Latenza.Misura(v.Wav, baseWav, annulla); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException)
            { return null; }
        }).ToList(), annulla);
        // The project may have been closed or swapped during the measure; in that case the offsets
        // are not applied.
        if (_progetto != progetto) return [];

        var esiti = new List<EsitoAllineamento>();
        for (var i = 0; i < voci.Count; i++)
        {
            var (t, m) = (voci[i].Traccia, misure[i]);
            double mossa = 0;
            // La misura comprende lo spostamento già salvato: si corregge solo la differenza.
            if (m is { Sicura: true })
            {
                // The measured delay already includes the saved offset. For example, a delay of
                // 0.05 with an offset of -0.03 gives a move of -0.02.
                mossa = -m.Ritardo - t.Spostamento;
                // Moves under 2 ms are ignored, so that measurement noise does not mark the
                // project as modified.
                if (Math.Abs(mossa) < 0.002) mossa = 0;
                else Montaggio.SpostaAudio(t, mossa);
            }
            esiti.Add(new EsitoAllineamento(t, m, mossa));
        }
        if (esiti.Any(e => e.Spostata != 0)) { _modificato(null); Rifatto(); }
        return esiti;
    }

    /// <summary>Il mix automatico del progetto, secondo lo stile scelto.</summary>
    public async Task<bool> AutoMix(StileMix stile)
    {
        if (_progetto is not { } p) return false;
        var tracce = p.Tracce.Where(t => t.Tipo != "completo").ToList();
        var analisi = await Task.Run(() => tracce.ToDictionary(t => t, t => _effetti.AnalisiPerEsportare(t.File)));
        // The project may have been closed or swapped during the await; in that case the analyses
        // belong to another project and are not applied.
        if (_progetto != p) return false;

        if (!SELVIMEX.Core.Karaoke.AutoMix.Applica(p, t => analisi.GetValueOrDefault(t), stile)) return false;
        _modificato(null);
        return true;
    }
}
