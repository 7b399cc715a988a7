/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace SELVIMEX.App.Views;

public partial class BenvenutoView : UserControl
{
    public BenvenutoView()
    {
        InitializeComponent();
    }
}
