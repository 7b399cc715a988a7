using Avalonia.Controls;

namespace SELVIMEX.App.Views;

/// <summary>
/// SempliceView.axaml — vista della modalità Semplice: tre passi.
/// </summary>
public partial class SempliceView : UserControl
{
    public SempliceView()
    {
        // Loads the paired XAML; without it the page shows no controls.
        InitializeComponent();
    }
}
