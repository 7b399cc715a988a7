using Avalonia.Controls;
using Avalonia.Media;

namespace SELVIMEX.App.Views;

/// <summary>Vista della console di missaggio.</summary>
public partial class MixerView : UserControl
{
    /// <summary>
    /// Loads the XAML layout; bindings are compiled against MixerViewModel.
    /// </summary>
    public MixerView()
    {
        InitializeComponent();
    }
}
