using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELVIMEX.App.Services;
using SELVIMEX.Audio;
using SELVIMEX.Core;
using SELVIMEX.Core.Audio;
using SELVIMEX.Core.Brani;
using SELVIMEX.Core.Effetti;
using SELVIMEX.Core.I18n;
using SELVIMEX.Core.Karaoke;
using SELVIMEX.Core.Progetti;
using SELVIMEX.Core.Registrazioni;
using SELVIMEX.Core.Settings;
using SELVIMEX.Core.Viste;

namespace SELVIMEX.App.ViewModels;

/// <summary>
/// La finestra del programma: apre le registrazioni del Player e i progetti, tiene
/// insieme le viste (tracce, mixer, effetti, righe, prove, master) ed esporta il mix.
/// Senza registrazione aperta mostra il benvenuto.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    public const string NomeApp = "LanviLix";
    private readonly SettingsStore _store;
    private readonly AppSettings _settings;
    private readonly IDialoghi _dialoghi;
    private readonly Riproduttore? _motore;
    private readonly string _uscitaAudio;
    private readonly ArchivioProgetti _progetti;
    private readonly ArchivioPicchi _picchi;
    private readonly ArchivioAudio _audio;
    private readonly ArchivioAnalisi _analisi;
    private readonly string _cartellaPlayer;
    private readonly string _cartellaProgetti;
    private readonly Dictionary<TracciaProgetto, string> _leggibili = new();
    private readonly Dictionary<TracciaProgetto, double> _durate = new();
    private readonly Cronologia _cronologia = new();
    private string _messaggio = "";
    /// <summary>Annulla l'esportazione in corso.</summary>
    private CancellationTokenSource? _annullaEsportazione;
    /// <summary>Il progetto in memoria è diverso da quello salvato.</summary>
    private bool _daSalvare;
    /// <summary>Quando è stata fatta l'ultima modifica non ancora salvata.</summary>
    private DateTime _ultimaModifica;
    private readonly Aggiornamenti _aggiornamenti;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AllineaVociCommand))] private bool _inAllineamento;
    private bool _inApertura;
    /// <summary>Annulla l'apertura in corso (la lettura delle tracce).</summary>
    private CancellationTokenSource? _annullaApertura;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(EsportaCommand), nameof(ChiudiCommand), nameof(AggiungiAudioCommand))] private bool _inEsportazione;
    [ObservableProperty] private double _avanzamentoEsportazione;
    /// <summary>La scheda scelta tra quelle sotto le tracce.</summary>
    [ObservableProperty] private int _schedaSotto;
    /// <summary>Cosa serve al mix: la copia del progetto e, per traccia, il file da leggere, l'analisi e gli intervalli del testo.</summary>
    private sealed record SorgentiMix(Progetto Copia, Func<TracciaProgetto, string> Leggibile, Func<TracciaProgetto, AnalisiVoce?> Analisi, Func<TracciaProgetto, IReadOnlyList<(double Inizio, double Fine)>> Testo);

    public MainWindowViewModel(SettingsStore store, AppSettings settings, IDialoghi dialoghi, Riproduttore? motore = null,
        string uscitaAudio = "", ArchivioProgetti? progetti = null, ArchivioPicchi? picchi = null,
        ArchivioAudio? audio = null, ArchivioAnalisi? analisi = null, ArchivioIntonazione? intonazione = null,
        string? cartellaPlayer = null, string? cartellaElaborati = null, string? cartellaProgetti = null)
    {
        _cartellaProgetti = cartellaProgetti
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), NomeApp);
        _store = store;
        _settings = settings;
        _dialoghi = dialoghi;
        _motore = motore;
        _uscitaAudio = uscitaAudio;
        _progetti = progetti ?? new ArchivioProgetti(AppPaths.ProgettiDir);
        _picchi = picchi ?? new ArchivioPicchi(AppPaths.PicchiDir);
        _audio = audio ?? new ArchivioAudio(AppPaths.AudioDir, Decodificatori.DiSistema());
        _analisi = analisi ?? new ArchivioAnalisi(AppPaths.AnalisiDir);
        Trasporto = new TrasportoViewModel(motore);
        TracceVista = new TracceViewModel(s => Trasporto.Posizione = s)
        {
            Modificato = unione => Modificato(unione, montaggio: true),
            RipetizioneCambiata = intervallo => _motore?.Ripeti(intervallo?.Da, intervallo?.A),
            ChiediTesto = (domanda, valore) => _dialoghi.ChiediTesto(domanda, valore)
        };
        Mixer = new MixerViewModel(unione => Modificato(unione), t => Effetti?.Analisi(t));
        Mixer.MutoSoloCambiati += TracceVista.AggiornaSpente;
        Effetti = new GestoreEffetti(settings, () => SalvaImpostazioni(), _analisi, unione => Modificato(unione));
        EffettiVista = new EffettiViewModel(Effetti, dialoghi);
        intonazione ??= new ArchivioIntonazione(AppPaths.AnalisiDir);
        Karaoke = new GestoreKaraoke(intonazione, Effetti, unione => Modificato(unione));
        Elaborati = new GestoreElaborati(
            cartellaElaborati ?? AppPaths.ElaboratiDir, _audio, _analisi, intonazione, Karaoke, unione => Modificato(unione));
        Elaborati.AnalizzabileCambiato += t =>
        {
            Effetti.Rianalizza(t);
            Karaoke.Rianalizza(t);
            TracceVista.RicaricaForma(t, Elaborati.Analizzabile(t));
        };
        Elaborati.SuonabileCambiato += t =>
        {
            var p = Progetto;
            if (p is null) return;
            var wav = Elaborati.Suonabile(t);
            // The new audio replaces the track at the same index, which is kept in step with
            // p.Tracce.
            if (wav is not null) _motore?.Sostituisci(p.Tracce.IndexOf(t), wav, t.Clip);
        };
        Elaborati.Avviso += Messaggio;
        Elaborati.Cambiati += () => OnPropertyChanged(nameof(ImpedimentoBase));
        // Gli effetti leggono dal karaoke gli intervalli del testo.
        Effetti.Testo = Karaoke.IntervalliTesto;
        // Versione del tempo del testo: chi tiene in cache qualcosa che ne dipende
        // vede che il tempo è cambiato.
        Effetti.VersioneTesto = () => Karaoke.Versione;
        TracceVista.Karaoke = Karaoke;
        TracceVista.Pulizia = Effetti.InviluppoDi;
        Effetti.InviluppoCambiato += TracceVista.Ricarica;
        // Se cambia il tempo del testo, le tracce si ridisegnano.
        Karaoke.Cambiati += TracceVista.Ricarica;
        Karaoke.Cambiati += () => OnPropertyChanged(nameof(PuliziaConTesto));
        RigheVista = new RigheViewModel(Karaoke, dialoghi, VaiAllaRiga);
        Semplice = new SempliceViewModel(Effetti, Mixer, Karaoke);
        _cartellaPlayer = cartellaPlayer ?? RegistrazioniDelPlayer.Cartella();
        Avvio = new AvvioViewModel(settings, _progetti, _picchi, _cartellaPlayer);
        ProveVista = new ProveViewModel(Elaborati, Karaoke, dialoghi);
        Master = new MasterViewModel(dialoghi, unione => Modificato(unione),
            _audio.Leggibile, SpettroDelMix);
        Master.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MasterViewModel.Normalizza)) OnPropertyChanged(nameof(NormalizzaEsportazione));
        };
        // Prima di chiudere per l'aggiornamento: mai durante un'esportazione...
        _aggiornamenti = new Aggiornamenti(dialoghi,
            () =>
            {
                // An update never closes the program during an export; returning false refuses it.
                if (InEsportazione) return Task.FromResult(false);
                if (_daSalvare) SalvaProgetto(silenzioso: true);   // ...e si salva il lavoro fatto
                return Task.FromResult(true);
            },
            () => ChiusuraRichiesta?.Invoke());
        // Lo stato dell'intonazione si rilegge quando cambiano gli effetti o gli elaborati.
        Effetti.Cambiati += EffettiVista.RileggiIntonazione;
        Elaborati.Cambiati += EffettiVista.RileggiIntonazione;
        EffettiVista.StatoIntonazione = t => Elaborati.StatoIntonazione(t);

        // Una scheda (un pannello) per vista, nell'ordine dell'elenco delle viste.
        var viste = new Dictionary<Vista, object>
        {
            [ElencoViste.Tracce] = TracceVista,
            [ElencoViste.Mixer] = Mixer,
            [ElencoViste.Effetti] = EffettiVista,
            [ElencoViste.Righe] = RigheVista,
            [ElencoViste.Prove] = ProveVista,
            [ElencoViste.Master] = Master
        };
        // Views with no entry in the dictionary get a panel with null content.
        Pannelli = [.. ElencoViste.Tutte.Select(v => new PannelloVista(v, viste.GetValueOrDefault(v)))];
        // Pannello uses Single: every view listed here must appear exactly once in
        // ElencoViste.Tutte.
        PannelliSotto = [Pannello(ElencoViste.Mixer), Pannello(ElencoViste.Righe), Pannello(ElencoViste.Master), Pannello(ElencoViste.Prove)];
        TracceVista.TracciaScelta = EffettiVista.Mostra;
        L.Changed += LinguaCambiata;
        Aggiorna();
    }

    public TrasportoViewModel Trasporto { get; }
    public AvvioViewModel Avvio { get; }
    public TracceViewModel TracceVista { get; }
    public MixerViewModel Mixer { get; }
    public GestoreEffetti Effetti { get; }
    public EffettiViewModel EffettiVista { get; }
    public SempliceViewModel Semplice { get; }
    public GestoreKaraoke Karaoke { get; }
    /// <summary>C'è un tempo da seguire, quindi il mix può spegnere la musica tra una
    /// cantata e l'altra invece di solo alleggerirla.</summary>
    public bool PuliziaConTesto => Karaoke.TestoAffidabile;
    public RigheViewModel RigheVista { get; }
    public GestoreElaborati Elaborati { get; }
    public ProveViewModel ProveVista { get; }
    /// <summary>Base dall'originale rispetto a quella inferita dal mix (il checkbox della vista).</summary>
    public bool BaseDallOriginale { get => Elaborati.BaseDallOriginale; set { Elaborati.BaseDallOriginale = value; OnPropertyChanged(nameof(BaseDallOriginale)); } }
    /// <summary>Perché la base dall'originale non si può usare (vuoto se si può o senza registrazione).</summary>
    public string ImpedimentoBase => !HaRegistrazione ? "" : Elaborati.ImpedimentoBase ?? "";

    /// <summary>Porta la vista sulla riga scelta e ne fa l'intervallo.</summary>
    private void VaiAllaRiga(RigaNelTempo riga)
    {
        TracceVista.Intervallo = (riga.Inizio, riga.Fine);
        TracceVista.Vai(riga.Inizio);
    }

    /// <summary>
    /// Alignment needs a base and at least one voice, and is not offered again while one is
    /// running.
    /// </summary>
    private bool PuoAllineare => HaRegistrazione && !InAllineamento && Registrazione?.Base is not null && Registrazione!.Voci.Any();

    [RelayCommand(CanExecute = nameof(PuoAllineare))]
    private async Task AllineaVoci()
    {
        InAllineamento = true;
        Messaggio(L.T("Misura del ritardo delle voci…"));
        try
        {
            var esito = await Karaoke.Allinea();
            // The montage is reloaded only when at least one voice actually moved.
            if (esito.Any(e => e.Spostata != 0))
            {
                TracceVista.Ripristinato();   // le forme guadagnano i margini per gli spostamenti
                Rimonta();
            }
            UltimoAllineamento = esito;
            Messaggio(esito.Count == 0 ? L.T("Niente da allineare.") : string.Join(" · ", esito.Select(e => e.Testo)));
        }
        finally { InAllineamento = false; }
    }

    /// <summary>Il resoconto dell'ultima misurazione, per la vista.</summary>
    public IReadOnlyList<EsitoAllineamento> UltimoAllineamento
    {
        get => _ultimoAllineamento;
        private set
        {
            _ultimoAllineamento = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HaEsitoAllineamento));
            OnPropertyChanged(nameof(TestoAllineamento));
        }
    }
    private IReadOnlyList<EsitoAllineamento> _ultimoAllineamento = [];

    /// <summary>C'è un resoconto da mostrare.</summary>
    public bool HaEsitoAllineamento => UltimoAllineamento.Count > 0;

    /// <summary>Il resoconto, una riga per traccia.</summary>
    public string TestoAllineamento => string.Join("\n", UltimoAllineamento.Select(e => e.Testo));

    [RelayCommand(CanExecute = nameof(HaRegistrazione))]
    private async Task AutoMix(string? stile)
    {
        // Any other value, null included, picks the balanced style.
        var s = stile switch { "voce" => StileMix.VoceAvanti, "base" => StileMix.BaseAvanti, _ => StileMix.Equilibrato };
        Messaggio(L.T("AutoMix in corso…"));
        if (await Karaoke.AutoMix(s))
        { Mixer.Rileggi(); Semplice.Rileggi(); Messaggio(L.T("AutoMix fatto: volumi e pan delle voci cambiati (Ctrl+Z per tornare indietro).")); }
        else Messaggio(L.T("AutoMix: nessuna voce cantata da mettere a posto."));
    }

    /// <summary>Scorciatoia al selettore del brano della vista delle righe.</summary>
    [RelayCommand(CanExecute = nameof(HaRegistrazione))]
    private Task ScegliBrano() => RigheVista.ScegliBranoCommand.ExecuteAsync(null);

    /// <summary>C'è un motore audio con cui suonare.</summary>
    public bool HaAudio => _motore is not null;

    /// <summary>La registrazione aperta (null finché non c'è nulla da aprire).</summary>
    public CartellaRegistrazione? Registrazione { get; private set; }
    /// <summary>La sessione di lavoro di quella registrazione (null senza registrazione).</summary>
    public Progetto? Progetto { get; private set; }

    /// <summary>Quale schermata mostrare: benvenuto, semplice o avanzata. Senza
    /// registrazione aperta resta sempre il benvenuto, qualunque sia la modalità salvata.</summary>
    public Schermata Schermata => Registrazione is null ? Schermata.Benvenuto
        : _settings.Modalita == "avanzata" ? Schermata.Avanzata : Schermata.Semplice;

    public bool InBenvenuto => Schermata == Schermata.Benvenuto;
    public bool InSemplice => Schermata == Schermata.Semplice;
    public bool InAvanzata => Schermata == Schermata.Avanzata;

    public bool HaRegistrazione => Registrazione is not null;
    public string Titolo => Registrazione is null ? NomeApp : $"{Registrazione.Nome} — {NomeApp}";
    public string NomeRegistrazione => Registrazione?.Nome ?? "";

    /// <summary>Di che cosa si compone la registrazione aperta, per vedere a colpo d'occhio
    /// il file mancante: la base, le voci, il file completo e il titolo del brano.</summary>
    public string InfoRegistrazione
    {
        get
        {
            var r = Registrazione;
            if (r is null) return "";
            var voci = r.Voci.Count();
            // The wording changes with the base present or not and with 0, 1 or more voices.
            var parti = r.Base is null
                ? voci == 0 ? L.T("Nessun file audio") : voci == 1 ? L.T("Una voce, senza base") : L.T("{0} voci, senza base", voci)
                : voci == 1 ? L.T("Base e una voce") : L.T("Base e {0} voci", voci);
            if (r.Completo is not null) parti += " · " + L.T("file completo");
            var titolo = r.Descrizione?.Brano?.Titolo;
            if (!string.IsNullOrEmpty(titolo)) parti += " · " + titolo;
            return parti;
        }
    }

    /// <summary>
    /// A message has priority; otherwise the path shows when there is no registration or there is
    /// an engine, and a "no audio" notice shows only with an open registration and no engine.
    /// </summary>
    public string Stato => _messaggio.Length > 0 ? _messaggio
        : Registrazione is null || _motore is not null ? Registrazione?.Percorso ?? ""
        : L.T("Audio non disponibile: {0}", _uscitaAudio);

    /// <summary>Il file leggibile di una traccia (vuoto se non c'è).</summary>
    private string Leggibile(TracciaProgetto t) => _leggibili.GetValueOrDefault(t, "");

    /// <summary>I secondi del file, per dare alla vista la riga dell'onda.</summary>
    private double DurataFile(TracciaProgetto t) => _durate.GetValueOrDefault(t, 0);

    /// <summary>Un progetto si sta aprendo.</summary>
    public bool StoCaricando => _inApertura;

    /// <summary>
    /// Apre una registrazione (la cartella, un file che le appartiene o il mix che le sta
    /// accanto) con il suo progetto, al posto di quella aperta. Falso se non si apre: lo si
    /// dice con un messaggio.
    /// </summary>
    public async Task<bool> ApriPercorso(string percorso)
    {
        // A newer opening replaces one still reading its tracks.
        _annullaApertura?.Cancel();
        using var annulla = _annullaApertura = new CancellationTokenSource();
        var token = annulla.Token;
        _inApertura = true; OnPropertyChanged(nameof(StoCaricando));
        try
        {
            CartellaRegistrazione? r;
            // Una cartella senza audio si apre solo se ha già un progetto salvato (il progetto vuoto).
            try { r = CartellaRegistrazione.Leggi(percorso, File.Exists(_progetti.PercorsoPer(percorso))); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { await _dialoghi.Avvisa(L.T("Impossibile aprire {0}: {1}", percorso, ex.Message)); return false; }
            if (r is null) { await _dialoghi.Avvisa(L.T("In {0} non ci sono file audio da lavorare.", percorso)); return false; }

            ChiudiRegistrazione();
            Progetto p;
            try { p = _progetti.Apri(r); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { await _dialoghi.Avvisa(L.T("Impossibile aprire {0}: {1}", percorso, ex.Message)); return false; }
            // I file si leggono fuori dal thread della finestra: un MP3 va decodificato.
            Messaggio(L.T("Preparazione delle tracce…"));
            var letti = new List<(string Wav, double Durata)>();
            foreach (var t in p.Tracce)
            {
                var file = p.PercorsoTraccia(t);
                letti.Add(await Task.Run(() => FileLeggibile(file, token), token));
            }
            // From here on nothing awaits, so a newer opening can't interleave.
            token.ThrowIfCancellationRequested();
            for (var i = 0; i < p.Tracce.Count; i++) (_leggibili[p.Tracce[i]], _durate[p.Tracce[i]]) = letti[i];
            Montaggio.Prepara(p, t => DurataFile(t));
            _cronologia.Inizia(p);
            Registrazione = r; Progetto = p;

            Mixer? mixer = null;
            IReadOnlyList<string> errori = [];
            // Un progetto vuoto non ha nulla da suonare.
            if (_motore is not null && p.Tracce.Count > 0)
            {
                mixer = _motore.Carica([.. p.Tracce.Select(Leggibile)], out errori, Montaggio.Fine(p), [.. p.Tracce.Select(t => t.Clip)]);
                p.ApplicaA(mixer);   // volumi, pan e master salvati
            }
            // Semplice legge i canali del mixer: viene dopo.
            TracceVista.Carica(p, _picchi, Leggibile, DurataFile);
            Mixer.Carica(p, mixer);
            // Analisi e intonazione leggono la voce composta dalle prove, quando c'è.
            Elaborati.Carica(p, r, Leggibile, _cartellaPlayer);
            Effetti.Carica(p, r, _motore, mixer, Elaborati.Analizzabile);
            Karaoke.Carica(p, r, Elaborati.Analizzabile);
            EffettiVista.Carica();
            Semplice.Carica();
            ProveVista.Carica();
            Master.Carica(p, mixer);
            Trasporto.Brano(true, _motore?.DurataSecondi ?? Montaggio.Fine(p));

            AppSettings.AggiungiRecente(_settings.Recenti, r.Percorso);
            SalvaImpostazioni();
            Messaggio("");
            Aggiorna();
            if (errori.Count > 0) await _dialoghi.Avvisa(L.T("Alcune tracce non si possono ascoltare:") + "\n" + string.Join("\n", errori));
            return true;
        }
        catch (OperationCanceledException) { return false; }
        finally
        {
            // Only the latest opening clears the state.
            if (_annullaApertura == annulla) { _annullaApertura = null; _inApertura = false; OnPropertyChanged(nameof(StoCaricando)); }
        }
    }

    /// <summary>Il WAV da leggere per un file e la sua durata in secondi. Un file che non si
    /// legge resta quello che è: motore e viste lo segnalano come illeggibile.</summary>
    private (string Wav, double Durata) FileLeggibile(string file, CancellationToken token)
    {
        try
        {
            var wav = _audio.Leggibile(file, token);
            using var lettore = new LettoreWav(wav);
            return (wav, lettore.Durata.TotalSeconds);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException)
        { return (file, 0); }
    }

    [RelayCommand]
    private async Task Apri()
    {
        var cartella = await _dialoghi.ScegliCartella();
        if (cartella is null) return;
        await ApriPercorso(cartella);
    }

    [RelayCommand]
    private async Task ApriRecente(string percorso)
    {
        // A recent entry that no longer opens is dropped from both lists, recent and archived.
        if (!await ApriPercorso(percorso)) { _settings.Recenti.Remove(percorso); _settings.Archiviati.Remove(percorso); SalvaImpostazioni(); Aggiorna(); }
    }

    [RelayCommand]
    private async Task EliminaProgetto(ProgettoRecente p)
    {
        var risposta = await _dialoghi.Chiedi(L.T("Elimino il progetto \"{0}\"? Elimino anche i file della registrazione (base, voci e mix esportati)? Vanno nel cestino.", p.Titolo),
            L.T("Solo il progetto"), L.T("Anche la registrazione"));
        if (risposta == Risposta.Annulla) return;
        try
        {
            // Risposta.No is the second button, "Anche la registrazione": only then do the folder
            // and the full mix go to the trash. In both cases the project save file is deleted.
            if (risposta == Risposta.No)
            {
                // Il file mixato dal Player sta accanto alla cartella della
                // registrazione: se c'è, va nel cestino con il resto.
                var completo = CartellaRegistrazione.Leggi(p.Percorso)?.Completo?.Percorso;
                await _dialoghi.Cestina(p.Percorso);
                if (completo is not null) await _dialoghi.Cestina(completo);
            }
            var salvataggio = _progetti.PercorsoPer(p.Percorso);
            // The delete is skipped if the save file is missing.
            if (File.Exists(salvataggio)) File.Delete(salvataggio);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException or PlatformNotSupportedException)
        {
            await _dialoghi.Avvisa(L.T("Impossibile eliminare {0}: {1}", p.Percorso, ex.Message));
            Aggiorna();
            return;
        }
        // The lists change only after a successful delete; on an error the entry stays and the
        // method returns early.
        _settings.Recenti.Remove(p.Percorso); _settings.Archiviati.Remove(p.Percorso);
        SalvaImpostazioni(); Aggiorna();
    }

    /// <summary>Nasconde dalla lista quel progetto, oppure quello aperto. Il file resta al
    /// suo posto.</summary>
    [RelayCommand]
    private void Archivia(ProgettoRecente? p)
    {
        var percorso = p?.Percorso ?? Registrazione?.Percorso;
        if (percorso is null || InEsportazione) return;
        // Archiving the open project closes it first, which also saves pending changes.
        if (p is null) ChiudiRegistrazione();
        _settings.Archivia(percorso);
        SalvaImpostazioni();
        _messaggio = "";
        Aggiorna();
    }

    /// <summary>Un progetto nuovo, senza file: il mix prende audio dopo, importando una
    /// traccia. Una cartella col nome scelto sotto la cartella dei progetti.</summary>
    [RelayCommand]
    private async Task ProgettoVuoto()
    {
        var nome = (await _dialoghi.ChiediTesto(L.T("Nome del nuovo progetto:"), L.T("Nuovo progetto")))?.Trim();
        // Cancelling, or a name made only of spaces, creates nothing.
        if (nome is null || nome.Length == 0) return;
        string cartella;
        try
        {
            cartella = CartellaRegistrazione.NuovaVuota(_cartellaProgetti, nome);
            // An empty project is saved at once, so that opening the folder finds a project to
            // load.
            _progetti.Salva(new Progetto { Cartella = cartella });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await _dialoghi.Avvisa(L.T("Impossibile creare il progetto: {0}", ex.Message));
            return;
        }
        await ApriPercorso(cartella);
    }

    [RelayCommand(CanExecute = nameof(PuoChiudere))]
    private async Task AggiungiAudio()
    {
        var r = Registrazione;
        if (r is null) return;
        var file = await _dialoghi.ScegliAudio();
        if (file.Count == 0) return;
        // Only an explicit Yes goes ahead; any other answer aborts before anything is copied.
        if (await _dialoghi.Chiedi(L.T("Dei file scelti si salva una copia nella cartella del progetto ({0}): gli originali restano dove sono.", r.Percorso), L.T("Copia"), null) != Risposta.Si) return;
        var copiati = 0;
        foreach (var f in file)
        {
            var nome = await _dialoghi.ChiediTesto(L.T("Nome della traccia per {0} (Base se è la base):", Path.GetFileName(f)), Path.GetFileNameWithoutExtension(f));
            // A cancelled name skips that file and moves on to the next one.
            if (nome is null) continue;
            // The copy runs off the UI thread; one failed file does not stop the others.
            try { await Task.Run(() => r.Aggiungi(f, nome)); copiati++; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { await _dialoghi.Avvisa(L.T("Impossibile copiare {0}: {1}", f, ex.Message)); }
        }
        // Reopened only if something was copied, so the new tracks are loaded.
        if (copiati > 0) await ApriPercorso(r.Percorso);
    }

    /// <summary>Toglie la spunta di "consegnato" a quel progetto, per le correzioni
    /// dopo l'ultima esportazione.</summary>
    [RelayCommand]
    private void RimettiInLavorazione(ProgettoRecente p)
    {
        _settings.RimettiInLavorazione(p.Percorso);
        SalvaImpostazioni();
        Aggiorna();
    }

    [RelayCommand]
    private async Task EliminaRegistrazione(RegistrazioneNuova r)
    {
        // Il file mixato dal Player sta fuori dalla cartella della registrazione:
        // se c'è, si chiede se eliminare anche quello.
        var completo = CartellaRegistrazione.Leggi(r.Percorso)?.Completo?.Percorso;
        Risposta risposta;
        if (completo is null)
            risposta = await _dialoghi.Chiedi(L.T("Elimino la registrazione \"{0}\"? La cartella con la base e le voci va nel cestino.", r.Titolo),
                L.T("Elimina"), null);
        else
            risposta = await _dialoghi.Chiedi(L.T("Elimino la registrazione \"{0}\"? La cartella con la base e le voci va nel cestino. Elimino anche il file mixato dal Player che le sta accanto?", r.Titolo),
                L.T("Solo la cartella"), L.T("Anche il file mixato"));
        if (risposta == Risposta.Annulla) return;   // Escape
        try
        {
            await _dialoghi.Cestina(r.Percorso);
            // The Player's mixed file goes to the trash only when it exists and the second button
            // was chosen.
            if (risposta == Risposta.No && completo is not null) await _dialoghi.Cestina(completo);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException or PlatformNotSupportedException)
        {
            await _dialoghi.Avvisa(L.T("Impossibile eliminare {0}: {1}", r.Percorso, ex.Message));
        }
        // The list is reloaded even after an error, because part of the delete may have gone
        // through.
        Aggiorna();
    }

    [RelayCommand(CanExecute = nameof(PuoChiudere))]
    private void Chiudi() { ChiudiRegistrazione(); _messaggio = ""; Aggiorna(); }

    /// <summary>Non si chiude mentre la registrazione è in uso (esportazione in corso).</summary>
    private bool PuoChiudere => HaRegistrazione && !InEsportazione;

    private void ChiudiRegistrazione()
    {
        if (Registrazione is null) return;
        // Saving comes first, while Progetto is still set; SalvaProgetto does nothing once it is
        // null.
        if (_daSalvare) SalvaProgetto(silenzioso: true);   // si salva il lavoro fatto
        Trasporto.Ferma(); _motore?.Scarica();
        TracceVista.Scarica(); Effetti.Scarica(); Karaoke.Scarica(); Elaborati.Scarica();
        ProveVista.Scarica(); RigheVista.Scarica(); EffettiVista.Scarica(); Semplice.Scarica(); Mixer.Scarica();
        // Passing null empties the master view of the closed project.
        Master.Carica(null, null);
        Trasporto.Brano(false, 0);
        _leggibili.Clear(); _durate.Clear();
        // Clearing Progetto makes PuoAnnullare and PuoRipetere false, and AggiornaAnnulla tells
        // the view.
        Registrazione = null; Progetto = null; AggiornaAnnulla();
    }

    /// <summary>Ci sono progetti recenti, per il menù.</summary>
    public bool HaRecenti => _settings.Recenti.Count > 0;

    /// <summary>Termina il programma (dal controllo di aggiornamenti, dopo aver salvato).</summary>
    public event Action? ChiusuraRichiesta;

    [RelayCommand] private Task ControllaAggiornamenti() => _aggiornamenti.Controlla(aMano: true);

    /// <summary>L'avvio interroga il sito una volta, sottovoce.</summary>
    public Task ControllaAggiornamentiAllAvvio() => _aggiornamenti.Controlla(aMano: false);
    [RelayCommand] private Task ApriSito() => _dialoghi.ApriIndirizzo(new Uri("https://mixer-sito.example/mixer.html"));

    private void Modificato(string? unione = null, bool montaggio = false)
    {
        // Nothing is marked as unsaved when there is no project or when the history records no
        // change.
        if (Progetto is null || !_cronologia.Registra(Progetto, unione)) return;
        _daSalvare = true;
        _ultimaModifica = DateTime.UtcNow;
        // Only edits to the montage reload the player; mixer and effect edits do not rebuild the
        // sequence.
        if (montaggio) Rimonta();
        AggiornaAnnulla();
    }

    /// <summary>Carica la sequenza montata nel riproduttore. Si chiama a ogni
    /// modifica del montaggio, anche quelle fatte dalla cronologia (annulla, ripeti).</summary>
    private void Rimonta()
    {
        var p = Progetto;
        if (p is null) return;
        var fine = Montaggio.Fine(p);
        _motore?.Monta([.. p.Tracce.Select(t => t.Clip)],
            fine > 0 ? fine : (double?)null);
        // The engine's length wins; without an engine the computed end of the montage is used.
        Trasporto.CambiaDurata(_motore?.DurataSecondi ?? fine);
    }

    // Annulla ha un'etichetta sola (Ctrl+Z): se la prossima azione è un ripristino, mostra quello.
    public bool PuoAnnullare => Progetto is not null && _cronologia.PuoAnnullare;
    public bool PuoRipetere => Progetto is not null && _cronologia.PuoRipetere;
    public bool PuoAnnullareORipristinare => PuoAnnullare || (Progetto is not null && _cronologia.ProssimoRipristina);
    public string TestoAnnulla => Progetto is not null && _cronologia.ProssimoRipristina ? L.T("Ripristina la modifica") : L.T("Annulla modifica");

    [RelayCommand(CanExecute = nameof(PuoAnnullare))]
    private void Annulla() { if (Progetto is not null && _cronologia.Annulla(Progetto)) Ripristinato(); }

    [RelayCommand(CanExecute = nameof(PuoRipetere))]
    private void Ripeti() { if (Progetto is not null && _cronologia.Ripeti(Progetto)) Ripristinato(); }

    [RelayCommand(CanExecute = nameof(PuoAnnullareORipristinare))]
    private void AnnullaORipristina() { if (Progetto is not null && _cronologia.AnnullaORipristina(Progetto)) Ripristinato(); }

    /// <summary>Dopo un annulla/ripeti, le viste leggono i valori del progetto ripristinato.</summary>
    private void Ripristinato()
    {
        Mixer.Rileggi(); Effetti.Rileggi(); Karaoke.Rileggi(); ProveVista.Ricarica();
        OnPropertyChanged(nameof(BaseDallOriginale));
        // The shapes are rebuilt before Rimonta, which then loads the restored clips into the
        // player.
        TracceVista.Ripristinato();   // le forme si rifanno a volume e progetto come sono
        Rimonta();          // anche il montaggio è parte dello stato da riportare
        Master.Rileggi();   // mastering e livello di riferimento: parte dello stato del progetto
        // An undo or redo is itself an unsaved change, so it restarts the auto-save delay.
        _daSalvare = true; _ultimaModifica = DateTime.UtcNow;
        AggiornaAnnulla();
    }

    private void AggiornaAnnulla()
    {
        OnPropertyChanged(nameof(PuoAnnullare)); OnPropertyChanged(nameof(PuoRipetere)); OnPropertyChanged(nameof(TestoAnnulla));
        AnnullaCommand.NotifyCanExecuteChanged();
        RipetiCommand.NotifyCanExecuteChanged();
        AnnullaORipristinaCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Ci sono modifiche non ancora scritte su disco.</summary>
    public bool DaSalvare => _daSalvare;

    [RelayCommand(CanExecute = nameof(HaRegistrazione))]
    private void Salva() => SalvaProgetto();

    private void SalvaProgetto(bool silenzioso = false)
    {
        if (Progetto is null) return;
        try
        {
            _progetti.Salva(Progetto);
            _daSalvare = false;
            if (!silenzioso) Messaggio(L.T("Progetto salvato."));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Messaggio(L.T("Impossibile salvare il progetto: {0}", ex.Message)); }
    }

    public bool NormalizzaEsportazione { get => Master.Normalizza; set => Master.Normalizza = value; }

    public MasterViewModel Master { get; }

    private bool PuoEsportare => HaRegistrazione && !InEsportazione;

    /// <summary>Prepara il mix per lo spettro o per l'esportazione: aspetta che le
    /// elaborazioni ci siano, copia il progetto e fissa per file l'audio da leggere e
    /// gli intervalli del testo, così da passarli al motore senza toccare le viste.</summary>
    private async Task<SorgentiMix> PreparaMix(CancellationToken token)
    {
        // One tick before the first check, so work that is already finished counts as ready
        // without waiting.
        Tick();
        if (!Elaborati.Pronto) Messaggio(L.T("Preparazione dell'audio…"));
        // Polls every 50 ms and keeps ticking meanwhile, since Elaborati only advances its
        // background work from Tick; a cancelled token stops the wait with
        // OperationCanceledException.
        while (!Elaborati.Pronto)
        {
            await Task.Delay(50, token);
            Tick();
        }
        // Progetto is read again after the wait: the registration may have been closed meanwhile,
        // and then the mix is abandoned as a cancellation, which Esporta treats as "export
        // cancelled" and cleans up.
        var p = Progetto ?? throw new OperationCanceledException();
        // A deep copy through JSON: the mix reads this snapshot while edits keep writing to the
        // live project, so the exported state is the one at this moment.
        var copia = Progetto.Da(p.InJson());   // gli effetti iterano la copia mentre sotto ci scrivono
        // Keyed by file name, case-insensitive, so the lookups from the copy's tracks find the
        // same entries even though the copy holds different TracciaProgetto objects.
        var wav = p.Tracce.ToDictionary(t => t.File, Elaborati.Suonabile, StringComparer.OrdinalIgnoreCase);
        var effetti = Effetti;
        // Text intervals are captured now, on the UI side, so the background mix never touches
        // Karaoke while it changes.
        var righe = p.Tracce.ToDictionary(t => t.File, Karaoke.IntervalliTesto, StringComparer.OrdinalIgnoreCase);
        return new SorgentiMix(copia,
            t => wav.GetValueOrDefault(t.File)!,
            t => effetti.AnalisiPerEsportare(t.File),
            t => righe.GetValueOrDefault(t.File)!);
    }

    /// <summary>Lo spettro del mix, per il confronto con un brano di riferimento:
    /// calcola, non scrive nulla.</summary>
    private async Task<SpettroOttave> SpettroDelMix(CancellationToken token)
    {
        var s = await PreparaMix(token);
        Messaggio(L.T("Confronto con il brano di riferimento…"));
        try { return await Task.Run(() => Esportazione.Spettro(s.Copia, token, s.Leggibile, s.Analisi, s.Testo), token); }
        finally { Messaggio(""); }
    }

    /// <summary>Cancella un file, senza errori se non si può.</summary>
    internal static void Butta(string f) { try { File.Delete(f); } catch (IOException) { } catch (UnauthorizedAccessException) { } }

    [RelayCommand(CanExecute = nameof(PuoEsportare))]
    private async Task Esporta()
    {
        var r = Registrazione; var p = Progetto;
        if (r is null || p is null) return;
        // L'MP3 si codifica da un WAV temporaneo: il mix pesa il 90% della barra.
        bool mp3 = p.FormatoEsportazione == "mp3";
        var file = r.NuovoMix(mp3 ? ".mp3" : ".wav");
        // The temporary WAV sits beside the final MP3 with ".tmp.wav"; for WAV export the mix
        // writes straight to the final file.
        var wav = mp3 ? Path.ChangeExtension(file, ".tmp.wav") : file;
        double pesoMix = mp3 ? 0.9 : 1;

        // Playback stops before the export starts.
        Trasporto.Ferma();
        // A new source for each export; AnnullaEsportazione and Dispose cancel through this field,
        // and it is disposed and cleared in the finally block.
        _annullaEsportazione = new CancellationTokenSource();
        var token = _annullaEsportazione.Token;
        InEsportazione = true;
        AvanzamentoEsportazione = 0;
        try
        {
            var s = await PreparaMix(token);
            Messaggio(L.T("Esportazione in corso…"));
            Directory.CreateDirectory(r.CartellaUscita);
            var avanzamento = new Progress<double>(p => AvanzamentoEsportazione = Math.Round(p * pesoMix * 100.0));
            // Il tetto del limitatore: più basso se poi si codifica in MP3.
            var esito = await Task.Run(() => Esportazione.Esporta(s.Copia, wav, default, avanzamento, token, s.Leggibile, s.Analisi, s.Testo, mp3 ? Esportazione.TettoMp3 : Esportazione.TettoWav), token);
            if (mp3)
            {
                var righe = Karaoke.NelTempo?.Righe ?? [];
                var b = Karaoke.Brano;
                var titolo = b?.Titolo ?? r.Descrizione?.Brano?.Titolo;
                var artista = b?.Artista ?? r.Descrizione?.Brano?.Artista;
                // Voice names only when the song has more than one voice; a missing or empty name
                // becomes "Voce n", counted from 1.
                IReadOnlyList<string>? nomiVoci = b is { NumeroVoci: > 1 }
                    ? [.. Enumerable.Range(0, b.NumeroVoci).Select(i => i < b.NomiVoci.Count && b.NomiVoci[i].Length > 0 ? b.NomiVoci[i] : L.T("Voce {0}", i + 1))]
                    : null;
                Messaggio(L.T("Codifica dell'MP3…"));
                await Task.Run(() =>
                {
                    // The LAME check happens inside the task, so a missing library surfaces as
                    // NotSupportedException and goes through the same error dialog as the other
                    // failures.
                    if (!Codificatori.Mp3Disponibile) throw new NotSupportedException(
                        OperatingSystem.IsMacOS() ? L.T("Per creare l'MP3 serve la libreria LAME. Sul Mac si installa con Homebrew (brew.sh): brew install lame")
                        : L.T("Per creare l'MP3 serve la libreria LAME. Su Linux Mint si installa con: sudo apt install libmp3lame0"));
                    Codificatori.Mp3(wav, file, token);
                    // I tag del karaoke, a codifica finita.
                    TagKaraoke.Scrivi(file, titolo, artista, righe, esito.Inizio, nomiVoci);
                }, token);
                AvanzamentoEsportazione = 100;
            }
            UltimoMix = file;
            var c = System.Globalization.CultureInfo.CurrentCulture;
            Messaggio(esito.LufsFinale is { } lufs
                ? L.T("Mix esportato in {0}: {1} LUFS, picco {2} dBFS, true peak {3} dBTP.", file, lufs.ToString("0.0", c), esito.PiccoDb.ToString("0.0", c), esito.TruePeakDb.ToString("0.0", c))
                : L.T("Mix esportato in {0}.", file));
        }
        catch (OperationCanceledException) { Butta(file); Messaggio(L.T("Esportazione annullata.")); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
            or NotSupportedException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        { Butta(file); Messaggio(""); await _dialoghi.Avvisa(L.T("Impossibile esportare il mix: {0}", ex.Message)); }
        finally
        {
            // The finally block resets InEsportazione, which re-enables Esporta, Chiudi and
            // AggiungiAudio through NotifyCanExecuteChangedFor.
            if (mp3) Butta(wav);
            InEsportazione = false;
            _annullaEsportazione.Dispose();
            _annullaEsportazione = null;
        }
    }

    [RelayCommand] private void AnnullaEsportazione() => _annullaEsportazione?.Cancel();

    /// <summary>Percorso dell'ultimo mix esportato (null se non ce n'è stato uno dall'avvio).</summary>
    public string? UltimoMix { get; private set; }

    /// <summary>Quanto si aspetta dopo l'ultima modifica prima di salvare da sé.</summary>
    public static readonly TimeSpan RitardoSalvataggio = TimeSpan.FromSeconds(1.5);

    [RelayCommand(CanExecute = nameof(HaRegistrazione))]
    private async Task ApriCartellaMix()
    {
        var r = Registrazione;
        if (r is null) return;
        try
        {
            Directory.CreateDirectory(r.CartellaUscita);
            await _dialoghi.ApriCartella(r.CartellaUscita);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Messaggio(L.T("Impossibile aprire {0}: {1}", r.CartellaUscita, ex.Message)); }
    }

    /// <summary>Da chiamare spesso: aggiorna le viste e salva da sé dopo le modifiche.</summary>
    public void Tick()
    {
        Trasporto.Tick();
        TracceVista.Tick(Trasporto.Posizione, Trasporto.Suona);
        Mixer.Tick();
        Effetti.Tick();
        Karaoke.Tick();
        Elaborati.Tick();   // voci pulite e base generata, sullo sfondo
        RigheVista.Tick(Trasporto.Posizione);
        // Il progetto si salva da sé poco dopo l'ultima modifica (e alla chiusura):
        // niente che vada perso se il programma si chiude male.
        if (_daSalvare && DateTime.UtcNow - _ultimaModifica >= RitardoSalvataggio) SalvaProgetto(silenzioso: true);
    }

    private void Messaggio(string testo) { _messaggio = testo; OnPropertyChanged(nameof(Stato)); }

    public string Modalita => _settings.Modalita;

    [RelayCommand]
    private void ScegliModalita(string? modalita)
    {
        _settings.Modalita = modalita;
        // Normalize is called after setting the value, and Schermata then reads
        // _settings.Modalita.
        _settings.Normalize();
        SalvaImpostazioni();
        Aggiorna();
    }

    public string Tema => _settings.Theme;

    /// <summary>La lingua scelta (codice ISO), per la casella delle lingue nel menù.</summary>
    public string Lingua => L.CurrentCode;

    /// <summary>Le schede delle viste (<see cref="PannelloVista"/>), nell'ordine dell'elenco delle viste.</summary>
    public IReadOnlyList<PannelloVista> Pannelli { get; }

    /// <summary>Le viste di lavoro sotto le tracce: mixer, righe, master e prove.</summary>
    public IReadOnlyList<PannelloVista> PannelliSotto { get; }

    /// <summary>Il pannello di una vista (di ciascuna ce n'è sempre una).</summary>
    private PannelloVista Pannello(Vista vista) => Pannelli.Single(p => p.Vista == vista);

    [RelayCommand]
    private void ScegliTema(string? theme)
    {
        _settings.Theme = theme;
        _settings.Normalize();
        App.ApplicaTema(_settings.Theme);
        SalvaImpostazioni();
        OnPropertyChanged(nameof(Tema));
        TracceVista.Ricarica();   // le tracce si ridisegnano coi colori del tema
    }

    /// <summary>Le uscite audio per il menù, con quella salvata anche se ora non c'è.
    /// Si rifà solo quando cambia la scelta o la lingua.</summary>
    public IReadOnlyList<VoceUscita> UsciteAudio => _usciteAudio ??= CreaUsciteAudio();
    private IReadOnlyList<VoceUscita>? _usciteAudio;
    private IReadOnlyList<string>? _nomiUscite;

    private List<VoceUscita> CreaUsciteAudio()
    {
        // The device list is read once and kept; only the entries are rebuilt when the language or
        // the choice changes.
        _nomiUscite ??= UscitaAudio.Elenco();
        // L'uscita salvata resta nel menù anche se ora non c'è.
        var nomi = _nomiUscite.Contains(_settings.UscitaAudio) || _settings.UscitaAudio.Length == 0
            ? _nomiUscite : [.. _nomiUscite, _settings.UscitaAudio];
        List<VoceUscita> voci = [new("", L.T("Predefinita del sistema"), _settings.UscitaAudio.Length == 0, ScegliUscitaCommand)];
        voci.AddRange(nomi.Select(n => new VoceUscita(n, n, n == _settings.UscitaAudio, ScegliUscitaCommand)));
        return voci;
    }

    [RelayCommand]
    private void ScegliUscita(string? nome)
    {
        // The same output changes nothing and writes no settings.
        if (nome == _settings.UscitaAudio) return;   // la stessa uscita: niente da fare
        _settings.UscitaAudio = nome;
        SalvaImpostazioni();
        // Clearing the cache makes the menu rebuild with the new check mark.
        _usciteAudio = null;
        OnPropertyChanged(nameof(UsciteAudio));
        // Il motore audio è già aperto: l'uscita nuova vale dal prossimo avvio.
        Messaggio(L.T("L'uscita audio cambia al prossimo avvio del programma."));
    }

    /// <summary>La lingua, dal menù: cambia subito.</summary>
    [RelayCommand]
    private void ScegliLingua(string? code)
    {
        _settings.Language = code;
        L.Switch(L.Parse(code));
        SalvaImpostazioni();
    }

    /// <summary>La lingua è cambiata: le viste rileggono i loro testi.</summary>
    private void LinguaCambiata()
    {
        // Le schede rileggono i loro titoli.
        foreach (var p in Pannelli) p.Aggiorna();
        // The old message is in the previous language, so it is cleared.
        _messaggio = "";
        OnPropertyChanged(nameof(TestoAnnulla));
        _usciteAudio = null;
        // ...le viste che tengono testi propri...
        Trasporto.LinguaCambiata();
        Mixer.LinguaCambiata();
        EffettiVista.LinguaCambiata();
        Semplice.LinguaCambiata();
        RigheVista.LinguaCambiata();
        Master.Ricarica();
        ProveVista.Ricarica();
        TracceVista.Ricarica();
        // ...e le proprietà calcolate se le rileggono da sé.
        Aggiorna();
    }

    /// <summary>Le proprietà computate e i comandi di questa vista, dopo un cambio di
    /// quello che mostra.</summary>
    private void Aggiorna()
    {
        // La schermata di benvenuto rilegge le cartelle quando è quella che si vede.
        if (InBenvenuto) Avvio.Ricarica();
        // An empty name notifies all properties at once; the commands are listed one by one, since
        // computed CanExecute does not follow from it.
        OnPropertyChanged(string.Empty);
        ChiudiCommand.NotifyCanExecuteChanged();
        AggiungiAudioCommand.NotifyCanExecuteChanged();
        SalvaCommand.NotifyCanExecuteChanged();
        EsportaCommand.NotifyCanExecuteChanged();
        ApriCartellaMixCommand.NotifyCanExecuteChanged();
        AllineaVociCommand.NotifyCanExecuteChanged();
        AutoMixCommand.NotifyCanExecuteChanged();
        ScegliBranoCommand.NotifyCanExecuteChanged();
    }

    private void SalvaImpostazioni()
    {
        // A failed write keeps the setting in memory only until the program closes.
        try { _store.Save(_settings); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Non riesce a scrivere: resta l'impostazione in memoria, per questa volta.
        }
    }

    public void Dispose()
    {
        L.Changed -= LinguaCambiata;
        // Cancelling only signals the export; the save below does not wait for it to stop.
        _annullaEsportazione?.Cancel();   // l'esportazione in corso si ferma
        _annullaApertura?.Cancel();
        Effetti.Scarica();
        Karaoke.Scarica();
        Elaborati.Scarica();
        // L'ultima rete di sicurezza: il lavoro non salvato si scrive prima di uscire.
        if (_daSalvare) SalvaProgetto(silenzioso: true);
    }
}
