using Avalonia.Controls;

namespace SELVIMEX.App.Views;

/// <summary>Mastering semplice: EQ e compressore sul mix, prima del limitatore.</summary>
public partial class MasterView : UserControl
{
    /// <summary>
    /// Builds the XAML-declared controls; bindings expect a MasterViewModel DataContext.
    /// </summary>
    public MasterView() => InitializeComponent();
}
