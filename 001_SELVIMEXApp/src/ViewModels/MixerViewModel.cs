using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using SELVIMEX.Core.Audio;
using SELVIMEX.Core.Progetti;
using SELVIMEX.Core.I18n;
using SELVIMEX.Core.Karaoke;

namespace SELVIMEX.App.ViewModels;

/// <summary>
/// Il banco di missaggio: la striscia di ogni traccia e il volume generale, con i
/// livelli.
/// </summary>
public sealed partial class MixerViewModel : ObservableObject
{
    private readonly Action<string?> modificato;
    private readonly Func<TracciaProgetto, AnalisiVoce?> analisi;
    private Progetto? _progetto;
    private Mixer? _mixer;
    [ObservableProperty] private double _livelloL = Misuratore.Minimo;
    [ObservableProperty] private double _livelloR = Misuratore.Minimo;
    [ObservableProperty] private double _tenutaL = Misuratore.Minimo;
    [ObservableProperty] private double _tenutaR = Misuratore.Minimo;
    [ObservableProperty] private bool _saturato;
    private int _giriL, _giriR; // dopo quanti giri i picchi tenuti tornano giù
    private double _masterDb;
    private int _giriBase; // ogni quanto si rilegge il canto sopra la base

    public MixerViewModel(Action<string?> modificato, Func<TracciaProgetto, AnalisiVoce?> analisi)
    {
        this.modificato = modificato;
        this.analisi = analisi;
        Canali = [];
    }

    /// <summary>Le strisce, nell'ordine di missaggio.</summary>
    public ObservableCollection<CanaleViewModel> Canali { get; }

    public bool Vuoto => Canali.Count == 0;

    public event Action? MutoSoloCambiati;

    public void Carica(Progetto progetto, Mixer? mixer)
    {
        _progetto = progetto;
        _mixer = mixer;
        Canali.Clear();
        for (var i = 0; i < progetto.Tracce.Count; i++)
        {
            // A track with no matching mixer channel, or no mixer at all, still gets a strip, with
            // a null channel.
            Canali.Add(new CanaleViewModel(this, progetto.Tracce[i], mixer != null && i < mixer.Canali.Count ? mixer.Canali[i] : null));
        }

        _masterDb = progetto.MasterDb;

        // -60 dB is the meters' floor; a new project starts with empty meters and the clip light
        // off.
        LivelloL = LivelloR = TenutaL = TenutaR = Misuratore.Minimo;
        Saturato = false;
        // An empty name tells bindings that every property changed, so Vuoto, MasterDb and
        // TestoMaster all refresh.
        OnPropertyChanged(string.Empty);
    }

    public void Scarica()
    {
        _progetto = null;
        _mixer = null;
        Canali.Clear();
        OnPropertyChanged(nameof(Vuoto));
    }

    /// <summary>Il volume generale, in dB.</summary>
    public double MasterDb
    {
        get => _masterDb;
        set
        {
            // Rounded to a tenth of a dB and held to -60…+12, so 12.34 becomes 12.0 and a repeat
            // of the same tenth changes nothing.
            value = Math.Clamp(Math.Round(value, 1), Misuratore.Minimo, Mixer.MassimoDb);
            if (!SetProperty(ref _masterDb, value))
            {
                return;
            }

            if (_progetto != null)
            {
                _progetto.MasterDb = value;
            }

            if (_mixer != null)
            {
                _mixer.MasterDb = value;
            }

            OnPropertyChanged(nameof(TestoMaster));
            // The "master" merge key folds a run of fader moves into one edit.
            modificato("master");
        }
    }

    public string TestoMaster => CanaleViewModel.TestoDb(_masterDb);

    // === Rileggere il progetto ==========================================

    /// <summary>Chiamata dalla finestra, una volta per giro d'orologio, finché il panel è visibile.</summary>
    public void Tick()
    {
        foreach (var c in Canali)
        {
            c.Tick();
        }

        // The vocal-over-backing readout is recomputed only every 20 ticks, because it runs the
        // analysis for every track.
        if (++_giriBase % 20 == 0)
        {
            AggiornaSopraLaBase();
        }

        float l, r;
        (l, r) = _mixer?.LeggiPiccoMaster() ?? (0f, 0f);
        LivelloL = Misuratore.Cadi(LivelloL, l);
        LivelloR = Misuratore.Cadi(LivelloR, r);

        TenutaL = Misuratore.Tieni(TenutaL, ref _giriL, LivelloL);
        TenutaR = Misuratore.Tieni(TenutaR, ref _giriR, LivelloR);

        // Un solo picco saturo basta: la spia resta accesa.
        if (Misuratore.Satura(l) || Misuratore.Satura(r))
        {
            // Only ever set to true here; the light goes off again only when a project is loaded.
            Saturato = true;
        }
    }

    /// <summary>La lingua è cambiata: ciascuna striscia riscrive le sue scritte.</summary>
    public void LinguaCambiata()
    {
        foreach (var c in Canali)
        {
            c.LinguaCambiata();
        }

        OnPropertyChanged(nameof(TestoMaster));
        AggiornaSopraLaBase();
    }

    /// <summary>
    /// Per ogni voce, di quanti dB il canto sta sopra la base, tenuto conto del volume
    /// di entrambe le tracce.
    /// </summary>
    public void AggiornaSopraLaBase()
    {
        // Only the first track of type "base" counts as the backing.
        var baseTraccia = Canali.FirstOrDefault(c => c.Traccia.Tipo == "base")?.Traccia;
        var analisiBase = baseTraccia is null ? null : analisi(baseTraccia);
        var livelloBase = analisiBase is null ? null : AutoMix.LivelloBase(analisiBase);
        foreach (var c in Canali)
        {
            string? testo = null;
            // With no backing level every vocal strip gets a null label, which clears any old
            // text.
            if (c.Traccia.Tipo == "voce" && livelloBase is double b)
            {
                var a = analisi(c.Traccia);
                if (a != null && AutoMix.LivelloCanto(a) is double canto)
                {
                    // Both levels include their track volume: vocal -18 with volume +2 over
                    // backing -20 with volume -1 gives +5.0 dB.
                    var gap = canto + c.Traccia.VolumeDb - (b + baseTraccia!.VolumeDb);
                    // The sign is written out by hand so that a gap of zero shows "+0.0".
                    testo = L.T("Sopra la base: {0}", (gap < 0 ? "−" : "+") + Math.Abs(gap).ToString("0.0", CultureInfo.CurrentCulture) + " dB");
                }
            }

            c.SopraLaBase = testo;
        }
    }

    internal void Cambiato(bool mutoSolo, string? unione = null)
    {
        if (mutoSolo)
        {
            // Mute or solo changes notify listeners before the session is marked modified.
            MutoSoloCambiati?.Invoke();
        }

        modificato(unione);
    }

    /// <summary>
    /// Per l'undo/redo: ricopia lo stato del progetto sul mixer e sull'interfaccia,
    /// segnando ogni proprietà come cambiata (così i bottoni Muto/Solo e i cursori
    /// si riallineano, senza marchiare di nuovo la sessione).
    /// </summary>
    public void Rileggi()
    {
        if (_progetto == null)
        {
            return;
        }

        if (_mixer != null)
        {
            _progetto.ApplicaA(_mixer);
        }

        // Written to the field directly, not through MasterDb, so undo does not mark the session
        // modified again or write back to the mixer.
        _masterDb = _progetto.MasterDb;
        foreach (var c in Canali)
        {
            c.Rileggi();
        }

        OnPropertyChanged(nameof(MasterDb));
        OnPropertyChanged(nameof(TestoMaster));
    }
}
