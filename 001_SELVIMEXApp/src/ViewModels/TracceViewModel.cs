using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELVIMEX.Core.Audio;
using static SELVIMEX.Core.I18n.L;
using SELVIMEX.Core.Progetti;

namespace SELVIMEX.App.ViewModels;

/// <summary>Stato dell'area delle tracce: la vista (zoom, scorrimento, segui) e i gesti di montaggio.</summary>
public sealed partial class TracceViewModel : ObservableObject
{
    public const double MinPixelPerSecondo = 0.5;
    public const double MaxPixelPerSecondo = 2000;
    public const double PixelAggancio = 8;

    private readonly Action<double> vaiA;
    private CancellationTokenSource? annulla;
    private Progetto? progetto;
    [ObservableProperty] private bool segui;
    [ObservableProperty] private double pixelPerSecondo;
    [ObservableProperty] private double scorrimentoX;
    [ObservableProperty] private double larghezzaVista;
    [ObservableProperty] private double posizione;
    private bool senzaForme;
    private ArchivioPicchi? archivio;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HaIntervallo))]
    private (double Da, double A)? intervallo;
    [ObservableProperty] private bool ripeti;
    private Presa presa;
    private double da;
    private bool mosso;
    private CorsiaViewModel? corsiaPresa;
    private Clip? clipPresa;
    private Marker? markerPreso;
    private List<(Clip Clip, double Inizio)> spostate;

    public TracceViewModel(Action<double> vaiA)
    {
        this.vaiA = vaiA;
        Corsie = [];
        segui = true;
        pixelPerSecondo = 20;
        larghezzaVista = 800;
        Scelte = [];
        spostate = [];
    }

    public ObservableCollection<CorsiaViewModel> Corsie { get; }
    public bool Vuoto => Corsie.Count == 0;

    /// <summary>Fine del progetto, in secondi.</summary>
    public double Durata { get; private set; }

    /// <summary>Qualcosa è cambiato e l'area delle tracce va ridipinta.</summary>
    public event Action? Ridisegna;

    private void Ridisegnare() => Ridisegna?.Invoke();

    public GestoreKaraoke? Karaoke { get; set; }
    public Func<TracciaProgetto, Inviluppo?>? Pulizia { get; set; }
    public Action<string?>? Modificato { get; set; }
    public Action<(double Da, double A)?>? RipetizioneCambiata { get; set; }
    public Func<string, string, Task<string?>>? ChiediTesto { get; set; }

    /// <summary>Rimette nei suoi limiti lo scorrimento, se li ha superati.</summary>
    private void AggiornaLimiti()
    {
        // Lo slider rilegge massimo e pagina.
        OnPropertyChanged(nameof(MassimoX));
        OnPropertyChanged(nameof(PaginaX));
        // Only the upper limit is enforced here; it matters when zooming in or a shorter project
        // shrinks the maximum.
        if (ScorrimentoX > MassimoX) ScorrimentoX = MassimoX;
    }

    partial void OnPixelPerSecondoChanged(double value)
    {
        AggiornaLimiti();
        Ridisegnare();
    }

    partial void OnScorrimentoXChanged(double value) => Ridisegnare();

    partial void OnLarghezzaVistaChanged(double value) => AggiornaLimiti();

    /// <summary>Quanto è largo l'area delle tracce, in secondi (con lo zoom attuale).</summary>
    public double SecondiVisibili => LarghezzaVista / PixelPerSecondo;

    public double XDaSecondi(double s) => (s - ScorrimentoX) * PixelPerSecondo;
    public double SecondiDaX(double x) => Math.Max(0, ScorrimentoX + x / PixelPerSecondo);

    /// <summary>Scorrimento massimo: la durata più due secondi di coda, meno quel che si vede.</summary>
    public double MassimoX => Math.Max(0, Durata + 2 - SecondiVisibili);

    /// <summary>Pagina dello slider orizzontale dell'area tracce: tutto quel che si vede.</summary>
    public double PaginaX => SecondiVisibili;

    [RelayCommand] private void ZoomPiu() => ZoomIntorno(1.5, XDaSecondi(Posizione));
    [RelayCommand] private void ZoomMeno() => ZoomIntorno(1 / 1.5, XDaSecondi(Posizione));

    /// <summary>Riporta zoom e scorrimento a far vedere tutto il brano.</summary>
    [RelayCommand]
    private void AdattaAllaFinestra()
    {
        // One extra second is added so the end isn't tight against the edge. Max(1, …) avoids a
        // huge zoom on an empty project. Example: 800 px for 39 s gives 20 px/s.
        PixelPerSecondo = Math.Clamp(LarghezzaVista / Math.Max(1, Durata + 1), MinPixelPerSecondo, MaxPixelPerSecondo);
        ScorrimentoX = 0;
    }

    /// <summary>Zoom che poggia sotto il puntatore e non sfora gli estremi.</summary>
    public void ZoomIntorno(double fattore, double x)
    {
        var pivot = SecondiDaX(x);
        PixelPerSecondo = Math.Clamp(PixelPerSecondo * fattore, MinPixelPerSecondo, MaxPixelPerSecondo);
        // Keep the second under the pointer at the same x. At x = 200 and 20 px/s, zooming 1.5×
        // gives 30 px/s, so scrolling moves by 200/20 − 200/30 ≈ 3.33 s.
        ScorrimentoX = Math.Clamp(pivot - x / PixelPerSecondo, 0, MassimoX);
    }

    /// <summary>Scrolla di qualche secondo, restando nei limiti.</summary>
    public void Scorri(double secondi) => ScorrimentoX = Math.Clamp(ScorrimentoX + secondi, 0, MassimoX);

    /// <summary>Porta la posizione di riproduzione dove indicato, entro la durata.</summary>
    public void Vai(double secondi) => vaiA(Math.Clamp(secondi, 0, Durata));

    /// <summary>Carica il progetto e i picchi delle sue tracce, poi adatta lo zoom alla finestra.</summary>
    public void Carica(Progetto progetto, ArchivioPicchi archivio,
        Func<TracciaProgetto, string?> leggibile, Func<TracciaProgetto, double> durataFile)
    {
        Scarica();
        this.progetto = progetto;
        this.archivio = archivio;
        // One token covers all the peak loads of this project. Scarica cancels it, so loads still
        // running for an old project are stopped.
        annulla = new CancellationTokenSource();
        var token = annulla.Token;
        foreach (var t in progetto.Tracce)
        {
            var wav = leggibile(t);
            var picchi = wav is null
                ? Task.FromException<Picchi>(new NotSupportedException())
                : Task.Run(() => archivio.Ottieni(wav, token), token);
            Corsie.Add(new CorsiaViewModel(t, picchi, durataFile(t)));
        }
        Durata = Montaggio.Fine(progetto);
        AggiornaSpente();
        OnPropertyChanged(nameof(Vuoto));
        OnPropertyChanged(nameof(Durata));
        AdattaAllaFinestra();
        AggiornaLimiti();
        AggiornaComandi();
        Ridisegnare();
    }

    /// <summary>Toglie tutte le tracce.</summary>
    public void Scarica()
    {
        annulla?.Cancel();
        annulla = null;
        progetto = null;
        Corsie.Clear();
        Scelte.Clear();
        presa = Presa.Nessuna;
        Intervallo = null;
        Durata = 0;
        Posizione = 0;
        ScorrimentoX = 0;
        OnPropertyChanged(nameof(Vuoto));
        AggiornaLimiti();
        AggiornaScelta();
        Ridisegnare();
    }

    /// <summary>Ricalcola quali tracce sono spente da muto/solo. Non altera il modello (solo vista).</summary>
    public void AggiornaSpente()
    {
        var solista = Corsie.Any(c => c.Traccia.Solo);
        // With at least one track on solo, every track not on solo is silenced. A muted track
        // stays silent even if it is on solo.
        foreach (var c in Corsie) c.Spenta = c.Traccia.Muto || (solista && !c.Traccia.Solo);
        Ridisegnare();
    }

    /// <summary>Fa rileggere alla vista le forme di dissolvenza e quelle scelte.</summary>
    public void Ricarica()
    {
        // Setting this flag makes both shape getters return -1 while the shape lists are
        // re-announced. The selection is then re-announced with its real value, so a list that was
        // rebuilt picks up the chosen shape again.
        senzaForme = true;
        OnPropertyChanged(nameof(FormeEntrata));
        OnPropertyChanged(nameof(FormeUscita));
        OnPropertyChanged(nameof(FormaEntrataScelta));
        OnPropertyChanged(nameof(FormaUscitaScelta));
        senzaForme = false;
        OnPropertyChanged(nameof(FormaEntrataScelta));
        OnPropertyChanged(nameof(FormaUscitaScelta));
        Ridisegnare();
    }

    /// <summary>Sostituisce i picchi di una traccia dopo una rimodellazione della sua sorgente.</summary>
    public void RicaricaForma(TracciaProgetto t, string? wav)
    {
        var i = Corsie.ToList().FindIndex(c => c.Traccia == t);
        if (i < 0 || archivio is null || annulla is null || wav is null) return;
        var token = annulla.Token;
        var a = archivio;
        // The lane is replaced rather than edited, and it keeps its muted state, which is only
        // recalculated by AggiornaSpente.
        Corsie[i] = new CorsiaViewModel(t, Task.Run(() => a.Ottieni(wav, token), token), Corsie[i].DurataFile)
        {
            Spenta = Corsie[i].Spenta
        };
        Ridisegnare();
    }

    /// <summary>Rimette sullo schermo quel che annulla/ripeti ha rimesso nel progetto.</summary>
    public void Ripristinato()
    {
        Scelte.Clear();
        presa = Presa.Nessuna;
        AggiornaDurata();
        AggiornaSpente();
        AggiornaScelta();
    }

    /// <summary>Aggiorna tutte le corsie e, se la riproduzione gira, sposta lo scorrimento per seguirla.</summary>
    public void Tick(double secondi, bool suona)
    {
        var cambiato = false;
        // The compound assignment calls Aggiorna on every lane, not only until the first one
        // reports a change.
        foreach (var c in Corsie) cambiato |= c.Aggiorna();
        if (secondi != Posizione)
        {
            Posizione = secondi;
            cambiato = true;
            // Follow playback only when the user is not holding anything. The view scrolls when
            // the playhead goes before it or past 90% of it. The playhead is then put 10% in from
            // the left: with 40 s visible and playback at 100 s, scrolling goes to 96 s.
            if (suona && Segui && presa == Presa.Nessuna
                && (secondi < ScorrimentoX || secondi > ScorrimentoX + SecondiVisibili * 0.9))
                ScorrimentoX = Math.Clamp(secondi - SecondiVisibili * 0.1, 0, MassimoX);
        }
        if (cambiato) Ridisegnare();
    }

    partial void OnIntervalloChanged((double Da, double A)? value)
    {
        // Loop cannot stay on without a range.
        if (value is null) Ripeti = false;
        else if (Ripeti) RipetizioneCambiata?.Invoke(value);
        AggiornaComandi();
        Ridisegnare();
    }

    partial void OnRipetiChanged(bool value)
    {
        // Turning loop on with no range is undone at once. The reset comes back here with false
        // and passes null to the callback.
        if (value && Intervallo is null)
        {
            Ripeti = false;
            return;
        }
        // Passing null tells the listener that looping has stopped.
        RipetizioneCambiata?.Invoke(value ? Intervallo : null);
        Ridisegnare();
    }

    // --- montaggio ---

    /// <summary>Clip scelti, anche su corsie diverse.</summary>
    public HashSet<Clip> Scelte { get; }
    public bool HaScelta => Scelte.Count > 0;

    // --- marker ---

    /// <summary>Marker del progetto aperto, da mostrare sul righello.</summary>
    public IReadOnlyList<Marker> Marker => progetto?.Marker ?? [];

    /// <summary>Sceglie una sola clip, togliendo le altre.</summary>
    public void Scegli(Clip clip)
    {
        // Clicking a clip that is already selected keeps the whole multiple selection.
        if (Scelte.Contains(clip)) return;
        Scelte.Clear();
        Scelte.Add(clip);
        AggiornaScelta();
    }

    public void TogliScelta()
    {
        Scelte.Clear();
        Intervallo = null;
        AggiornaScelta();
    }

    private bool HaClip => Corsie.Any(c => c.Clip.Count > 0);

    /// <summary>Traccia su cui si è fatto click, perché il mixer la scelga e mostri i suoi parametri.</summary>
    public Action<TracciaProgetto>? TracciaScelta { get; set; }

    /// <summary>Dopo ogni scelta, se le clip scelte stanno tutte su una traccia, quella passa al mixer.</summary>
    private void AggiornaScelta()
    {
        if (Scelte.Count > 0)
        {
            // Selected clips may sit on several tracks. The mixer is told only when they all
            // belong to one track.
            var tracce = Corsie.Where(c => c.Clip.Any(Scelte.Contains)).Select(c => c.Traccia).Distinct().ToList();
            if (tracce.Count == 1) TracciaScelta?.Invoke(tracce[0]);
        }
        OnPropertyChanged(nameof(HaScelta));
        OnPropertyChanged(nameof(GuadagnoScelta));
        OnPropertyChanged(nameof(EntrataScelta));
        OnPropertyChanged(nameof(UscitaScelta));
        OnPropertyChanged(nameof(FormaEntrataScelta));
        OnPropertyChanged(nameof(FormaUscitaScelta));
        AggiornaComandi();
        Ridisegnare();
    }

    private void AggiornaComandi()
    {
        DividiCommand.NotifyCanExecuteChanged();
        EliminaCommand.NotifyCanExecuteChanged();
        TogliIntervalloCommand.NotifyCanExecuteChanged();
        RimettiInteraCommand.NotifyCanExecuteChanged();
        AggiungiMarkerCommand.NotifyCanExecuteChanged();
    }

    private void AggiornaDurata()
    {
        Durata = progetto == null ? 0 : Montaggio.Fine(progetto);
        OnPropertyChanged(nameof(Durata));
        AggiornaLimiti();
    }

    /// <summary>
    /// The optional label is passed unchanged to Modificato.
    /// </summary>
    private void Fatto(string? unione = null)
    {
        AggiornaDurata();
        AggiornaScelta();
        Modificato?.Invoke(unione);
    }

    private IEnumerable<CorsiaViewModel> CorsieScelte => Corsie.Where(c => c.Clip.Any(Scelte.Contains));

    /// <summary>Divide i clip scelti (o, senza scelta, tutti quelli sotto alla posizione) nel punto di riproduzione.</summary>
    [RelayCommand(CanExecute = nameof(HaClip))]
    private void Dividi()
    {
        if (progetto == null) return;
        var n = 0;
        if (Scelte.Count > 0)
        {
            foreach (var c in Corsie)
                foreach (var clip in c.Clip.Where(Scelte.Contains).ToList())
                    if (Montaggio.Dividi(c.Traccia, clip, Posizione) is not null) n++;
        }
        else
        {
            n = Montaggio.DividiTutte(progetto, Posizione);
        }
        // Nothing was split, so no change is reported and the selection stays.
        if (n == 0) return;
        Scelte.Clear();
        Fatto();
    }

    /// <summary>Divide il clip nel punto indicato.</summary>
    public void DividiQui(CorsiaViewModel corsia, Clip clip, double secondi)
    {
        if (Montaggio.Dividi(corsia.Traccia, clip, secondi) is null) return;
        Scelte.Clear();
        Fatto();
    }

    [RelayCommand(CanExecute = nameof(HaScelta))]
    private void Elimina()
    {
        var ok = false;
        foreach (var c in Corsie)
            foreach (var clip in c.Clip.Where(Scelte.Contains).ToList())
                ok |= Montaggio.Elimina(c.Traccia, clip);
        Scelte.Clear();
        // The selection was cleared anyway, so the view must be refreshed even when nothing was
        // deleted.
        if (ok) Fatto(); else AggiornaScelta();
    }

    public bool HaIntervallo => Intervallo != null;

    /// <summary>Toglie l'intervallo dalle tracce delle clip scelte, o da tutte se non c'è scelta.</summary>
    [RelayCommand(CanExecute = nameof(HaIntervallo))]
    private void TogliIntervallo()
    {
        if (Intervallo is not var (da, a)) return;
        // With no selection, the range is cut from every track.
        var corsie = Scelte.Count > 0 ? CorsieScelte.ToList() : Corsie.ToList();
        var ok = false;
        foreach (var c in corsie) ok |= Montaggio.TogliIntervallo(c.Traccia, da, a);
        Scelte.Clear();
        if (ok) Fatto();
        else AggiornaScelta();
    }

    [RelayCommand(CanExecute = nameof(HaScelta))]
    private void RimettiIntera()
    {
        foreach (var c in CorsieScelte.ToList())
            Montaggio.RimettiIntera(c.Traccia, c.DurataFile);
        Scelte.Clear();
        Fatto();
    }

    /// <summary>Aggiunge un marker alla posizione di riproduzione.</summary>
    [RelayCommand(CanExecute = nameof(HaClip))]
    private void AggiungiMarker() => AggiungiMarkerA(Posizione);

    /// <summary>Aggiunge un marker nel punto indicato.</summary>
    public void AggiungiMarkerA(double secondi)
    {
        if (progetto is null || Montaggio.AggiungiMarker(progetto, secondi) is null) return;
        Fatto();
    }

    /// <summary>Toglie quel marker.</summary>
    public void EliminaMarker(Marker m)
    {
        if (progetto?.Marker.Remove(m) != true) return;
        Fatto();
    }

    /// <summary>Cambia nome al marker: chiede il nuovo testo; se si annulla lo lascia com'è.</summary>
    public async Task RinominaMarker(Marker m)
    {
        if (ChiediTesto is null) return;
        // A null answer means the dialog was cancelled.
        var testo = await ChiediTesto(T("Nome del marker:"), m.Nome);
        if (testo is null) return;
        testo = testo.Trim();
        // The marker may have been removed while the dialog was open, and an unchanged name is not
        // reported as a change.
        if (testo == m.Nome || progetto?.Marker.Contains(m) != true) return;
        m.Nome = testo;
        Fatto();
    }

    /// <summary>
    /// Getters show the value of the first selected clip in lane order; setters write to all
    /// selected clips.
    /// </summary>
    private Clip? PrimaScelta => Corsie.SelectMany(c => c.Clip).FirstOrDefault(Scelte.Contains);

    public decimal? GuadagnoScelta
    {
        get => PrimaScelta is { } c ? (decimal)c.GuadagnoDb : null;
        set
        {
            // A cleared field (null) or an empty selection changes nothing.
            if (value is not { } v || Scelte.Count == 0) return;
            foreach (var c in Scelte) Montaggio.ImpostaGuadagno(c, (double)v);
            Fatto("guadagno clip");
        }
    }

    public decimal? EntrataScelta
    {
        get => PrimaScelta is { } c ? Math.Round((decimal)c.DissolvenzaIn, 3) : null;
        set
        {
            if (value is not { } v || Scelte.Count == 0) return;
            foreach (var c in Scelte) Montaggio.ImpostaDissolvenzaIn(c, (double)v);
            Fatto("entrata clip");
        }
    }

    public decimal? UscitaScelta
    {
        get => PrimaScelta is { } c ? Math.Round((decimal)c.DissolvenzaOut, 3) : null;
        set
        {
            if (value is not { } v || Scelte.Count == 0) return;
            foreach (var c in Scelte) Montaggio.ImpostaDissolvenzaOut(c, (double)v);
            Fatto("uscita clip");
        }
    }

    public IReadOnlyList<FormaScelta> FormeEntrata => Forme(false);
    public IReadOnlyList<FormaScelta> FormeUscita => Forme(true);

    private static FormaScelta[] Forme(bool uscita)
    {
        string[] nomi = [T("Potenza costante"), T("Lineare"), T("A S"), T("Lenta"), T("Veloce")];
        return Enum.GetValues<FormaDissolvenza>().Select(f =>
        {
            var punti = Enumerable.Range(0, 17).Select(i =>
            {
                var x = i / 16f;
                var g = Dissolvenze.Guadagno(f, uscita ? 1 - x : x);
                // Invariant culture keeps the dot as the decimal separator that the path syntax
                // needs. Each of the 17 points falls in a 20 × 12 box, with gain 1 drawn at the
                // top. For a fade-out the curve is read backwards.
                return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{x * 20:0.##},{12 - g * 12:0.##}");
            });
            // The names are taken by the enum's numeric value, so they depend on the enum order
            // matching this array.
            return new FormaScelta(nomi[(int)f], Avalonia.Media.Geometry.Parse("M" + string.Join(" L", punti)));
        }).ToArray();
    }

    public int FormaEntrataScelta
    {
        // -1 means no shape is chosen: either no clip is selected or the lists are being
        // re-announced.
        get => senzaForme ? -1 : PrimaScelta is { } c ? (int)c.FormaIn : -1;
        set
        {
            // Picking the shape that is already set is not reported as a change.
            if (value < 0 || Scelte.Count == 0 || value == FormaEntrataScelta) return;
            foreach (var c in Scelte) c.FormaIn = (FormaDissolvenza)value;
            Fatto("forma entrata clip");
        }
    }

    public int FormaUscitaScelta
    {
        get => senzaForme ? -1 : PrimaScelta is { } c ? (int)c.FormaOut : -1;
        set
        {
            if (value < 0 || Scelte.Count == 0 || value == FormaUscitaScelta) return;
            foreach (var c in Scelte) c.FormaOut = (FormaDissolvenza)value;
            Fatto("forma uscita clip");
        }
    }

    /// <summary>Cosa c'è in mano adesso, per disegnare le guide di gancio.</summary>
    public Presa PresaAttuale => presa;

    /// <summary>Clic o inizio trascinamento: prepara il gesto, non muove ancora nulla.</summary>
    public void Premi(Presa presa, double secondi, CorsiaViewModel? corsia = null,
        Clip? clip = null, Marker? marker = null, bool aggiungi = false)
    {
        this.presa = presa;
        da = secondi;
        mosso = false;
        corsiaPresa = corsia;
        clipPresa = clip;
        markerPreso = marker;
        switch (presa)
        {
            case Presa.Cursore:
                // Without the add key, clicking the ruler also clears the selection.
                if (!aggiungi && Scelte.Count > 0) { Scelte.Clear(); AggiornaScelta(); }
                Vai(secondi);
                break;
            case Presa.Intervallo:
                da = Aggancia(secondi);
                break;
            // The guard applies to the whole pattern: without a clip, none of these grabs starts.
            case Presa.Sposta or Presa.Inizio or Presa.Fine or Presa.DissolvenzaIn or Presa.DissolvenzaOut when clip is not null:
                // Aggiungendo, un clic su una clip già scelta la toglie dalla selezione invece di trascinare.
                if (aggiungi && presa == Presa.Sposta && Scelte.Contains(clip)) { Scelte.Remove(clip); this.presa = Presa.Nessuna; }
                else if (aggiungi) Scelte.Add(clip);
                else if (!Scelte.Contains(clip) || presa != Presa.Sposta) { Scelte.Clear(); Scelte.Add(clip); }
                // Save each selected clip's start when the press begins. Sposta measures every
                // drag from these saved starts.
                spostate = Scelte.Select(c => (Clip: c, Inizio: c.Inizio)).ToList();
                AggiornaScelta();
                break;
            case Presa.Marker when marker is not null:
                break;
            default:
                this.presa = Presa.Nessuna;
                break;
        }
    }

    /// <summary>Trascinamento: applica il gesto man mano che il puntatore si muove.</summary>
    public void Muovi(double secondi)
    {
        if (presa == Presa.Nessuna) return;
        // Until the pointer has moved 3 pixels from the press point, nothing happens, so a plain
        // click stays a click. Once the drag has started, this check is skipped.
        if (!mosso && Math.Abs(secondi - da) * PixelPerSecondo < 3) return;
        mosso = true;
        switch (presa)
        {
            case Presa.Cursore:
                Vai(secondi);
                return;
            case Presa.Intervallo:
                var agganciato = Aggancia(secondi);
                // Order the two ends so that Da is never greater than A, whichever way the drag
                // goes.
                Intervallo = agganciato > da ? (da, agganciato) : (agganciato, da);
                return;
            case Presa.Sposta:
                Sposta(secondi - da);
                break;
            case Presa.Inizio:
                if (clipPresa is not null) Montaggio.AccorciaInizio(clipPresa, Aggancia(secondi, clipPresa));
                break;
            case Presa.Fine:
                if (clipPresa is not null)
                    Montaggio.AccorciaFine(clipPresa, Aggancia(secondi, clipPresa), corsiaPresa?.DurataFile ?? clipPresa.FineSorgente);
                break;
            case Presa.DissolvenzaIn:
                if (clipPresa is not null) Montaggio.ImpostaDissolvenzaIn(clipPresa, secondi - clipPresa.Inizio);
                break;
            case Presa.DissolvenzaOut:
                if (clipPresa is not null) Montaggio.ImpostaDissolvenzaOut(clipPresa, clipPresa.Fine - secondi);
                break;
            case Presa.Marker:
                // A marker is never placed before 0.
                if (markerPreso is not null) markerPreso.Posizione = Math.Max(0, Aggancia(secondi));
                break;
        }
        // Fade drags change the values shown in the fade fields, so they are re-announced.
        OnPropertyChanged(nameof(EntrataScelta));
        OnPropertyChanged(nameof(UscitaScelta));
        Ridisegnare();
    }

    /// <summary>Rilascio del puntatore: clic sul vuoto o fine di un trascinamento.</summary>
    public void Rilascia()
    {
        var fatta = presa;
        // Clear the grab first, so every return path below leaves no gesture active.
        presa = Presa.Nessuna;
        if (fatta == Presa.Nessuna || fatta == Presa.Cursore) return;
        // If the pointer never moved, the press counts as a click and the project is not changed.
        if (!mosso)
        {
            // Clic senza trascinare: su un marker si va alla sua posizione, altrimenti al punto premuto.
            if (fatta == Presa.Marker && markerPreso is { } m) Vai(m.Posizione);
            else Vai(da);
            return;
        }
        switch (fatta)
        {
            case Presa.Intervallo:
                // L'intervallo non modifica il progetto.
                return;
            case Presa.Sposta:
                // Dragging can change the order of clips on any lane, so every lane is sorted
                // again.
                foreach (var c in Corsie) Montaggio.Ordina(c.Traccia);
                break;
            case Presa.Marker:
                if (progetto is not null) Montaggio.OrdinaMarker(progetto);
                break;
        }
        Fatto();
    }

    private void Sposta(double delta)
    {
        if (spostate.Count == 0) return;
        var soglia = PixelAggancio / PixelPerSecondo;
        // I punti di aggancio, senza le clip scelte, si calcolano una volta sola.
        var punti = PuntiAggancio(c => Scelte.Contains(c), null).ToList();
        // Aggancia il bordo del gruppo più vicino a un punto.
        var migliore = double.MaxValue;

        // For each moved clip, try both its start and its end against every snap point. Keep the
        // signed gap that has the smallest absolute value; its sign says which way the group has
        // to shift.
        foreach (var (c, inizio) in spostate)
        {
            foreach (var bordo in new[] { inizio + delta, inizio + c.Durata + delta })
                foreach (var punto in punti)
                    if (Math.Abs(punto - bordo) < Math.Abs(migliore)) migliore = punto - bordo;
        }

        // The snap radius is 8 pixels converted to seconds. At 20 px/s that is 0.4 s, so a gap of
        // 0.3 s is closed and a gap of 0.5 s is left alone.
        if (Math.Abs(migliore) <= soglia) delta += migliore;
        // Stop the whole group when its earliest clip reaches 0. With starts of 2 s and 5 s, a
        // delta of -3 s becomes -2 s.
        delta = Math.Max(delta, -spostate.Min(x => x.Inizio));
        // The offset is applied to the start positions saved at press time, not the current ones,
        // so small repeated moves don't add up.
        foreach (var (c, inizio) in spostate) c.Inizio = inizio + delta;
    }

    private double Aggancia(double secondi, Clip? esclusa = null)
    {
        var soglia = PixelAggancio / PixelPerSecondo;
        var risultato = secondi;
        // When dragging the range itself, its own ends are not snap points. The marker being
        // dragged and the clip being trimmed are also left out. Because the radius shrinks to each
        // hit, the nearest point wins.
        foreach (var punto in PuntiAggancio(c => c == esclusa, markerPreso, presa != Presa.Intervallo))
            if (Math.Abs(punto - secondi) <= soglia) { soglia = Math.Abs(punto - secondi); risultato = punto; }
        return risultato;
    }

    /// <summary>Punti che il puntatore può agganciare: inizio, cursore, intervallo, marker e bordi dei clip.</summary>
    private IEnumerable<double> PuntiAggancio(Func<Clip, bool> escludi, Marker? markerEscluso, bool conIntervallo = true)
    {
        // Point 0 and the playhead are always snap points.
        yield return 0;
        yield return Posizione;
        if (conIntervallo && Intervallo is var (da, a))
        {
            yield return da;
            yield return a;
        }
        foreach (var m in Marker)
            if (m != markerEscluso) yield return m.Posizione;
        foreach (var c in Corsie)
            foreach (var clip in c.Clip)
                if (!escludi(clip)) { yield return clip.Inizio; yield return clip.Fine; }
    }
}
