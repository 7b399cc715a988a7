using CommunityToolkit.Mvvm.ComponentModel;
using SELVIMEX.Core.Viste;

namespace SELVIMEX.App.ViewModels;

/// <summary>
/// Un pannello di una vista, con il suo contenuto.
/// Si vede quello che esiste; quello che non c'è ancora mostra la fase
/// in cui arriva.
/// </summary>
public sealed partial class PannelloVista : ObservableObject
{
    public PannelloVista(Vista vista, object? contenuto)
    {
        Vista = vista;
        Contenuto = contenuto;
        // Fills Title during construction so the panel never shows an empty title.
        Aggiorna();
    }

    public Vista Vista { get; }

    /// <summary>Il controllo vero, e basta.</summary>
    public object? Contenuto { get; }

    /// <summary>
    /// A panel without content shows the description and the phase text in place of a control.
    /// </summary>
    public bool Segnaposto => Contenuto is null;
    public string Descrizione => SELVIMEX.Core.I18n.L.T(Vista.Descrizione);
    public string TestoFase =>
        SELVIMEX.Core.I18n.L.T("Arriva nella Fase {0}.", Vista.Fase);

    /// <summary>Ricalcola i testi visibili, senza ricostruire il pannello.</summary>
    public void Aggiorna()
    {
        Title = SELVIMEX.Core.I18n.L.T(Vista.Titolo);
        OnPropertyChanged(nameof(Descrizione));
        OnPropertyChanged(nameof(TestoFase));
    }

    [ObservableProperty] private string _title = "";
}
