using Avalonia.Controls;

namespace SELVIMEX.App.Views;

/// <summary>
/// Vista degli effetti della voce selezionata: pulizia, intonazione, effetti
/// dei moduli e riverbero comune.
/// </summary>
public partial class EffettiView : UserControl
{
    /// <summary>
    /// Loads the paired XAML, whose compiled bindings expect an EffettiViewModel DataContext.
    /// </summary>
    public EffettiView() => InitializeComponent();
}
