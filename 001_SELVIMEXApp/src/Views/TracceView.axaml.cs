namespace SELVIMEX.App.Views;
public partial class TracceView : global::Avalonia.Controls.UserControl
{
    public TracceView()
    {
        // Loads TracceView.axaml; its compiled bindings expect a TracceViewModel DataContext.
        this.InitializeComponent();
    }
}
