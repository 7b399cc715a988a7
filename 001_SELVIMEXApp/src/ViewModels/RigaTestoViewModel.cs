using System.Collections.Generic;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using SELVIMEX.Core.Karaoke;

namespace SELVIMEX.App.ViewModels;

/// <summary>
/// Una riga del testo nella vista «Righe»: il colore della voce, il tempo,
/// il testo e i voti di chi la canta.
/// </summary>
public sealed partial class RigaTestoViewModel : ObservableObject
{
    public RigaTestoViewModel(RigaNelTempo riga, IBrush colore, IReadOnlyList<VotoViewModel> voti)
    {
        Riga = riga;
        ColoreVoce = colore;
        Voti = voti;
    }

    public RigaNelTempo Riga { get; }

    /// <summary>La riga che si sta cantando adesso.</summary>
    [ObservableProperty]
    private bool _corrente;

    public IBrush ColoreVoce { get; }

    /// <summary>L'inizio della riga, come lo scrive il trasporto.</summary>
    public string Tempo => TrasportoViewModel.Formatta(Riga.Inizio);
    public string Testo => Riga.Testo;
    public IReadOnlyList<VotoViewModel> Voti { get; }
}
