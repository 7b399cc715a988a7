/*
 * A modal Avalonia dialog that shows a prompt above one text box, prefilled with a starting value.
 * OK closes it with the entered text, and Cancel closes it with null, so the caller reads the
 * result as the dialog's return value.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using SELVIMEX.Core.I18n;

namespace SELVIMEX.App.Views;

/// <summary>Piccolo dialogo modale con una casella di testo: ritorna il testo inserito o null se
/// annullato.</summary>
public sealed class TestoWindow : Window
{
    private readonly TextBox _casella;

    /// <summary>
    /// Delegates with an empty prompt and empty starting text.
    /// </summary>
    public TestoWindow() : this("", "") { }

    public TestoWindow(string domanda, string valore)
    {
        Title = "LanviLix"; Width = 380; SizeToContent = SizeToContent.Height;
        CanResize = false; WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;

        _casella = new TextBox { Text = valore };

        var ok = new Button { Content = L.T("OK"), IsDefault = true, MinWidth = 90 }; ok.Classes.Add("Primario");
        // Falling back to an empty string keeps OK from ever returning null, so null can only mean
        // the dialog was cancelled.
        ok.Click += (_, _) => Close(_casella.Text ?? "");
        var annulla = new Button { Content = L.T("Annulla"), IsCancel = true, MinWidth = 90 };
        annulla.Click += (_, _) => Close(null);

        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(24), Spacing = 14,
            Children =
            {
                new TextBlock { Text = domanda, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                _casella,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8,
                    Children = { ok, annulla },
                },
            },
        };
        // Focus and selection are applied once the window is open, so typing replaces the
        // prefilled value.
        Opened += (_, _) => { _casella.Focus(NavigationMethod.Tab); _casella.SelectAll(); };
    }
}
