/*
 * Shows the application's version in an information window, and closes the window when its close
 * handler runs.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using SELVIMEX.Core.I18n;

namespace SELVIMEX.App.Views;

public partial class InformazioniWindow : Window
{
    public InformazioniWindow()
    {
        InitializeComponent();
        Versione.Text = L.T("Versione {0}", typeof(App).Assembly.GetName().Version?.ToString(3));
    }

    private void Chiudi_Click(object? sender, RoutedEventArgs e) => Close();
}
