using CommunityToolkit.Mvvm.ComponentModel;

namespace SELVIMEX.App.ViewModels;

/// <summary>
/// Una manopola: il suo nome, il valore, i modi per scriverlo a parole.
/// Legge e scrive la macchina attraverso due gesti — non la tocca direttamente.
/// </summary>
public sealed partial class ParametroViewModel : ObservableObject
{
    private readonly Func<double, string> _testo;
    private readonly Func<double> _leggi;
    private readonly Action<double> _scrivi;

    public ParametroViewModel(string nome, double minimo, double massimo, double passo,
                              Func<double, string> testo, Func<double> leggi, Action<double> scrivi,
                              string? suggerimento = null, double? predefinito = null)
    {
        _testo = testo;
        _leggi = leggi;
        _scrivi = scrivi;
        Nome = nome;
        Suggerimento = suggerimento;
        Minimo = minimo;
        Massimo = massimo;
        Passo = passo;
        Predefinito = predefinito;
    }

    public string Nome { get; }

    /// <summary>
    /// Cosa fa, in una riga: quel che resta dopo aver detto il nome.
    /// </summary>
    public string? Suggerimento { get; }

    public double Minimo { get; }
    public double Massimo { get; }
    public double Passo { get; }

    /// <summary>Il valore di partenza, o nulla se non ha un "giusto" — una profondità, un pavimento.</summary>
    public double? Predefinito { get; }

    /// <summary>
    /// Reads always go through the supplied getter, so the value reflects the engine's state rather
    /// than a cached copy.
    /// </summary>
    public double Valore
    {
        get => _leggi();
        set
        {
            // NaN and infinities are dropped without writing anything.
            if (!double.IsFinite(value)) return;
            // The value snaps to a multiple of Passo and is then clamped, so an edge that is not
            // on the grid is still reachable. Example: step 0.5, input 1.26 gives 1.5. A Passo of
            // zero would make the division produce NaN or infinity.
            var v = Math.Clamp(Math.Round(value / Passo) * Passo, Minimo, Massimo);
            // Rounding to six decimals removes floating error from the multiplication, e.g. 3 ×
            // 0.1.
            v = Math.Round(v, 6);
            // Differences below 1e-9 count as equal, so no write and no notification take place.
            if (Math.Abs(v - _leggi()) < 1e-9) return;
            _scrivi(v);
            OnPropertyChanged();
            OnPropertyChanged(nameof(Testo));
        }
    }

    public string Testo => _testo(Valore);

    /// <summary>
    /// Re-raises notifications after the engine has changed the value by another route.
    /// </summary>
    public void Rileggi()
    {
        OnPropertyChanged(nameof(Valore));
        OnPropertyChanged(nameof(Testo));
    }

    private static System.Globalization.CultureInfo C =>
        System.Globalization.CultureInfo.CurrentCulture;

    public static string Db(double v) => v.ToString("+0.#;-0.#;0", C) + " dB";
    public static string Ms(double v) => v.ToString("0", C) + " ms";
    /// <summary>
    /// From 1000 up the value is shown in kHz with one decimal, e.g. 2500 gives "2.5 kHz".
    /// </summary>
    public static string Hz(double v) => v >= 1000 ? (v / 1000).ToString("0.0", C) + " kHz" : v.ToString("0", C) + " Hz";
    public static string Percento(double v) => v.ToString("0", C) + "%";
    /// <summary>
    /// Negative means left and is shown without its sign next to a left arrow; zero shows a dot.
    /// </summary>
    public static string Pan(double v) => v < 0 ? "◀ " + (-v).ToString("0", C) : v > 0 ? v.ToString("0", C) + " ▶" : "●";
}

/// <summary>Un interruttore: acceso o no.</summary>
public sealed partial class InterruttoreViewModel : ObservableObject
{
    private readonly Func<bool> _leggi;
    private readonly Action<bool> _scrivi;

    public InterruttoreViewModel(string nome, Func<bool> leggi, Action<bool> scrivi)
    {
        _leggi = leggi;
        _scrivi = scrivi;
        Nome = nome;
    }

    public string Nome { get; }

    public bool Acceso
    {
        get => _leggi();
        set
        {
            if (value == _leggi()) return;
            _scrivi(value);
            OnPropertyChanged();
        }
    }

    public void Rileggi() => OnPropertyChanged(nameof(Acceso));
}

/// <summary>Una voce di una lista a scelta: identificativo e nome.</summary>
public sealed record Opzione(string Id, string Nome)
{
    public override string ToString() => Nome;
}

/// <summary>Una lista a scelta tra le proposte della macchina.</summary>
public sealed partial class SceltaViewModel : ObservableObject
{
    private readonly Func<string> _leggi;
    private readonly Action<string> _scrivi;

    public SceltaViewModel(string nome, IReadOnlyList<Opzione> opzioni, Func<string> leggi, Action<string> scrivi)
    {
        _leggi = leggi;
        _scrivi = scrivi;
        Nome = nome;
        Opzioni = opzioni;
    }

    public string Nome { get; }
    public IReadOnlyList<Opzione> Opzioni { get; }

    public Opzione? Scelta
    {
        // Returns null when the current id matches no option, which leaves the list with nothing
        // selected.
        get => Opzioni.FirstOrDefault(o => o.Id == _leggi());
        set
        {
            // A null selection is ignored, so clearing the list never writes an empty id to the
            // engine.
            if (value is null || value.Id == _leggi()) return;
            _scrivi(value.Id);
            OnPropertyChanged();
        }
    }

    public void Rileggi() => OnPropertyChanged(nameof(Scelta));
}

/// <summary>
/// Un modulo, con dentro quel che il motore elenca: le voci a scelta,
/// le manopole, gli interruttori.
/// </summary>
public sealed partial class ModuloViewModel : ObservableObject
{
    private readonly Func<bool> _leggi;
    private readonly Action<bool> _scrivi;

    public ModuloViewModel(string titolo, string descrizione, Func<bool> leggi, Action<bool> scrivi)
    {
        _leggi = leggi;
        _scrivi = scrivi;
        Titolo = titolo;
        Descrizione = descrizione;
        Scelte = new();
        Parametri = new();
        Interruttori = new();
    }

    public string Titolo { get; }
    public string Descrizione { get; }

    public bool Acceso
    {
        get => _leggi();
        set
        {
            if (value == _leggi()) return;
            _scrivi(value);
            OnPropertyChanged();
        }
    }

    public List<SceltaViewModel> Scelte { get; }
    public List<ParametroViewModel> Parametri { get; }
    public List<InterruttoreViewModel> Interruttori { get; }

    /// <summary>
    /// Used to hide the section when it is empty.
    /// </summary>
    public bool HaParametri => Parametri.Count > 0;
    public bool HaScelte => Scelte.Count > 0;
    public bool HaInterruttori => Interruttori.Count > 0;

    /// <summary>
    /// Reloads the module's switch and every child control, for when the engine has changed state
    /// outside these controls.
    /// </summary>
    public void Rileggi()
    {
        OnPropertyChanged(nameof(Acceso));
        foreach (var s in Scelte) s.Rileggi();
        foreach (var p in Parametri) p.Rileggi();
        foreach (var i in Interruttori) i.Rileggi();
    }
}
