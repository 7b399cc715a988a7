/*
 * Shows a question text with one button per answer, in the given order; clicking a button closes
 * the window and returns the value paired with it.
 */
using Avalonia;
using Avalonia.Controls;
using SELVIMEX.App.Services;

namespace SELVIMEX.App.Views;

/// <summary>La finestra del dialogo: il testo, poi un pulsante per ciascuna risposta.</summary>
public partial class DomandaWindow : Window
{
    public DomandaWindow() : this("", [("OK", Risposta.Si)]) { }

    public DomandaWindow(string testo, IReadOnlyList<(string Etichetta, Risposta Valore)> pulsanti)
    {
        InitializeComponent();
        Testo.Text = testo;

        for (var i = 0; i < pulsanti.Count; i++)
        {
            var (etichetta, valore) = pulsanti[i];
            // With a single entry, that button is both default (Enter) and cancel (Escape).
            var b = new Button { Content = etichetta, IsDefault = i == 0, IsCancel = i == pulsanti.Count - 1, MinWidth = 90 };
            if (i == 0) { b.Classes.Add("Primario"); }
            b.Click += (_, _) => Close(valore);
            Pulsanti.Children.Add(b);
        }
    }
}
