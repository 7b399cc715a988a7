using Avalonia.Controls;

namespace SELVIMEX.App.Views;

/// <summary>
/// Il foglio delle prove: per la voce scelta le prove aggiunte e, riga per riga,
/// i voti di ciascuna, con quella scelta evidenziata.
/// </summary>
public partial class ProveView : UserControl
{
    public ProveView()
    {
        // No DataContext is set here: the parent supplies the ProveViewModel for the compiled
        // bindings.
        InitializeComponent();
    }
}
