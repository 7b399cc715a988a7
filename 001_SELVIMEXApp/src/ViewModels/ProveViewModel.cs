using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELVIMEX.App.Services;
using SELVIMEX.Core.I18n;
using SELVIMEX.Core.Karaoke;
using SELVIMEX.Core.Progetti;
using System.Collections.ObjectModel;

namespace SELVIMEX.App.ViewModels;

/// <summary>Una riga sul foglio delle prove: la sorgente da cui prendere la voce, e dove si vede quello che vale.</summary>
public sealed record ProvaInElenco(string Colonna, string Nome, string Stato, IRelayCommand Togli);

/// <summary>Una registrazione della stessa voce, trovata accanto al brano, che si può aggiungere con un clic.</summary>
public sealed record ProvaSuggerita(string Nome, IRelayCommand Aggiungi);

/// <summary>Il foglio delle prove: per ciascuna voce del progetto, le registrazioni aggiunte come prove e, riga per riga,
/// quale di esse usare. Su ciascuna voce lascia due cose — <b>aggiungere</b> una registrazione e <b>partire da quelle
/// scelte</b>.</summary>
public sealed partial class ProveViewModel : ObservableObject
{
    private readonly GestoreElaborati _g;
    private readonly GestoreKaraoke _k;
    private readonly IDialoghi _dialoghi;

    /// <summary>Le voci del progetto che si possono mettere a confronto: le tracce di tipo <c>voce</c>.</summary>
    public ObservableCollection<VoceProve> Voci { get; } = [];

    /// <summary>Vero quando il progetto ha più di una voce — e soltanto allora c'è qualcosa da scegliere.</summary>
    public bool PiuVoci => Voci.Count > 1;

    /// <summary>La voce di cui si stanno guardando le prove. Cambiarla rifà il foglio da lì.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AggiungiProvaCommand)), NotifyCanExecuteChangedFor(nameof(ScegliMiglioriCommand)), NotifyCanExecuteChangedFor(nameof(TuttoOriginaleCommand))]
    private VoceProve? _voce;

    /// <summary>
    /// Set while Carica refills Voci. It stops each Voce assignment from reloading halfway, and
    /// Carica then reloads once at the end.
    /// </summary>
    private bool _inLettura;

    partial void OnVoceChanged(VoceProve? value)
    {
        // Reloading here keeps the sheet in step when the user picks another voice. Carica
        // suppresses it through _inLettura.
        if (!_inLettura) Ricarica();
    }

    public ProveViewModel(GestoreElaborati g, GestoreKaraoke k, IDialoghi dialoghi)
    {
        _g = g;
        _k = k;
        _dialoghi = dialoghi;
        // Le prove stanno nel progetto, e il gestore avvisa a ogni cambiamento: il foglio si rifà da lì.
        g.Cambiati += Ricarica;
        // E lo stesso vale per il testo del brano: il foglio misura le prove <b>su</b> quel testo, e senza non ce n'è nessuna.
        k.Cambiati += Ricarica;
    }

    /// <summary>Che cosa si legge sotto l'intestazione di una colonna.</summary>
    public IReadOnlyList<string> Colonne { get; private set; } = [];

    /// <summary>Le prove aggiunte, nell'ordine in cui lo sono.</summary>
    public IReadOnlyList<ProvaInElenco> Prove { get; private set; } = [];

    /// <summary>Le registrazioni della stessa voce che si trovano accanto al brano e non sono ancora qui.</summary>
    public IReadOnlyList<ProvaSuggerita> Suggerite { get; private set; } = [];

    /// <summary>False quando non ce ne sono — e allora la riga non c'è.</summary>
    public bool HaSuggerite => Suggerite.Count > 0;

    /// <summary>Le righe del brano, ciascuna con una cella per colonna. Vuoto finché non c'è voce, né almeno una prova.</summary>
    public IReadOnlyList<RigaProve> Righe { get; private set; } = [];

    /// <summary>False quando la voce del brano non ha prove (nessuna colonna da mettere a confronto) — e allora non ci sono
    /// nemmeno righe da mostrare. Duplica la condizione di <see cref="Righe"/> vuoto, ma come proprietà di
    /// legatura: lo stile non sa valutare «vuoto» da sé.</summary>
    public bool HaRighe => Righe.Count > 0 && Prove.Count > 0;

    /// <summary>O il motivo per cui non c'è niente, o un avvertimento utile.</summary>
    public string Nota { get; private set; } = "";

    /// <summary>False quando non c'è niente da dire — e allora il cartello tace del tutto.</summary>
    public bool HaNota => Nota.Length > 0;

    [ObservableProperty]
    private string _esito = "";

    /// <summary>Riempie l'elenco delle voci dal progetto e mette il foglio a fuoco sulla prima.</summary>
    public void Carica()
    {
        _inLettura = true;
        try
        {
            Voci.Clear();
            // Le voci del progetto <i>attivo</i>.
            foreach (var t in _g.Progetto?.Tracce.Where(t => t.Tipo == "voce") ?? [])
                Voci.Add(new VoceProve(t, t.Nome));
            // Null when the project has no voice track. Ricarica then shows the "no voice" note
            // and empty lists.
            Voce = Voci.FirstOrDefault();
        }
        finally { _inLettura = false; }
        // Raised after the flag is cleared so that PiuVoci is read from the finished list.
        Esito = "";
        OnPropertyChanged(nameof(PiuVoci));
        Ricarica();
    }

    /// <summary>Vuota la vista. Le prove non si toccano.</summary>
    public void Scarica()
    {
        Voci.Clear();
        // Setting Voce to null goes through OnVoceChanged and already reloads. The explicit
        // Ricarica below also covers the case where Voce was already null.
        Voce = null;
        Esito = "";
        OnPropertyChanged(nameof(PiuVoci));
        Ricarica();
    }

    /// <summary>Rifà il foglio dalla voce scelta: colonne, prove, registrazioni suggerite, righe del brano e nota.
    /// Ogni cella di una riga nasce <b>dalle colonne</b>, così che righe e colonne abbiano sempre la stessa lunghezza.</summary>
    public void Ricarica()
    {
        var t = Voce?.Traccia;
        var prove = t?.Prove ?? [];
        Colonne = new[] { L.T("Originale") }.Concat(prove.Select((_, i) => L.T("Prova {0}", i + 1))).ToList();
        // Take i is shown under Colonne[i + 1] and removed as index i + 1, because index 0 is the
        // original. The command captures i, so it goes stale after the next reload; the manager's
        // Cambiati event triggers that reload.
        Prove = t == null ? [] : [.. prove.Select((p, i) => new ProvaInElenco(Colonne[i + 1], p.Nome,
            _g.InLettura(p) ? L.T("Lettura della prova…")
                : _g.Pronta(p) == null ? L.T("La prova non si legge.") : "",
            new RelayCommand(() => _g.TogliProva(t, i + 1))))];

        // Le registrazioni suggerite dal gestore che non sono ancora tra le prove: si rifanno a ogni ricarica, così che una
        // registrazione che arrivi o sparisca basta a farla comparire o sparire, senza un comando a posta.
        var gia = prove.Select(p => Path.GetFullPath(p.Cartella)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Suggestions are compared as full paths, ignoring case, so a folder already added under a
        // different relative form or case is not suggested again.
        Suggerite = t == null ? [] : [.. _g.Suggerite.Where(s => !gia.Contains(Path.GetFullPath(s)))
            .Select(s => new ProvaSuggerita(Path.GetFileName(s), new RelayCommand(() => Aggiungi(t, s))))];

        // Column 0 is the original and column k is take k, so k is passed straight to the
        // manager's score, choice and pick calls. Each cell is built from Colonne, so every row
        // has exactly as many cells as there are columns.
        Righe = t == null || prove.Count == 0 ? [] : [.. _g.Righe(t).Select(r => new RigaProve(r, Colonne.Select((c, k) =>
        {
            // A score is shown only when the take was sung enough on that line; otherwise the cell
            // has no number and only the explanation from Spiega.
            var m = _g.Voto(t, r, k);
            return new CellaProva(c, new VotoViewModel(c, Brushes.Transparent,
                    m is { CantataAbbastanza: true } ? m.Voto : null, VotoViewModel.Spiega(m)),
                Scelta: _g.Scelta(t, r) == k, new RelayCommand(() => _g.Scegli(t, r, k)));
        }).ToList()))];

        // Il motivo per cui il foglio è vuoto, quando lo è.
        Nota = t == null ? L.T("Nessuna voce nella registrazione.")
             : !_k.HaTesto ? L.T("Le prove si scelgono riga per riga: serve il testo del brano.")
             : prove.Count == 0 ? L.T("Aggiungi un'altra registrazione dello stesso brano: poi scegli per ogni riga da quale prenderla.") : "";
        // The sheet's lists are plain properties replaced whole, so the view only sees them
        // through these notifications, raised after everything has been rebuilt.
        OnPropertyChanged(nameof(Colonne)); OnPropertyChanged(nameof(Prove)); OnPropertyChanged(nameof(Suggerite));
        OnPropertyChanged(nameof(HaSuggerite)); OnPropertyChanged(nameof(Righe)); OnPropertyChanged(nameof(HaRighe)); OnPropertyChanged(nameof(Nota)); OnPropertyChanged(nameof(HaNota));
        // HaProve depends on the take count and on the lyrics, and neither is observable, so both
        // commands are re-evaluated on every reload.
        ScegliMiglioriCommand.NotifyCanExecuteChanged();
        TuttoOriginaleCommand.NotifyCanExecuteChanged();
    }

    private bool HaVoce => Voce != null;

    /// <summary>Aggiunge una cartella come prova della voce, la legge e lascia il foglio a fuoco lì sopra.</summary>
    [RelayCommand(CanExecute = nameof(HaVoce))]
    private async Task AggiungiProva()
    {
        var t = Voce?.Traccia; if (t is null) return;
        var cartella = await _dialoghi.ScegliCartella();
        // A cancelled dialog leaves the sheet and the outcome text unchanged.
        if (cartella is null) return;
        Aggiungi(t, cartella);
    }

    /// <summary>Una registrazione come prova, e il foglio a fuoco lì sopra.</summary>
    private void Aggiungi(TracciaProgetto t, string cartella)
    {
        // A null result from the manager clears any earlier message.
        Esito = _g.AggiungiProva(t, cartella) ?? "";
        Ricarica();
    }

    /// <summary>
    /// Needs at least one take and the lyrics, because takes are compared line by line on the
    /// lyrics.
    /// </summary>
    private bool HaProve => Voce?.Traccia.Prove?.Count > 0 && _k.HaTesto;

    /// <summary>La prova che su ciascuna riga supera l'originale, e in quante ha cambiato qualcosa — sulla voce del foglio.</summary>
    [RelayCommand(CanExecute = nameof(HaProve))]
    private void ScegliMigliori()
    {
        var t = Voce?.Traccia; if (t is null) return;
        // n is the number of rows whose choice changed. At 0 a different message is shown.
        var n = _g.ScegliMigliori(t);
        Esito = n == 0 ? L.T("Le righe scelte sono già le migliori.") : L.T("Righe cambiate: {0} (Ctrl+Z per tornare indietro).", n);
    }

    /// <summary>Tutte le righe dell'originale: il punto da cui partire a mano.</summary>
    [RelayCommand(CanExecute = nameof(HaProve))]
    private void TuttoOriginale()
    {
        var t = Voce?.Traccia; if (t is null) return;
        _g.TuttoOriginale(t);
        // Clears any earlier outcome, such as the count left by ScegliMigliori.
        Esito = "";
    }
}

/// <summary>Una scelta del menù di una cella: il valore e la scritta da vedere. Per l'originale non c'è un valore.</summary>
public sealed record SceltaValore(int? Valore, string Nome)
{
    /// <summary>
    /// The cell menu shows this text for each choice.
    /// </summary>
    public override string ToString() => Nome;
}
