/*
 * Drives the voice effects panel. It lists each voice of the loaded project as a target, and when
 * there is at least one voice it adds the shared reverb as a final target. It builds sliders,
 * switches and choice lists whose getters read the selected track's settings and whose setters
 * send edits to GestoreEffetti. Selecting a target, or any Cambiati event from the manager, runs
 * Rileggi, which pushes the model back into every control while _inLettura is set, so the writes
 * that bindings echo back are dropped. CreaControlli must run before Rileggi, because Rileggi
 * dereferences Mandata. LinguaCambiata rebuilds all controls and reloads the panel.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELVIMEX.App.Services;
using SELVIMEX.Core.Audio;
using SELVIMEX.Core.Effetti;
using SELVIMEX.Core.I18n;
using SELVIMEX.Core.Progetti;

namespace SELVIMEX.App.ViewModels;

/// <summary>
/// Il pannello degli effetti vocali, con il riverbero comune in fondo. Legge il
/// progetto attraverso <see cref="GestoreEffetti"/>: qui non c'è logica di audio e
/// nemmeno di progetto, soltanto i controlli e le conseguenze da mostrare (il
/// pulsante "Usa queste regolazioni in sala", l'elenco dei preset).
/// </summary>
public sealed partial class EffettiViewModel : ObservableObject
{
    /// <summary>
    /// The only route to the project: reads go through its queries, and edits go through its
    /// Cambia/Imposta methods.
    /// </summary>
    private readonly GestoreEffetti _g;
    private readonly IDialoghi _dialoghi;

    /// <summary>
    /// Mentre <see cref="Rileggi"/> riempie i controlli, i loro listener scrivono di
    /// nuovo nel modello. Senza questo filtro basta aprire il pannello o cambiare
    /// traccia per ritrovare il preset scelto marcato come regolato a mano.
    /// </summary>
    private bool _inLettura;

    public EffettiViewModel(GestoreEffetti gestore, IDialoghi dialoghi)
    {
        _g = gestore;
        _dialoghi = dialoghi;
        // Every change the manager reports rereads the whole panel. Rileggi calls Mandata.Rileggi,
        // and Mandata stays null until CreaControlli on the next line has run.
        _g.Cambiati += Rileggi;
        CreaControlli();
    }

    /// <summary>Tutte le voci che hanno effetti, più il riverbero comune in coda all'elenco.</summary>
    public ObservableCollection<BersaglioEffetti> Bersagli { get; } = [];

    /// <summary>
    /// ObservableCollection changes do not notify this property by themselves, so Carica and
    /// Scarica raise Vuoto explicitly after editing Bersagli.
    /// </summary>
    public bool Vuoto => Bersagli.Count == 0;

    /// <summary>
    /// The generated Bersaglio property also notifies SuVoce and SuRiverbero, and re-queries
    /// CanExecute on the four commands, whenever the selection changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SuVoce), nameof(SuRiverbero))]
    [NotifyCanExecuteChangedFor(nameof(ComeInSalaCommand), nameof(SalvaPresetCommand), nameof(EliminaPresetCommand), nameof(CopiaSuTutteCommand))]
    private BersaglioEffetti? _bersaglio;

    /// <summary>
    /// Any change of target, including Scarica setting it to null, rereads every control. With a
    /// null target, the getters fall back to the empty settings.
    /// </summary>
    partial void OnBersaglioChanged(BersaglioEffetti? value) => Rileggi();

    /// <summary>
    /// A target with a track is a voice. The entry Carica adds with a null track is the shared
    /// reverb. A null Bersaglio makes both SuVoce and SuRiverbero false.
    /// </summary>
    public bool SuVoce => Bersaglio?.Traccia is not null;
    public bool SuRiverbero => Bersaglio is not null && Bersaglio.Traccia is null;

    /// <summary>
    /// Null both when nothing is selected and when the shared reverb is selected, so every
    /// per-voice setter below treats the reverb row like no selection.
    /// </summary>
    private TracciaProgetto? Traccia => Bersaglio?.Traccia;

    // Senza voce i controlli dell'effetto mostrano le impostazioni "spente", così
    // l'interfaccia resta completa anche prima di scegliere una traccia.
    private static readonly VoiceFxSettings Vuote = PresetVoce.SenzaEffetti();

    /// <summary>
    /// Falls back to the shared Vuote instance only for reading. Cambia returns before writing when
    /// there is no track, and it edits _g.Effetti(t).Voce, not this property.
    /// </summary>
    private VoiceFxSettings Voce => Traccia?.Effetti?.Voce ?? Vuote;
    /// <summary>
    /// Builds a throwaway PuliziaVoce on each read when the track has no effects. It is only read;
    /// CambiaPulizia never writes to it.
    /// </summary>
    private PuliziaVoce Pulizia => Traccia?.Effetti?.Pulizia ?? new PuliziaVoce();

    /// <summary>
    /// Mette nel pannello le voci di questo salvataggio (ordine di lettura, colore
    /// e nome presi da <see cref="GestoreEffetti.Voci"/>) e il riverbero comune.
    /// </summary>
    public void Carica()
    {
        // Targets are rebuilt from scratch, in the order of _g.Voci, with each voice's own name
        // and colour.
        Bersagli.Clear();
        foreach (var t in _g.Voci)
            Bersagli.Add(new BersaglioEffetti(t.Nome, t, Pennello(t.Colore)));
        // The shared reverb row appears only when a project is loaded and it has at least one
        // voice. A project without voices leaves the list empty, so Vuoto is true.
        if (_g.Progetto is not null && _g.Voci.Count > 0)
            Bersagli.Add(new BersaglioEffetti(L.T("Riverbero comune"), null, Pennello("#9A9184")));
        // Selecting the first target triggers Rileggi through OnBersaglioChanged, but only if the
        // value actually changes. Example: an empty project keeps Bersaglio at null, so no
        // callback runs, and the explicit Rileggi below still refreshes the controls.
        Bersaglio = Bersagli.FirstOrDefault();
        OnPropertyChanged(nameof(Vuoto));
        Rileggi();
    }

    public void Scarica()
    {
        // Clearing the selection before emptying the list runs Rileggi with no track. The controls
        // then show the empty settings instead of values from the unloaded project.
        Bersaglio = null;
        Bersagli.Clear();
        OnPropertyChanged(nameof(Vuoto));
    }

    /// <summary>Mostra gli effetti della traccia, se è fra quelle del pannello.</summary>
    public void Mostra(TracciaProgetto t)
    {
        // Looks up the target whose track equals t using ==. If t is not among the panel's voices,
        // the current selection stays as it is.
        var b = Bersagli.FirstOrDefault(b => b.Traccia == t);
        if (b is not null)
            Bersaglio = b;
    }

    /// <summary>
    /// Colour strings that Avalonia cannot parse become a gray brush, so a malformed project colour
    /// does not stop the panel from loading. "#9A9184" parses as a hex RGB colour.
    /// </summary>
    private static Avalonia.Media.IBrush Pennello(string colore) =>
        new Avalonia.Media.SolidColorBrush(
            Avalonia.Media.Color.TryParse(colore, out var c) ? c : Avalonia.Media.Colors.Gray);

    // ------------------------------------------------------------------ interruttori

    public bool Attivi
    {
        // With no track, or a track without effects, the switch reads as on.
        get => Traccia?.Effetti?.Attivi ?? true;
        set
        {
            var t = Traccia;
            // Ignores a value equal to the current one, so a binding that writes back what it just
            // read makes no call to the manager.
            if (t is null || value == Attivi) return;
            _g.ImpostaAttivi(t, value);
        }
    }

    public bool Formanti
    {
        // Defaults to true when the track has no effects.
        get => Traccia?.Effetti?.Intonazione.Formanti ?? true;
        set
        {
            // Returns on a missing track or an unchanged value. During Rileggi, CambiaIntonazione
            // itself also drops the write, because _inLettura is set.
            if (Traccia is null || value == Formanti) return;
            // "formanti" is joined with the track's file name inside CambiaIntonazione to form the
            // key passed to the manager.
            CambiaIntonazione(i => i.Formanti = value, "formanti");
            OnPropertyChanged(nameof(Formanti));
        }
    }

    public bool RiparaSaturazioni
    {
        // Defaults to false when the track has no effects, the same as TogliContinua below.
        get => Traccia?.Effetti?.Pulizia.RiparaSaturazioni ?? false;
        set
        {
            if (Traccia is null || value == RiparaSaturazioni) return;
            CambiaPulizia(p => p.RiparaSaturazioni = value, "satura");
            OnPropertyChanged(nameof(RiparaSaturazioni));
        }
    }

    public bool TogliContinua
    {
        get => Traccia?.Effetti?.Pulizia.TogliContinua ?? false;
        set
        {
            if (Traccia is null || value == TogliContinua) return;
            CambiaPulizia(p => p.TogliContinua = value, "continua");
            OnPropertyChanged(nameof(TogliContinua));
        }
    }

    public bool Residuo
    {
        // Unlike the other switches, this value is asked from the manager rather than read from
        // the track's stored settings.
        get => Traccia is { } t && _g.Residuo(t);
        set
        {
            var t = Traccia;
            // The equality test also stops echoes during Rileggi, because the bound value equals
            // what the getter just returned.
            if (t is null || value == Residuo) return;
            _g.ImpostaResiduo(t, value);
            OnPropertyChanged(nameof(Residuo));
        }
    }

    // ------------------------------------------------------------------ preset

    public ObservableCollection<SceltaPreset> Preset { get; } = [];

    /// <summary>Salta i titoli (<see cref="SceltaPreset.Riga"/>) che evidenziano i gruppi.</summary>
    public SceltaPreset? PresetScelto
    {
        // A track without effects shows the "none" entry. If the track's preset id is not in
        // Preset, the result is null and the list shows no selection.
        get => Traccia?.Effetti is { } e
            ? Preset.FirstOrDefault(p => p.Id == e.Preset)
            : Preset.FirstOrDefault(p => p.Id == "none");
        set
        {
            // Ignores writes while Rileggi refills the list, a null selection, and header rows
            // (Riga) that only group entries.
            if (_inLettura || value is null || value.Riga) return;
            var t = Traccia;
            if (t is null) return;
            // Rimettere lo stesso preset su una voce regolata a mano riporta i
            // valori di serie: è il modo più naturale per riprenderlo.
            if (t.Effetti?.Preset == value.Id && !_g.RegolataAMano(t)) return;
            _g.ApplicaPreset(t, value.Id);
        }
    }

    /// <summary>La riga piccola sotto l'elenco: segnala quando le regolazioni non sono più quelle del preset.</summary>
    public string NotaPreset =>
        Traccia is { Effetti: not null } t && _g.RegolataAMano(t)
            ? L.T("Regolato a mano")
            : "";

    /// <summary>
    /// Le regolazioni della traccia diventano il sound della sala, così la prova
    /// si fa cantando sul brano.
    /// </summary>
    public bool HaSala => Traccia is { } t && _g.InSalaDisponibile(t);

    /// <summary>
    /// CanExecute comes from HaSala. It is re-queried when Bersaglio changes and at the end of each
    /// Rileggi.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HaSala))]
    private void ComeInSala()
    {
        // Applies the preset id "room" to the track through the same path as a preset picked from
        // the list.
        var t = Traccia;
        if (t is not null)
            _g.ApplicaPreset(t, "room");
    }

    /// <remarks>
    /// Il nome con cui si salva diventa una voce del catalogo: un nome già usato
    /// si conferma, e il nome di un preset di serie viene rifiutato.
    /// </remarks>
    [RelayCommand(CanExecute = nameof(SuVoce))]
    private async Task SalvaPreset()
    {
        // Needs a voice; the command's CanExecute is SuVoce, which is false for the reverb row.
        if (Traccia is not { } t) return;
        var id = t.Effetti?.Preset ?? "";
        // User presets carry a "user:" prefix, and the dialog starts from the name without it.
        // Example: "user:Live" offers "Live". A built-in id, or no effects, offers an empty field.
        var iniziale = id.StartsWith("user:", StringComparison.Ordinal)
            ? id["user:".Length..] : "";
        // A cancelled dialog gives null and a blank entry gives an empty string after Trim. Both
        // end the command below.
        var nome = (await _dialoghi.ChiediTesto(L.T("Nome del preset"), iniziale))?.Trim();
        if (string.IsNullOrEmpty(nome)) return;
        // A built-in name is refused before any overwrite check, so a user preset can never take a
        // built-in name.
        if (GestoreEffetti.NomeDiSerie(nome))
        {
            await _dialoghi.Avvisa(L.T("C'è già un preset di serie con questo nome: scegline un altro."));
            return;
        }
        // Asks only when the name exists and differs from the name the dialog started with.
        // Example: the track is on "user:Live" and the user saves "Live", so no question is asked.
        // Saving as an existing "Studio" asks, and any answer other than Si cancels.
        if (_g.EsistePreset(nome) && nome != iniziale
            && await _dialoghi.Chiedi(
                L.T("Il preset \"{0}\" c'è già. Lo sostituisco?", nome),
                L.T("Sostituisci")) != Risposta.Si)
            return;
        _g.SalvaPreset(t, nome);
    }

    /// <summary>
    /// Only "user:" presets are deletable. A null track, effects or preset id makes the null chain
    /// yield false.
    /// </summary>
    private bool PuoEliminarePreset => Traccia?.Effetti?.Preset?.StartsWith(
        "user:", StringComparison.Ordinal) ?? false;

    [RelayCommand(CanExecute = nameof(PuoEliminarePreset))]
    private async Task EliminaPreset()
    {
        var id = Traccia?.Effetti?.Preset;
        // Repeats the CanExecute test, so the slice below always finds the "user:" prefix.
        if (id is null || !PuoEliminarePreset) return;
        // The bare name is used only in the confirmation message; EliminaPreset receives the full
        // prefixed id.
        var nome = id["user:".Length..];
        if (await _dialoghi.Chiedi(
                L.T("Elimino il preset \"{0}\"? Le regolazioni attuali restano.", nome),
                L.T("Elimina")) != Risposta.Si) return;
        _g.EliminaPreset(id);
    }

    /// <summary>Le stesse regolazioni a tutte le voci del progetto.</summary>
    private bool PuoCopiare => SuVoce && _g.Voci.Count > 1;

    /// <summary>
    /// PuoCopiare requires a selected voice and at least two voices in the project. With one voice
    /// there is no other voice to copy to.
    /// </summary>
    [RelayCommand(CanExecute = nameof(PuoCopiare))]
    private void CopiaSuTutte()
    {
        var t = Traccia;
        // The selected track is the source, and its settings go to the others through the manager.
        if (t is not null) _g.CopiaSuTutte(t);
    }

    // ------------------------------------------------------------------ segnali

    public List<ParametroViewModel> ParametriPulizia { get; private set; } = [];
    /// <summary>Prima di quelli dell'effetto: si ripulisce e si intona, poi si aggiungono l'effetto.</summary>
    public List<ParametroViewModel> ParametriIntonazione { get; private set; } = [];
    /// <summary>
    /// These lists are replaced wholesale by CreaControlli, so views learn about new instances only
    /// through the notifications in LinguaCambiata.
    /// </summary>
    public List<ModuloViewModel> Moduli { get; private set; } = [];
    public List<ParametroViewModel> ParametriRiverbero { get; private set; } = [];
    /// <summary>
    /// Null until CreaControlli runs in the constructor. Rileggi calls it directly, without a null
    /// check.
    /// </summary>
    public ParametroViewModel Mandata { get; private set; } = null!;

    /// <summary>
    /// Come sta andando l'intonazione della traccia: a che punto è l'analisi, o che
    /// non c'è nulla da fare. La chiamata viene dalla finestra che conosce il tempo
    /// e i brani.
    /// </summary>
    public Func<TracciaProgetto, string>? StatoIntonazione { get; set; }

    /// <summary>
    /// Empty when no track is selected or no StatoIntonazione callback has been set. Otherwise the
    /// text comes entirely from the callback.
    /// </summary>
    public string NotaIntonazione => Traccia is { } t && StatoIntonazione is { } f ? f(t) : "";

    /// <summary>
    /// A fresh default object when the track has no effects, used only so the intonation sliders
    /// have something to read.
    /// </summary>
    private CorrezioneIntonazione Intonazione =>
        Traccia?.Effetti?.Intonazione ?? new CorrezioneIntonazione();

    /// <summary>
    /// Shared by the Formanti switch and the intonation sliders. It drops the write during Rileggi
    /// or without a track.
    /// </summary>
    private void CambiaIntonazione(Action<CorrezioneIntonazione> cambia, string chiave)
    {
        var t = Traccia;
        if (_inLettura || t is null) return;
        // The key is the control's label and the track's File joined by a space. Example: "forza"
        // followed by the file name.
        _g.CambiaIntonazione(t, cambia, chiave + " " + t.File);
    }

    /// <summary>
    /// Riaggiorna lo stato dell'analisi, perché cambia dopo che la finestra ha
    /// notato l'esito e quindi senza che ci sia un nuovo giro di regolazioni.
    /// </summary>
    public void RileggiIntonazione() => OnPropertyChanged(nameof(NotaIntonazione));

    /// <summary>
    /// La diagnostica, se c'è: dove il rumore è stato misurato, o che non si è
    /// potuto fare. "" finché non c'è nulla di anormale da dire. Letta ogni volta,
    /// perché dipende dall'analisi invece che dalle impostazioni.
    /// </summary>
    public string StatoAnalisi =>
        Traccia is { } t && !_g.InAnalisi(t) && _g.Analisi(t) is { } a
        ? (a.Rumore is not null || !(Pulizia.RiduzioneRumore > 0)
            ? ""
            : L.T("Nessun tratto silenzioso: il rumore di fondo non si può misurare."))
        : (Traccia is { } t2 && _g.InAnalisi(t2)
            ? L.T("Analisi della voce in corso…")
            : (Traccia is null ? "" : L.T("La voce non si può analizzare: la pulizia non c'è.")));

    // ------------------------------------------------------------------ riverbero comune

    public bool RiverberoAttivo
    {
        // False when no project is loaded.
        get => _g.Progetto?.Riverbero.Attivo ?? false;
        set
        {
            var p = _g.Progetto;
            // Writes straight into the project's shared reverb, skipping unchanged values, then
            // tells the manager with a null key.
            if (p is null || value == p.Riverbero.Attivo) return;
            p.Riverbero.Attivo = value;
            _g.RiverberoCambiato(null);
        }
    }

    /// <summary>
    /// Path for every per-voice effect edit. The mutation, then Normalize, run on the track's
    /// effects obtained from _g.Effetti, and then the manager is told.
    /// </summary>
    private void Cambia(Action<VoiceFxSettings> cambia, string chiave)
    {
        var t = Traccia;
        if (_inLettura || t is null) return;
        var e = _g.Effetti(t);
        cambia(e.Voce);
        e.Voce.Normalize();
        // Any edit switches the track's effects on. Moving a knob on a bypassed voice therefore
        // makes the voice audible with effects again.
        e.Attivi = true;
        _g.Cambiato(t, chiave + " " + t.File, false);
    }

    /// <summary>
    /// Cleaning edits are handed to the manager as a mutation, with the same _inLettura and track
    /// guards as Cambia.
    /// </summary>
    private void CambiaPulizia(Action<PuliziaVoce> cambia, string chiave)
    {
        var t = Traccia;
        if (_inLettura || t is null) return;
        _g.CambiaPulizia(t, cambia, chiave + " " + t.File);
    }

    /// <summary>
    /// Shared reverb edits mutate the project's settings directly, normalise them, and report them
    /// with a key prefixed "riverbero ".
    /// </summary>
    private void CambiaRiverbero(Action<ReverbSettings> cambia, string chiave)
    {
        var p = _g.Progetto;
        if (_inLettura || p is null) return;
        cambia(p.Riverbero.Impostazioni);
        p.Riverbero.Normalize();
        _g.RiverberoCambiato("riverbero " + chiave);
    }

    /// <summary>
    /// Appends the module to Moduli as a side effect, so CreaControlli has to clear Moduli first.
    /// The getter reads Voce at call time, so it always follows the currently selected track.
    /// </summary>
    private ModuloViewModel Modulo(string titolo, string descrizione,
        Func<VoiceFxSettings, bool> acceso, Action<VoiceFxSettings, bool> accendi)
    {
        // Toggling a module goes through Cambia with the key "acceso " plus the module title, so
        // it also switches the track's effects on.
        var m = new ModuloViewModel(titolo, descrizione,
            () => acceso(Voce), v => Cambia(s => accendi(s, v), "acceso " + titolo));
        Moduli.Add(m);
        return m;
    }

    /// <summary>
    /// Wraps a VoiceFxSettings field as a slider. The translated name doubles as the change key.
    /// The last argument is the field's value in a freshly constructed VoiceFxSettings.
    /// </summary>
    private ParametroViewModel P(string nome, double min, double max, double passo,
        Func<double, string> testo, Func<VoiceFxSettings, double> leggi,
        Action<VoiceFxSettings, double> scrivi) =>
        new(nome, min, max, passo, testo, () => leggi(Voce), v => Cambia(s => scrivi(s, v), nome),
            default, leggi(new VoiceFxSettings()));

    /// <summary>
    /// Starts from empty lists, so calling it again from LinguaCambiata does not duplicate the
    /// modules that Modulo appends.
    /// </summary>
    private void CreaControlli()
    {
        Moduli = [];
        ParametriPulizia = [];
        ParametriRiverbero = [];
        ParametriIntonazione = [];
        // Misuriamo nella lingua dei numeri, non in quella della voce.
        var c = System.Globalization.CultureInfo.CurrentCulture;
        // Intonation sliders pass the values of a new CorrezioneIntonazione as their last
        // argument. A value of 0 is shown as a word instead of a number.
        ParametriIntonazione =
        [
            new(L.T("Correzione"), 0, 100, 1, v => v == 0 ? L.T("Spenta") : ParametroViewModel.Percento(v),
                () => Intonazione.Forza,
                v => CambiaIntonazione(i => i.Forza = v, "forza"),
                L.T("Porta la voce sulle note della melodia del brano: quanta parte della stonatura si toglie."),
                new CorrezioneIntonazione().Forza),
            new(L.T("Velocità"), 0, 500, 5, v => v == 0 ? L.T("Di colpo") : ParametroViewModel.Ms(v),
                () => Intonazione.VelocitaMs,
                v => CambiaIntonazione(i => i.VelocitaMs = v, "velocita"),
                L.T("Quanto ci mette la correzione a raggiungere la nota: lenta lascia scivolate e vibrato, di colpo fa l'effetto robotico."),
                new CorrezioneIntonazione().VelocitaMs)
        ];
        // The dB sliders store a positive attenuation and display it negated. Example: 20 on
        // "Silenzio fuori dal canto" is formatted by Db(-20). The last arguments come from
        // PuliziaVoce.DiSerie().
        ParametriPulizia =
        [
            new(L.T("Riduzione del rumore"), 0, 100, 1, v => v == 0 ? L.T("Spenta") : ParametroViewModel.Percento(v),
                () => Pulizia.RiduzioneRumore, v => CambiaPulizia(p => p.RiduzioneRumore = v, "rumore"),
                L.T("Abbassa il fruscio e il rumore di fondo, misurati nei tratti silenziosi della traccia."),
                PuliziaVoce.DiSerie().RiduzioneRumore),
            new(L.T("Silenzio fuori dal canto"), 0, 60, 1, v => v == 0 ? L.T("Spento") : ParametroViewModel.Db(-v),
                () => Pulizia.FuoriDalCantoDb, v => CambiaPulizia(p => p.FuoriDalCantoDb = v, "fuori"),
                L.T("Abbassa la traccia dove non si canta: chiacchiere, rumori e la base che rientra nel microfono."),
                PuliziaVoce.DiSerie().FuoriDalCantoDb),
            new(L.T("Silenzio fuori dal testo"), 0, 60, 1, v => v == 0 ? L.T("Spento") : ParametroViewModel.Db(-v),
                () => Pulizia.FuoriDalTestoDb, v => CambiaPulizia(p => p.FuoriDalTestoDb = v, "testo"),
                L.T("Abbassa la traccia fuori dalle righe del testo che canta questa voce: negli stacchi e, nei duetti, nelle righe degli altri."),
                PuliziaVoce.DiSerie().FuoriDalTestoDb),
            new(L.T("Respiri"), 0, 30, 1, v => v == 0 ? L.T("Come sono") : ParametroViewModel.Db(-v),
                () => Pulizia.RespiriDb, v => CambiaPulizia(p => p.RespiriDb = v, "respiri"),
                L.T("Abbassa i respiri fra una frase e l'altra."),
                PuliziaVoce.DiSerie().RespiriDb),
            new(L.T("Livellamento"), 0, 12, 1, v => v == 0 ? L.T("Spento") : "± " + v.ToString("0", c) + " dB",
                () => Pulizia.LivellamentoDb, v => CambiaPulizia(p => p.LivellamentoDb = v, "livella"),
                L.T("Porta le frasi piano e quelle forti allo stesso livello, seguendo la base, senza schiacciare la voce."),
                PuliziaVoce.DiSerie().LivellamentoDb)
        ];
        // Quanto della voce va al riverbero comune; al minimo non ne va niente.
        Mandata = new(L.T("Mandata al riverbero comune"), Mixer.SilenzioDb, 6, 0.5, v => v <= Mixer.SilenzioDb ? L.T("Niente") : ParametroViewModel.Db(v),
            () => Traccia?.MandataDb ?? 0,
            v => {
                // Send level is written directly on the track with no Normalize. The minimum,
                // Mixer.SilenzioDb, is displayed as "Niente".
                var t = Traccia;
                if (_inLettura || t is null) return;
                t.MandataDb = v;
                _g.MandataCambiata(t, "mandata " + t.File);
            }, default, 0);

        // --- Ripulitura vocale ---
        var gate = Modulo(L.T("Gate"), L.T("Chiude il microfono quando non si canta: niente rumore della sala fra una strofa e l'altra."),
            s => s.Gate.On, (s, v) => s.Gate.On = v);
        // Each P call fixes the slider range and step, for example a gate threshold from -80 to
        // -20 dB in 1 dB steps.
        gate.Parametri.Add(P(L.T("Soglia"), -80, -20, 1, ParametroViewModel.Db,
            s => s.Gate.ThresholdDb, (s, v) => s.Gate.ThresholdDb = v));
        gate.Parametri.Add(P(L.T("Rilascio"), 20, 1000, 10, ParametroViewModel.Ms,
            s => s.Gate.ReleaseMs, (s, v) => s.Gate.ReleaseMs = v));

        var eq = Modulo(L.T("Equalizzatore"), L.T("Taglio dei bassi (colpi e rimbombo del microfono), bassi, medi e presenza."),
            s => s.Eq.On, (s, v) => s.Eq.On = v);
        eq.Parametri.Add(P(L.T("Taglio dei bassi"), 20, 300, 5, ParametroViewModel.Hz,
            s => s.Eq.LowCutHz, (s, v) => s.Eq.LowCutHz = v));
        eq.Parametri.Add(P(L.T("Bassi"), -12, 12, 0.5, ParametroViewModel.Db,
            s => s.Eq.LowDb, (s, v) => s.Eq.LowDb = v));
        eq.Parametri.Add(P(L.T("Medi"), -12, 12, 0.5, ParametroViewModel.Db,
            s => s.Eq.MidDb, (s, v) => s.Eq.MidDb = v));
        eq.Parametri.Add(P(L.T("Frequenza dei medi"), 200, 5000, 50, ParametroViewModel.Hz,
            s => s.Eq.MidHz, (s, v) => s.Eq.MidHz = v));
        eq.Parametri.Add(P(L.T("Presenza e acuti"), -12, 12, 0.5, ParametroViewModel.Db,
            s => s.Eq.HighDb, (s, v) => s.Eq.HighDb = v));

        var compressore = Modulo(L.T("Compressore"), L.T("Tiene la voce a un livello costante: le note forti non coprono la base, quelle piano si sentono."),
            s => s.Compressor.On, (s, v) => s.Compressor.On = v);
        compressore.Parametri.Add(P(L.T("Soglia"), -50, 0, 1, ParametroViewModel.Db,
            s => s.Compressor.ThresholdDb, (s, v) => s.Compressor.ThresholdDb = v));
        // The "0.#" format drops a zero decimal. Example: 4 shows "4:1", and 2.5 shows 2.5 with
        // the current culture's separator before ":1".
        compressore.Parametri.Add(P(L.T("Rapporto"), 1, 20, 0.5, v => v.ToString("0.#", c) + ":1",
            s => s.Compressor.Ratio, (s, v) => s.Compressor.Ratio = v));
        compressore.Parametri.Add(P(L.T("Attacco"), 1, 100, 1, ParametroViewModel.Ms,
            s => s.Compressor.AttackMs, (s, v) => s.Compressor.AttackMs = v));
        compressore.Parametri.Add(P(L.T("Rilascio"), 20, 1000, 10, ParametroViewModel.Ms,
            s => s.Compressor.ReleaseMs, (s, v) => s.Compressor.ReleaseMs = v));
        compressore.Parametri.Add(P(L.T("Guadagno"), 0, 24, 0.5, ParametroViewModel.Db,
            s => s.Compressor.MakeupDb, (s, v) => s.Compressor.MakeupDb = v));

        var deEsser = Modulo(L.T("De-esser"), L.T("Ammorbidisce le \"s\" e le \"z\" troppo taglienti."),
            s => s.DeEsser.On, (s, v) => s.DeEsser.On = v);
        deEsser.Parametri.Add(P(L.T("Frequenza"), 3000, 10000, 100, ParametroViewModel.Hz,
            s => s.DeEsser.FrequencyHz, (s, v) => s.DeEsser.FrequencyHz = v));
        deEsser.Parametri.Add(P(L.T("Quantità"), 0, 100, 1, ParametroViewModel.Percento,
            s => s.DeEsser.Amount, (s, v) => s.DeEsser.Amount = v));

        // --- Auto-Tune ---
        var tune = Modulo("Auto-Tune", L.T("Porta la voce sulla nota giusta della scala. Velocità 0 = effetto robotico."),
            s => s.AutoTune.On, (s, v) => s.AutoTune.On = v);
        // The twelve tonic options use invariant digit strings "0" to "11" as ids, and int.Parse
        // reads them back with the same culture. NomeNota supplies the labels.
        tune.Scelte.Add(new SceltaViewModel(L.T("Tonica"),
            [.. Enumerable.Range(0, 12).Select(n =>
                new Opzione(n.ToString(System.Globalization.CultureInfo.InvariantCulture), NomeNota(n)))],
            () => Voce.AutoTune.Key.ToString(System.Globalization.CultureInfo.InvariantCulture),
            v => Cambia(s => s.AutoTune.Key = int.Parse(v, System.Globalization.CultureInfo.InvariantCulture), "tonica")));
        // Option ids come from Scales.All, and NomeScala gives each one its label.
        tune.Scelte.Add(new SceltaViewModel(L.T("Scala"), [.. Scales.All.Select(id => new Opzione(id, NomeScala(id)))],
            () => Voce.AutoTune.Scale, v => Cambia(s => s.AutoTune.Scale = v, "scala")));
        tune.Scelte.Add(new SceltaViewModel(L.T("Voce"), [.. VoiceTypes.All.Select(id => new Opzione(id, NomeVoce(id)))],
            () => Voce.AutoTune.Voice, v => Cambia(s => s.AutoTune.Voice = v, "tipo di voce")));
        tune.Parametri.Add(P(L.T("Velocità di correzione"), 0, 400, 5, ParametroViewModel.Ms,
            s => s.AutoTune.SpeedMs, (s, v) => s.AutoTune.SpeedMs = v));
        tune.Parametri.Add(P(L.T("Umanizzazione"), 0, 100, 1, ParametroViewModel.Percento,
            s => s.AutoTune.Humanize, (s, v) => s.AutoTune.Humanize = v));
        tune.Parametri.Add(P(L.T("Quantità"), 0, 100, 1, ParametroViewModel.Percento,
            s => s.AutoTune.Amount, (s, v) => s.AutoTune.Amount = v));
        // Semitone controls round the slider value to an int. Example: 3.4 stores 3. The "+0;-0;0"
        // format shows +5, -3 and a plain 0.
        tune.Parametri.Add(P(L.T("Trasposizione"), -12, 12, 1, v => v.ToString("+0;-0;0", c),
            s => s.AutoTune.Transpose, (s, v) => s.AutoTune.Transpose = (int)Math.Round(v)));
        tune.Parametri.Add(P(L.T("Intonazione del La"), 430, 450, 1, v => v.ToString("0", c) + " Hz",
            s => s.AutoTune.ReferenceHz, (s, v) => s.AutoTune.ReferenceHz = v));
        tune.Parametri.Add(P(L.T("Vibrato"), 0, 100, 5, v => v.ToString("0", c) + " cent",
            s => s.AutoTune.VibratoCents, (s, v) => s.AutoTune.VibratoCents = v));
        tune.Parametri.Add(P(L.T("Velocità del vibrato"), 2, 8, 0.5, v => v.ToString("0.0", c) + " Hz",
            s => s.AutoTune.VibratoHz, (s, v) => s.AutoTune.VibratoHz = v));
        // Switches, like the other controls here, write through Cambia and so also enable the
        // track's effects.
        tune.Interruttori.Add(new InterruttoreViewModel(L.T("La scala segue la tonalità del brano in sala"),
            () => Voce.AutoTune.FollowSong, v => Cambia(s => s.AutoTune.FollowSong = v, "segui")));

        // --- Cambio voce ---
        var cambio = Modulo(L.T("Cambio voce"), L.T("Voce più acuta o più grave e un carattere: robot, alieno, radio, telefono, megafono, distorsione."),
            s => s.Changer.On, (s, v) => s.Changer.On = v);
        cambio.Scelte.Add(new SceltaViewModel(L.T("Carattere"), [.. VoiceCharacters.All.Select(id => new Opzione(id, NomeCarattere(id)))],
            () => Voce.Changer.Character, v => Cambia(s => s.Changer.Character = v, "carattere")));
        cambio.Parametri.Add(P(L.T("Semitoni"), -12, 12, 1, v => v.ToString("+0;-0;0", c),
            s => s.Changer.Semitones, (s, v) => s.Changer.Semitones = (int)Math.Round(v)));
        cambio.Parametri.Add(P(L.T("Fine"), -50, 50, 1, v => v.ToString("+0;-0;0", c) + " cent",
            s => s.Changer.Cents, (s, v) => s.Changer.Cents = v));
        cambio.Parametri.Add(P(L.T("Frequenza del robot"), 30, 300, 1, ParametroViewModel.Hz,
            s => s.Changer.RobotHz, (s, v) => s.Changer.RobotHz = v));
        cambio.Parametri.Add(P(L.T("Intensità"), 0, 100, 1, ParametroViewModel.Percento,
            s => s.Changer.Intensity, (s, v) => s.Changer.Intensity = v));

        // --- Armonizzatore ---
        var arm = Modulo(L.T("Armonizzatore"), L.T("Fino a due voci in più che cantano con te, a una terza, una quinta o un'ottava."),
            s => s.Harmonizer.On, (s, v) => s.Harmonizer.On = v);
        // Interval sliders are labelled by Intervallo, which names the rounded semitone distance.
        arm.Parametri.Add(P(L.T("Voce 1: intervallo"), -12, 12, 1, Intervallo,
            s => s.Harmonizer.Interval1, (s, v) => s.Harmonizer.Interval1 = (int)Math.Round(v)));
        arm.Parametri.Add(P(L.T("Voce 1: volume"), 0, 100, 1, ParametroViewModel.Percento,
            s => s.Harmonizer.Level1, (s, v) => s.Harmonizer.Level1 = v));
        arm.Parametri.Add(P(L.T("Voce 1: panorama"), -100, 100, 5, ParametroViewModel.Pan,
            s => s.Harmonizer.Pan1, (s, v) => s.Harmonizer.Pan1 = v));
        arm.Parametri.Add(P(L.T("Voce 2: intervallo"), -12, 12, 1, Intervallo,
            s => s.Harmonizer.Interval2, (s, v) => s.Harmonizer.Interval2 = (int)Math.Round(v)));
        arm.Parametri.Add(P(L.T("Voce 2: volume"), 0, 100, 1, ParametroViewModel.Percento,
            s => s.Harmonizer.Level2, (s, v) => s.Harmonizer.Level2 = v));
        arm.Parametri.Add(P(L.T("Voce 2: panorama"), -100, 100, 5, ParametroViewModel.Pan,
            s => s.Harmonizer.Pan2, (s, v) => s.Harmonizer.Pan2 = v));
        arm.Interruttori.Add(new InterruttoreViewModel(L.T("Sulle note della scala dell'Auto-Tune"),
            () => Voce.Harmonizer.FollowScale, v => Cambia(s => s.Harmonizer.FollowScale = v, "scala armonie")));

        // --- Doubler ---
        var doppio = Modulo(L.T("Raddoppio"), L.T("Come se la stessa parte fosse cantata due volte: voce più piena e larga."),
            s => s.Doubler.On, (s, v) => s.Doubler.On = v);
        doppio.Parametri.Add(P(L.T("Stonatura"), 0, 30, 1, v => v.ToString("+0;-0;0", c) + " cent",
            s => s.Doubler.DetuneCents, (s, v) => s.Doubler.DetuneCents = v));
        doppio.Parametri.Add(P(L.T("Ritardo"), 5, 40, 1, ParametroViewModel.Ms,
            s => s.Doubler.DelayMs, (s, v) => s.Doubler.DelayMs = v));
        doppio.Parametri.Add(P(L.T("Apertura stereo"), 0, 100, 1, ParametroViewModel.Percento,
            s => s.Doubler.Width, (s, v) => s.Doubler.Width = v));
        doppio.Parametri.Add(P(L.T("Livello"), 0, 100, 1, ParametroViewModel.Percento,
            s => s.Doubler.Level, (s, v) => s.Doubler.Level = v));

        // --- Chorus / Flanger ---
        var coro = Modulo(L.T("Chorus e flanger"), L.T("Chorus: la voce si allarga. Flanger: l'effetto \"jet\" che sale e scende."),
            s => s.Chorus.On, (s, v) => s.Chorus.On = v);
        // The chorus mode has just these two hard-coded ids, unlike the lists built from
        // catalogues above.
        coro.Scelte.Add(new SceltaViewModel(L.T("Modo"), [new Opzione("chorus", "Chorus"), new Opzione("flanger", "Flanger")],
            () => Voce.Chorus.Mode, v => Cambia(s => s.Chorus.Mode = v, "modo")));
        coro.Parametri.Add(P(L.T("Velocità"), 0.1, 5, 0.1, v => v.ToString("0.0", c) + " Hz",
            s => s.Chorus.RateHz, (s, v) => s.Chorus.RateHz = v));
        coro.Parametri.Add(P(L.T("Profondità"), 0, 100, 1, ParametroViewModel.Percento,
            s => s.Chorus.Depth, (s, v) => s.Chorus.Depth = v));
        coro.Parametri.Add(P(L.T("Ritorno (flanger)"), 0, 90, 1, ParametroViewModel.Percento,
            s => s.Chorus.Feedback, (s, v) => s.Chorus.Feedback = v));
        coro.Parametri.Add(P(L.T("Livello"), 0, 100, 1, ParametroViewModel.Percento,
            s => s.Chorus.Level, (s, v) => s.Chorus.Level = v));

        // --- Eco ---
        var eco = Modulo(L.T("Eco"), L.T("Ripetizioni della voce, che si spengono piano."),
            s => s.Echo.On, (s, v) => s.Echo.On = v);
        eco.Parametri.Add(P(L.T("Tempo"), 40, 1500, 5, ParametroViewModel.Ms,
            s => s.Echo.TimeMs, (s, v) => s.Echo.TimeMs = v));
        eco.Parametri.Add(P(L.T("Ripetizioni"), 0, 90, 1, ParametroViewModel.Percento,
            s => s.Echo.Feedback, (s, v) => s.Echo.Feedback = v));
        eco.Parametri.Add(P(L.T("Taglio degli acuti"), 1000, 12000, 100, ParametroViewModel.Hz,
            s => s.Echo.HighCutHz, (s, v) => s.Echo.HighCutHz = v));
        eco.Parametri.Add(P(L.T("Livello"), 0, 100, 1, ParametroViewModel.Percento,
            s => s.Echo.Level, (s, v) => s.Echo.Level = v));
        eco.Interruttori.Add(new InterruttoreViewModel(L.T("Ping-pong (sinistra e destra)"),
            () => Voce.Echo.PingPong, v => Cambia(s => s.Echo.PingPong = v, "ping-pong")));

        // --- Riverbero ---
        var rv = Modulo(L.T("Riverbero"), L.T("L'ambiente intorno alla voce, da una stanza a uno stadio."),
            s => s.Reverb.On, (s, v) => s.Reverb.On = v);
        // ManopoleRiverbero is called once per loop, so each loop builds its own array. Per-voice
        // knobs go through P and Cambia. Shared knobs go through CambiaRiverbero and read
        // RiverberoComune.DiSerie() when no project is loaded.
        foreach (var m in ManopoleRiverbero())
            rv.Parametri.Add(P(m.Nome, m.Min, m.Max, m.Passo, m.Testo,
                s => m.Leggi(s.Reverb), (s, v) => m.Scrivi(s.Reverb, v)));
        // Le stesse manopole per il riverbero comune del progetto.
        foreach (var m in ManopoleRiverbero())
            ParametriRiverbero.Add(new ParametroViewModel(m.Nome, m.Min, m.Max, m.Passo, m.Testo,
                () => m.Leggi(_g.Progetto?.Riverbero.Impostazioni ?? RiverberoComune.DiSerie()),
                v => CambiaRiverbero(r => m.Scrivi(r, v), m.Nome),
                default, m.Leggi(RiverberoComune.DiSerie())));
    }

    /// <summary>
    /// Le manopole del riverbero, senza accensione: quelle della singola voce
    /// stanno nel modulo "Riverbero", quelle del comune nella riga dell'effetto.
    /// </summary>
    private static ManopolaRiverbero[] ManopoleRiverbero() =>
        [
            new(L.T("Dimensione"), 0, 100, 1, ParametroViewModel.Percento,
                r => r.Size, (r, v) => r.Size = v),
            new(L.T("Smorzamento"), 0, 100, 1, ParametroViewModel.Percento,
                r => r.Damping, (r, v) => r.Damping = v),
            new(L.T("Pre-delay"), 0, 200, 1, ParametroViewModel.Ms,
                r => r.PreDelayMs, (r, v) => r.PreDelayMs = v),
            new(L.T("Apertura stereo"), 0, 100, 1, ParametroViewModel.Percento,
                r => r.Width, (r, v) => r.Width = v),
            new(L.T("Taglio dei bassi"), 20, 1000, 10, ParametroViewModel.Hz,
                r => r.LowCutHz, (r, v) => r.LowCutHz = v),
            new(L.T("Livello"), 0, 100, 1, ParametroViewModel.Percento,
                r => r.Level, (r, v) => r.Level = v)
        ];

    /// <summary>
    /// One reverb knob: its label, range, step, formatter, and a getter/setter pair on
    /// ReverbSettings, reused for both reverb targets.
    /// </summary>
    private sealed record ManopolaRiverbero(string Nome, double Min, double Max, double Passo,
        Func<double, string> Testo, Func<ReverbSettings, double> Leggi,
        Action<ReverbSettings, double> Scrivi);

    private static string Intervallo(double v)
    {
        // Rounds first, so a slider value of 6.6 is named as 7.
        int n = (int)Math.Round(v);
        // Names the distance by its absolute size. Any value from 12 up falls to "ottava".
        var nome = Math.Abs(n) switch
        {
            0 => L.T("unisono"),
            1 => L.T("semitono"),
            2 => L.T("seconda"),
            3 => L.T("terza min."),
            4 => L.T("terza"),
            5 => L.T("quarta"),
            6 => L.T("tritono"),
            7 => L.T("quinta"),
            8 => L.T("sesta min."),
            9 => L.T("sesta"),
            10 => L.T("settima"),
            11 => L.T("settima magg."),
            _ => L.T("ottava")
        };
        // Adds the sign to every non-zero interval. Example: -7 gives "-7 quinta", and 0 gives
        // just "unisono".
        return n == 0 ? nome : n.ToString("+0;-0", System.Globalization.CultureInfo.CurrentCulture) + " " + nome;
    }

    /// <summary>
    /// Unknown ids, including the one for no character, fall back to "Nessuno".
    /// </summary>
    private static string NomeCarattere(string id) => id switch
    {
        "robot" => L.T("Robot"),
        "alien" => L.T("Alieno"),
        "radio" => L.T("Radio"),
        "telephone" => L.T("Telefono"),
        "megaphone" => L.T("Megafono"),
        "distortion" => L.T("Distorsione"),
        _ => L.T("Nessuno")
    };

    /// <summary>
    /// Maps 0 to 11 to note names. 11, and any value outside 0 to 10, gives "Si".
    /// </summary>
    public static string NomeNota(int n) => n switch
    {
        0 => L.T("Do"), 1 => L.T("Do♯"), 2 => L.T("Re"), 3 => L.T("Mi♭"), 4 => L.T("Mi"),
        5 => L.T("Fa"), 6 => L.T("Fa♯"), 7 => L.T("Sol"), 8 => L.T("La♭"), 9 => L.T("La"),
        10 => L.T("Si♭"), _ => L.T("Si")
    };

    /// <summary>
    /// An unrecognised scale id is labelled as chromatic, the same as "chromatic".
    /// </summary>
    private static string NomeScala(string id) => id switch
    {
        "chromatic" => L.T("Cromatica (tutte le note)"),
        "major" => L.T("Maggiore"),
        "minor" => L.T("Minore naturale"),
        "harmonic-minor" => L.T("Minore armonica"),
        "pentatonic-major" => L.T("Pentatonica maggiore"),
        "pentatonic-minor" => L.T("Pentatonica minore"),
        "blues" => L.T("Blues"),
        "dorian" => L.T("Dorica"),
        "mixolydian" => L.T("Misolidia"),
        "custom" => L.T("Note scelte a mano"),
        _ => L.T("Cromatica (tutte le note)")
    };

    /// <summary>
    /// Unknown voice types are labelled "Qualsiasi voce".
    /// </summary>
    private static string NomeVoce(string id) => id switch
    {
        "soprano" => L.T("Soprano"),
        "alto" => L.T("Contralto"),
        "tenor" => L.T("Tenore"),
        "baritone" => L.T("Baritono"),
        "bass" => L.T("Basso"),
        _ => L.T("Qualsiasi voce")
    };

    // ------------------------------------------------------------------ da modello a vista

    public void Rileggi()
    {
        // Set before any notification, so setters that bindings call during the reread discard
        // their writes. The finally block clears the flag even if a control throws.
        _inLettura = true;
        try
        {
            // L'elenco si rifà soltanto quando è cambiato.
            var elenco = _g.ElencoPreset(Traccia);
            // Compares with the default equality of SceltaPreset. Rebuilding only on a difference
            // avoids a Clear that would briefly empty the bound selection.
            if (!Preset.SequenceEqual(elenco))
            {
                Preset.Clear();
                foreach (var p in elenco) Preset.Add(p);
            }
            // Notified after the list is settled, so the getter finds the track's preset in the
            // current entries.
            OnPropertyChanged(nameof(PresetScelto));
            OnPropertyChanged(nameof(NotaPreset));
            OnPropertyChanged(nameof(Attivi));
            OnPropertyChanged(nameof(Residuo));
            OnPropertyChanged(nameof(RiparaSaturazioni));
            OnPropertyChanged(nameof(TogliContinua));
            OnPropertyChanged(nameof(Formanti));
            OnPropertyChanged(nameof(HaSala));
            OnPropertyChanged(nameof(StatoAnalisi));
            OnPropertyChanged(nameof(RiverberoAttivo));
            foreach (var m in Moduli) m.Rileggi();
            foreach (var p in ParametriPulizia) p.Rileggi();
            foreach (var p in ParametriIntonazione) p.Rileggi();
            foreach (var p in ParametriRiverbero) p.Rileggi();
            OnPropertyChanged(nameof(NotaIntonazione));
            Mandata.Rileggi();
        }
        finally { _inLettura = false; }
        // CanExecute is re-queried after the flag is cleared, because the commands depend on the
        // track's current preset and on the voice count.
        ComeInSalaCommand.NotifyCanExecuteChanged();
        SalvaPresetCommand.NotifyCanExecuteChanged();
        EliminaPresetCommand.NotifyCanExecuteChanged();
        CopiaSuTutteCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Manopole e interruttori nascono nella lingua in uso e non si ritraducono da
    /// soli: si ricostruiscono, si ricarica il pannello e si torna sulla voce che
    /// era in vista.
    /// </summary>
    public void LinguaCambiata()
    {
        // CreaControlli replaces the control lists with newly translated instances, and the
        // notifications below make views bind to them.
        CreaControlli();
        OnPropertyChanged(nameof(Moduli));
        OnPropertyChanged(nameof(ParametriPulizia));
        OnPropertyChanged(nameof(ParametriIntonazione));
        OnPropertyChanged(nameof(ParametriRiverbero));
        OnPropertyChanged(nameof(Mandata));
        // Remembers the track in view before Carica resets the selection to the first target.
        // Mostra then returns to that track if it is still listed.
        var fuoco = Bersaglio?.Traccia;
        Carica();
        if (fuoco is not null) Mostra(fuoco);
    }
}
