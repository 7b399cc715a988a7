using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using SELVIMEX.App.ViewModels;
using SELVIMEX.App.Localization;

namespace SELVIMEX.App.Views;

/// <summary>
/// Mostra le righe del testo di un brano, una per riga, con il colore della
/// voce, il tempo e i voti in fondo al rigo.
/// </summary>
public partial class RigheView : UserControl
{
    public RigheView()
    {
        // Loads the markup; no DataContext is set here, so the parent must supply a RigheViewModel
        // for the compiled bindings.
        InitializeComponent();
    }
}
