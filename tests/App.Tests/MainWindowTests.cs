/*
 * Headless UI tests that bind a MainWindow to the view model of a ProgettoDiProva fixture and
 * check what the window shows and does: the welcome screen giving way to an open project, the
 * undo/redo menu entry, Ctrl+S, theme and language choice, the effects column in advanced mode and
 * a manual update check that cannot reach the network. Each test builds its own fixture without an
 * audio engine and shows the window through Mostra. When a test opens the project, it drains the
 * UI dispatcher again before reading controls. Every test closes its window at the end.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using SELVIMEX.App.Views;
using SELVIMEX.Core.I18n;

namespace SELVIMEX.Tests;

/// <summary>La finestra principale legata al suo modello: benvenuto, progetto, menu, effetti, aggiornamenti.</summary>
public class MainWindowTests
{
    /// <summary>
    /// Sets the fixture's view model as DataContext before Show and then runs the pending
    /// dispatcher jobs, so bindings, templates and visibility are already resolved when the caller
    /// starts looking up controls.
    /// </summary>
    private static MainWindow Mostra(ProgettoDiProva prova)
    {
        var finestra = new MainWindow { DataContext = prova.Vm };
        finestra.Show();
        Dispatcher.UIThread.RunJobs();
        return finestra;
    }

    /// <summary>Una voce di menu, dovunque stia, dal gruppo e dal valore che manda.</summary>
    private static MenuItem Voce(MainWindow finestra, string gruppo, string valore) =>
        finestra.GetLogicalDescendants().OfType<MenuItem>().Single(v => v.GroupName == gruppo && (string?)v.CommandParameter == valore);

    [AvaloniaFact]
    public async Task IlBenvenutoLasciaIlPostoAlProgettoAperto()
    {
        using var prova = new ProgettoDiProva(conMotore: false);
        var finestra = Mostra(prova);
        // The logo is found by its text inside the BarraAlta grid; it must be visible only while
        // no project is open.
        var logo = finestra.FindControl<Grid>("BarraAlta")!.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Text == "LanviLix");
        var benvenuto = finestra.GetVisualDescendants().OfType<BenvenutoView>().Single();
        // The project area is checked on the SempliceView's parent container, and before opening
        // through IsVisible, so the container's own flag must be off.
        var progetto = (Control)finestra.GetVisualDescendants().OfType<SempliceView>().Single().Parent!;
        var esporta = finestra.FindControl<Button>("PulsanteEsporta")!;
        Assert.True(logo.IsEffectivelyVisible);
        Assert.True(benvenuto.IsEffectivelyVisible);
        Assert.False(progetto.IsVisible);
        Assert.False(esporta.IsVisible);

        // Apri must report success; the RunJobs after it lets the bindings react to the opened
        // project before the header texts and visibilities are read.
        Assert.True(await prova.Apri());
        Dispatcher.UIThread.RunJobs();
        // TestoBrano must hold exactly two TextBlocks, in order the recording name and then its
        // info, and the window title must contain that name.
        var testi = finestra.FindControl<StackPanel>("TestoBrano")!.Children.OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Equal(new[] { prova.Vm.NomeRegistrazione, prova.Vm.InfoRegistrazione }, testi);
        Assert.Contains(prova.Vm.NomeRegistrazione, finestra.Title);
        Assert.True(finestra.FindControl<StackPanel>("TestoBrano")!.IsEffectivelyVisible);
        Assert.True(esporta.IsEffectivelyVisible);
        Assert.True(progetto.IsEffectivelyVisible);
        Assert.False(benvenuto.IsEffectivelyVisible);
        // After opening, the roles swap: the song header, export button and project area show,
        // while the welcome view and the logo are hidden.
        Assert.False(logo.IsEffectivelyVisible);
        finestra.Close();
    }

    [AvaloniaFact]
    public async Task LaVoceAnnullaDelMenuAnnullaERipristina()
    {
        using var prova = new ProgettoDiProva(conMotore: false);
        var finestra = Mostra(prova);
        await prova.Apri();
        Dispatcher.UIThread.RunJobs();
        var annulla = finestra.FindControl<MenuItem>("VoceAnnulla")!;
        // A freshly opened project starts with NormalizzaEsportazione on, which gives the undo a
        // known value to return to.
        Assert.True(prova.Vm.NormalizzaEsportazione);

        // Changing the flag from the view model is recorded as an edit, so the menu entry's header
        // reads as an undo.
        prova.Vm.NormalizzaEsportazione = false;
        Assert.Equal(L.T("Annulla modifica"), annulla.Header);
        annulla.Command!.Execute(null);
        Assert.True(prova.Vm.NormalizzaEsportazione);
        // Come dice la voce (Ctrl+Z), subito dopo un annulla la stessa voce ripristina.
        Assert.Equal(L.T("Ripristina la modifica"), annulla.Header);
        // Executing the very same entry a second time redoes the edit, turning the flag off again.
        annulla.Command!.Execute(null);
        Assert.False(prova.Vm.NormalizzaEsportazione);
        finestra.Close();
    }

    [AvaloniaFact]
    public async Task CtrlSSalvaIlProgettoSenzaAprireIlMenu()
    {
        using var prova = new ProgettoDiProva(conMotore: false);
        var finestra = Mostra(prova);
        await prova.Apri();
        Dispatcher.UIThread.RunJobs();
        // The key goes straight to the window with no menu opened, so the shortcut alone must
        // save; success shows as the saved status text with DaSalvare cleared.
        finestra.KeyPress(Key.S, RawInputModifiers.Control, PhysicalKey.S, "s");
        Assert.Equal(L.T("Progetto salvato."), prova.Vm.Stato);
        Assert.False(prova.Vm.DaSalvare);
        finestra.Close();
    }

    [AvaloniaFact]
    public void TemaELinguaSiScelgonoDalMenuDelleImpostazioni()
    {
        using var prova = new ProgettoDiProva(conMotore: false);
        var finestra = Mostra(prova);
        // The current language is global to the process, so its starting code is kept here and
        // restored in finally to keep later tests from running in English.
        var iniziale = L.CurrentCode;
        try
        {
            var chiaro = Voce(finestra, "tema", "light");
            chiaro.Command!.Execute(chiaro.CommandParameter);
            Assert.Equal("light", prova.Vm.Tema);
            // The checked state follows the view model: the chosen theme entry is checked and the
            // other one in the same group is not.
            Assert.True(chiaro.IsChecked);
            Assert.False(Voce(finestra, "tema", "dark").IsChecked);

            var inglese = Voce(finestra, "lingua", "en");
            inglese.Command!.Execute(inglese.CommandParameter);
            Assert.Equal("en", L.CurrentCode);
            Assert.True(inglese.IsChecked);
            // The export button's text changes at once to the English one, so visible strings are
            // re-read when the language changes.
            Assert.Equal("Export", finestra.FindControl<Button>("PulsanteEsporta")!.Content);
        }
        finally
        {
            // Runs even when an assertion failed: theme back to dark and language back to its
            // starting code.
            prova.Vm.ScegliTemaCommand.Execute("dark");
            prova.Vm.ScegliLinguaCommand.Execute(iniziale);
            finestra.Close();
        }
    }

    [AvaloniaFact]
    public async Task LaColonnaDestraTieneGliEffetti()
    {
        using var prova = new ProgettoDiProva(conMotore: false);
        var finestra = Mostra(prova);
        // Advanced mode is chosen from the menu before opening, so the effects column is already
        // in the layout when the project loads.
        var avanzata = Voce(finestra, "modalita", "avanzata");
        avanzata.Command!.Execute(avanzata.CommandParameter);
        await prova.Apri();
        Dispatcher.UIThread.RunJobs();
        Assert.True(prova.Vm.InAvanzata);
        var effetti = finestra.GetVisualDescendants().OfType<EffettiView>().Single();
        // The EffettiView must be bound to the very EffettiVista instance of the view model.
        Assert.Same(prova.Vm.EffettiVista, effetti.DataContext);
        Assert.True(effetti.IsEffectivelyVisible);
        // The nearest Border with the Riquadro class around the effects view must sit in grid
        // column 2, the right-hand column.
        var riquadro = effetti.GetVisualAncestors().OfType<Border>().First(b => b.Classes.Contains("Riquadro"));
        Assert.Equal(2, Grid.GetColumn(riquadro));
        finestra.Close();
    }

    [AvaloniaFact]
    public async Task IlControlloAManoSenzaReteDiceCheNonSiPuo()
    {
        using var prova = new ProgettoDiProva(conMotore: false);
        var finestra = Mostra(prova);
        // La voce del menu, come la sceglie l'utente. L'annuncio sta su un sito riservato (.example):
        // senza rete, e comunque, il nome non si risolve e la richiesta fallisce subito.
        var controlla = finestra.GetLogicalDescendants().OfType<MenuItem>()
            .Single(v => v.Header as string == L.T("Controlla gli aggiornamenti…"));
        // The command is async; awaiting ExecuteAsync lets the failed request finish before
        // checking that the fake dialogs received exactly one notice, the connection message.
        await ((IAsyncRelayCommand)controlla.Command!).ExecuteAsync(null);
        Assert.Equal(L.T("Impossibile controllare gli aggiornamenti. Verifica la connessione a Internet e riprova."), Assert.Single(prova.Dialoghi.Avvisi));
        finestra.Close();
    }
}
