using System.Runtime.CompilerServices;
using SELVIMEX.Audio;
using SELVIMEX.Core.Audio;
using SELVIMEX.Core.Effetti;
using SELVIMEX.Core.I18n;
using SELVIMEX.Core.Progetti;
using SELVIMEX.Core.Registrazioni;
using SELVIMEX.Core.Settings;

namespace SELVIMEX.App.ViewModels;

// Il lavoro sugli effetti di un progetto aperto. Ogni traccia analizza la
// propria voce su un thread in background; quando l'analisi e' pronta gli
// effetti vengono consegnati al motore e al mixer, anche se la finestra degli
// effetti e' chiusa.
public sealed class GestoreEffetti
{
    private AppSettings _settings;
    private Action _salvaImpostazioni;
    private ArchivioAnalisi _archivio;

    // Per il titolo: il progetto ha cambiato qualcosa, va salvato.
    private Action<string?> _modificato;

    // Un riconoscimento alla volta: il risultato arriva in una Task, l'interfaccia
    // lo viene a prendere quando e' pronto, senza aspettare.
    private readonly object _lock = new();
    private readonly Dictionary<string, Task<AnalisiVoce?>> _analisi = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _applicate = new(StringComparer.OrdinalIgnoreCase);

    public event Action? Cambiati;

    // Per i contenuti del progetto, non per le rotelle: un componente ridisegna
    // solo l'automazione.
    public event Action? InviluppoCambiato;

    // Cosa e' stato portato al motore per ogni traccia: l'inviluppo dice la
    // sua impronta, cosi' chi chiama l'aggiornamento tutte le volte puo'
    // aspettare di veder cambiare la risposta.
    private readonly Dictionary<TracciaProgetto, string> _inviluppiPortati = new();
    private readonly Dictionary<TracciaProgetto, Inviluppo> _inviluppi = new();

    public Inviluppo? InviluppoDi(TracciaProgetto t) => _inviluppi.GetValueOrDefault(t);

    private readonly HashSet<TracciaProgetto> _inviluppiDaPortare = new();

    // Il cursore non sta fermo fra una briciola di testo e l'altra.
    public static readonly TimeSpan RitardoInviluppo = TimeSpan.FromMilliseconds(200);
    private DateTime _ultimaPulizia = DateTime.MinValue;
    private Progetto? _progetto;
    private CartellaRegistrazione? _registrazione;
    private Riproduttore? _motore;
    private Mixer? _mixer;
    private CancellationTokenSource? _annulla;

    // Risolve il percorso del WAV di una traccia: se ne fa carico chi apre.
    private Func<TracciaProgetto, string?> _leggibile = _ => null;

    public GestoreEffetti(AppSettings settings, Action salvaImpostazioni, ArchivioAnalisi archivio, Action<string?> modificato)
    {
        _settings = settings;
        _salvaImpostazioni = salvaImpostazioni;
        _archivio = archivio;
        _modificato = modificato;
    }

    public Progetto? Progetto => _progetto;

    public IReadOnlyList<TracciaProgetto> Voci =>
        _progetto?.Tracce.Where(t => t.Tipo == "voce").ToList() ?? [];

    private TracciaProgetto? Base => _progetto?.Tracce.FirstOrDefault(t => t.Tipo == "base");

    public void Carica(Progetto progetto, CartellaRegistrazione? registrazione, Riproduttore? motore, Mixer? mixer, Func<TracciaProgetto, string?> leggibile)
    {
        Scarica();
        _progetto = progetto;
        _registrazione = registrazione;
        _motore = motore;
        _mixer = mixer;
        _leggibile = leggibile;
        _annulla = new CancellationTokenSource();

        // Si analizza ogni traccia tranne il completo; le voci ricevono subito i loro effetti.
        foreach (var t in progetto.Tracce)
            if (t.Tipo != "completo")
                Analizza(t);
        foreach (var t in Voci)
            Porta(t);
    }

    // Quando il file di una traccia e' leggibile si avvia, in background,
    // il riconoscimento; il risultato precedente viene sostituito.
    // Un file corrotto, un disco protetto o una cartella cancellata danno
    // semplicemente nessuna analisi.
    private void Analizza(TracciaProgetto t)
    {
        // Both the cancellation source and the path are required: after Scarica or before Carica
        // nothing is started, and a track with no readable WAV keeps its previous task.
        if (_annulla is null || _leggibile(t) is not { } wav) return;
        var token = _annulla.Token;
        lock (_lock)
        {
            // Removing the file from _applicate before swapping the task lets Tick apply the new
            // result even though the previous one was already applied.
            _applicate.Remove(t.File);
            // The task is keyed by file name, ignoring case, so two tracks sharing a file share
            // one analysis.
            _analisi[t.File] = Task.Run<AnalisiVoce?>(() =>
            {
                try { return _archivio.Ottieni(wav, token); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException)
                { return null; }
            }, token);
        }
    }

    // L'ascolto e' stato cambiato a mano: si parte da capo.
    public void Rianalizza(TracciaProgetto t)
    {
        _inviluppiPortati.Remove(t);
        Analizza(t);
        Cambiati?.Invoke();
    }

    public void Scarica()
    {
        _annulla?.Cancel();
        _annulla = null;
        lock (_lock) { _analisi.Clear(); _applicate.Clear(); }
        _inviluppiPortati.Clear();
        _inviluppi.Clear();
        _inviluppiDaPortare.Clear();

        _progetto = null;
        _registrazione = null;
        _motore = null;
        _mixer = null;
        _leggibile = _ => null;
    }

    public AnalisiVoce? Analisi(TracciaProgetto t)
    {
        lock (_lock)
            return _analisi.TryGetValue(t.File, out var tc) && tc.IsCompletedSuccessfully ? tc.Result : null;
    }

    public bool InAnalisi(TracciaProgetto t)
    {
        lock (_lock)
            return _analisi.TryGetValue(t.File, out var tc) && !tc.IsCompleted;
    }

    // Per esportare la libreria l'analisi puo' ancora essere in corso: si aspetta.
    public AnalisiVoce? AnalisiPerEsportare(string file)
    {
        Task<AnalisiVoce?>? tc;
        lock (_lock) _analisi.TryGetValue(file, out tc);
        // This blocks the caller until the analysis ends; cancellation gives null, while other
        // failures escape from the task.
        try { return tc?.GetAwaiter().GetResult(); }
        catch (OperationCanceledException) { return null; }
    }

    // Il timer chiede se ci sono nuovi risultati: fa partire gli effetti appena arrivano.
    public void Tick()
    {
        var p = _progetto;
        if (p is null) return;
        var cambiamenti = false;
        List<string> arrivate;
        lock (_lock)
            // ContinueWith non serve: il timer guarda di continuo.
            arrivate = _analisi.Where(a => a.Value.IsCompleted && _applicate.Add(a.Key)).Select(a => a.Key).ToList();
        foreach (var file in arrivate)
        {
            cambiamenti = true;
            // Un brano puo' comparire due volte nel progetto: ogni copia ha un
            // motore e può avere correzioni, livello e inviluppo diversi.
            foreach (var t in p.Tracce.Where(t => string.Equals(t.File, file, StringComparison.OrdinalIgnoreCase)))
            {
                if (t.Tipo == "voce") Porta(t);
                if (t.Tipo == "base")
                    foreach (var v in Voci.Where(v => v.Effetti?.Pulizia.LivellamentoDb > 0)) PortaInviluppo(v);
            }
        }
        // Anche senza nuovi risultati: basta una briciola di testo negli ultimi
        // momenti per cambiare il fuori canto.
        if (_inviluppiDaPortare.Count > 0 && DateTime.UtcNow - _ultimaPulizia >= RitardoInviluppo)
            PortaInviluppiInAttesa();
        if (cambiamenti) Cambiati?.Invoke();
    }

    // Il testo si scrive piano: al mixer si aspetta che sia fermo da un po'.
    public void PortaInviluppiInAttesa()
    {
        foreach (var t in _inviluppiDaPortare.ToList()) PortaInviluppo(t);
        _inviluppiDaPortare.Clear();
    }

    // Effetti e soglia di rumore vanno al motore e al mixer, ognuno
    // sull'indice della sua traccia.
    private void Porta(TracciaProgetto t)
    {
        // Engine and mixer are addressed by the track's position in the project, so the index must
        // be taken from the current track list.
        var i = _progetto?.Tracce.IndexOf(t) ?? -1;
        if (i < 0) return;
        // The mixer may have fewer channels than the project has tracks; higher indices get no
        // noise profile.
        if (_mixer is not null && i < _mixer.Canali.Count)
            _mixer.ImpostaProfilo(i, Analisi(t)?.Rumore);
        // Only voice tracks carry effects to the engine; other types are cleared with null.
        _motore?.ImpostaEffetti(i, t.Tipo == "voce" ? t.Effetti : null);
        PortaInviluppo(t);
    }

    private void PortaInviluppo(TracciaProgetto t)
    {
        var i = _progetto?.Tracce.IndexOf(t) ?? -1;
        if (i < 0) return;

        var effetti = t.Effetti;
        Inviluppo? inviluppo = null;
        var chiave = "";
        if (effetti is { Attivi: true } && effetti.Pulizia.UsaInviluppo)
            if (Analisi(t) is { } analisi)
            {
                // The backing analysis is used only when levelling is on; if the backing is
                // missing or not yet analysed, null is passed.
                var analisiBase = effetti.Pulizia.LivellamentoDb > 0 ? Base is { } b ? Analisi(b) : null : null;
                var testo = effetti.Pulizia.FuoriDalTestoDb > 0 ? Testo?.Invoke(t) : null;
                inviluppo = Inviluppo.Calcola(analisi, effetti.Pulizia, analisiBase, testo);
                // The key holds every input of the curve: the four thresholds, which backing
                // analysis was used (0 when none), and the lyrics version, or -1 when lyrics are
                // not used. Example: "6|0|3|0|0|-1" for a track with no backing to level against
                // and no lyrics.
                chiave = $"{effetti.Pulizia.FuoriDalCantoDb}|{effetti.Pulizia.RespiriDb}|{effetti.Pulizia.LivellamentoDb}|{(analisiBase is not null ? RuntimeHelpers.GetHashCode(analisiBase) : 0)}|{effetti.Pulizia.FuoriDalTestoDb}|{(testo is not null ? VersioneTesto?.Invoke() ?? 0 : -1)}";
            }

        // Chi regola dalla finestra ridisegna l'automazione a ogni ritocco: il
        // motore riceve la curva solo quando cambia davvero.
        if (_inviluppiPortati.TryGetValue(t, out var gia) ? gia == chiave : chiave == "") return;
        _inviluppiPortati[t] = chiave;
        _motore?.ImpostaInviluppo(i, inviluppo);
        // _inviluppi mirrors what the engine now holds, so InviluppoDi returns null once the curve
        // has been removed.
        if (inviluppo is null) _inviluppi.Remove(t); else _inviluppi[t] = inviluppo;
        InviluppoCambiato?.Invoke();
    }

    /// <summary>
    /// The effects are created on first use with the "none" preset and stored on the track, so
    /// later calls return the same object.
    /// </summary>
    public EffettiTraccia Effetti(TracciaProgetto t) => t.Effetti ??= new EffettiTraccia { Preset = "none", Voce = Regolazioni("none", t) };

    public void Cambiato(TracciaProgetto t, string? unione, bool pulizia = false)
    {
        var i = _progetto?.Tracce.IndexOf(t) ?? -1;
        if (i >= 0)
        {
            if (_mixer is not null && i < _mixer.Canali.Count)
                _mixer.ImpostaProfilo(i, Analisi(t)?.Rumore);
            _motore?.ImpostaEffetti(i, t.Effetti);
        }
        if (pulizia)
        {
            // Envelope changes are deferred to Tick, and the timestamp restarts the 200 ms wait.
            _inviluppiDaPortare.Add(t);
            _ultimaPulizia = DateTime.UtcNow;
        }
        _modificato(unione);
        Cambiati?.Invoke();
    }

    // Accende o spegne gli effetti di una voce; anche l'inviluppo va rifatto.
    public void ImpostaAttivi(TracciaProgetto t, bool attivi)
    {
        var e = Effetti(t);
        // Setting the same state again does nothing: no envelope work and no change notice.
        if (e.Attivi == attivi) return;
        e.Attivi = attivi;
        Cambiato(t, null, pulizia: true);
    }

    // Residuo vocale, per traccia.
    // Non passa da Cambiato: cambia solo il suono, niente annulla/impostazioni/titolo.
    public bool Residuo(TracciaProgetto t)
    {
        var i = _progetto?.Tracce.IndexOf(t) ?? -1;
        return _mixer is not null && i >= 0 && i < _mixer.Canali.Count && _mixer.Canali[i].Residuo;
    }
    public void ImpostaResiduo(TracciaProgetto t, bool residuo)
    {
        var i = _progetto?.Tracce.IndexOf(t) ?? -1;
        if (_mixer is not null && i >= 0 && i < _mixer.Canali.Count)
            _mixer.ImpostaResiduo(i, residuo);
    }

    // Un preset lineare prende le proprie regolazioni; un preset in studio
    // accende l'ambiente del progetto.
    public void ApplicaPreset(TracciaProgetto t, string id)
    {
        var voce = Regolazioni(id, t);
        // An unknown id, or a room preset this file does not have, leaves the effects unchanged.
        if (voce is null) return;
        var e = Effetti(t);
        e.Voce = voce;
        e.Preset = id;
        e.Attivi = true;
        // The shared reverb is only switched on here, never off; a reverb already active keeps its
        // settings.
        if (PresetVoce.Trova(id)?.Studio is true && _progetto?.Riverbero is { Attivo: false } r)
        {
            r.Attivo = true;
            _mixer?.ImpostaRiverbero(_progetto.Riverbero);
        }
        Cambiato(t, null, pulizia: true);
    }

    // La pulizia si aggiorna nello stesso istante in cui si muove il controllo,
    // con i valori riportati nei limiti.
    public void CambiaPulizia(TracciaProgetto t, Action<PuliziaVoce> cambia, string? unione = null)
    {
        var e = Effetti(t);
        cambia(e.Pulizia);
        // Values are clamped into range after the caller's change and before they reach the
        // engine.
        e.Pulizia.Normalize();
        Cambiato(t, unione, pulizia: true);
    }

    public void CambiaIntonazione(TracciaProgetto t, Action<CorrezioneIntonazione> cambia, string? unione = null)
    {
        var e = Effetti(t);
        cambia(e.Intonazione);
        e.Intonazione.Normalize();
        // Pitch correction does not touch the engine or the envelope, so Cambiato is not used.
        _modificato(unione);
        Cambiati?.Invoke();
    }

    // Gli effetti di una voce vanno a tutte le altre; il preset della stanza
    // resta solo dove la registrazione lo prevede.
    public void CopiaSuTutte(TracciaProgetto da)
    {
        if (da.Effetti is not { } sorgente) return;
        foreach (var v in Voci.Where(v => v != da))
        {
            v.Effetti = sorgente.Copia();
            // The room preset is per file; where the recording has no description for a target,
            // its preset name is cleared while the copied settings stay.
            if (sorgente.Preset == "room" && !ComeInSala.Disponibile(_registrazione?.Descrizione, v.File))
                v.Effetti.Preset = "";
            // Voci comes from the loaded project, so _progetto is set whenever this loop runs.
            var i = _progetto!.Tracce.IndexOf(v);
            _motore?.ImpostaEffetti(i, v.Effetti);
            _inviluppiDaPortare.Add(v);
        }
        _ultimaPulizia = DateTime.UtcNow;
        _modificato(null);
        Cambiati?.Invoke();
    }

    public void RiverberoCambiato(string? unione)
    {
        if (_progetto is null) return;
        _mixer?.ImpostaRiverbero(_progetto.Riverbero);
        _modificato(unione);
        Cambiati?.Invoke();
    }

    // Mandata di una voce: il mixer legge MandataDb e il titolo si sporca.
    public void MandataCambiata(TracciaProgetto t, string? unione)
    {
        var i = _progetto?.Tracce.IndexOf(t) ?? -1;
        if (_mixer is not null && i >= 0 && i < _mixer.Canali.Count)
            _mixer.Canali[i].MandataDb = t.MandataDb;
        _modificato(unione);
        Cambiati?.Invoke();
    }

    public Func<TracciaProgetto, IReadOnlyList<(double Tempo, double Durata)>?>? Testo { get; set; }
    public Func<int>? VersioneTesto { get; set; }

    public void TestoCambiato()
    {
        foreach (var v in Voci.Where(v => v.Effetti?.Pulizia.FuoriDalTestoDb > 0)) PortaInviluppo(v);
    }

    public void Rileggi()
    {
        if (_progetto is null) return;
        foreach (var t in Voci) Porta(t);
        _mixer?.ImpostaRiverbero(_progetto.Riverbero);
        Cambiati?.Invoke();
    }

    // Se la registrazione descrive gli effetti usati per un brano, il preset
    // della stanza c'è.
    public bool InSalaDisponibile(TracciaProgetto t) =>
        ComeInSala.Disponibile(_registrazione?.Descrizione, t.File);

    public bool InSalaPerQualcuna => Voci.Any(InSalaDisponibile);

    // I preset per questa voce: prima quelli salvati dall'utente, poi quello
    // della stanza se c'e', poi quelli di serie.
    public IReadOnlyList<SceltaPreset> ElencoPreset(TracciaProgetto? t)
    {
        var l = _settings.PresetVoce.OrderBy(p => p.Nome, StringComparer.CurrentCultureIgnoreCase)
            .Select(p => new SceltaPreset($"user:{p.Nome}", p.Nome)).ToList();
        // The separator is added only when user presets exist, so a list without them does not
        // start with one.
        if (l.Count > 0) l.Add(SceltaPreset.Separatore);
        if (t is not null && InSalaDisponibile(t))
            l.Add(new("room", L.T("Effetti usati in registrazione")));
        l.AddRange(PresetVoce.DiSerie.Select(p => new SceltaPreset(p.Id, p.Titolo)));
        return l;
    }

    public VoiceFxSettings? Regolazioni(string id, TracciaProgetto t)
    {
        if (id == "room") return ComeInSala.Effetti(_registrazione?.Descrizione, t.File);
        if (id.StartsWith("user:", StringComparison.Ordinal))
        {
            var nome = id["user:".Length..];
            // The saved settings are cloned, so later edits on the track do not change the stored
            // preset.
            return _settings.PresetVoce.FirstOrDefault(p => p.Nome == nome)?.Voce.Clone().Normalize();
        }
        return PresetVoce.Trova(id)?.Crea().Normalize();
    }

    // Una voce e' regolata a mano quando i suoi valori non sono piu' quelli
    // del preset segnato.
    public bool RegolataAMano(TracciaProgetto t)
    {
        if (t.Effetti is not { } e) return false;
        var regolazioni = Regolazioni(e.Preset, t);
        // A preset that can no longer be resolved, such as a deleted user preset, counts as
        // hand-adjusted.
        return regolazioni is null || !regolazioni.SameAs(e.Voce);
    }

    public void SalvaPreset(TracciaProgetto t, string nome)
    {
        nome = nome.Trim();
        if (nome.Length == 0) return;
        var e = Effetti(t);
        // Names are matched ignoring case, so saving "Pop" replaces an existing "pop" rather than
        // adding a second entry.
        _settings.PresetVoce.RemoveAll(p => string.Equals(p.Nome, nome, StringComparison.CurrentCultureIgnoreCase));
        _settings.PresetVoce.Add(new PresetUtente { Nome = nome, Voce = e.Voce.Clone() });
        _salvaImpostazioni();
        e.Preset = $"user:{nome}";
        _modificato(null);
        Cambiati?.Invoke();
    }

    public bool EsistePreset(string nome) =>
        _settings.PresetVoce.Any(p => string.Equals(p.Nome, nome.Trim(), StringComparison.CurrentCultureIgnoreCase));

    // Nomi riservati ai preset di serie e al preset della stanza.
    public static bool NomeDiSerie(string nome)
    {
        nome = nome.Trim();
        return PresetVoce.DiSerie.Any(p => string.Equals(p.Titolo, nome, StringComparison.CurrentCultureIgnoreCase))
            || string.Equals(L.T("Effetti usati in registrazione"), nome, StringComparison.CurrentCultureIgnoreCase);
    }

    public void EliminaPreset(string id)
    {
        if (!id.StartsWith("user:", StringComparison.Ordinal)) return;
        var nome = id["user:".Length..];
        // Deleting is an exact ordinal match on the name; when nothing is removed, settings are
        // not saved and no notice is raised.
        if (_settings.PresetVoce.RemoveAll(p => p.Nome == nome) == 0) return;
        _salvaImpostazioni();
        Cambiati?.Invoke();
    }
}
