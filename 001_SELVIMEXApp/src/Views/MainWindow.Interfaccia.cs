/*
 * Builds the whole main window in code instead of markup. InitializeComponent sets the size, icon
 * and drag-and-drop, then fills a DockPanel with a top bar, a status bar and the central content.
 * The top bar and the main menu register their key controls by name in one shared NameScope
 * through Nomina and keep them in the internal fields; that scope is attached to the window and
 * completed only after every piece exists. Nearly every value comes from bindings made by Lega
 * against the data context, and visible text comes through Traduci. Which screen shows (welcome,
 * simple view or advanced grid) depends only on boolean bindings such as InBenvenuto, InSemplice,
 * InAvanzata and HaRegistrazione.
 */
namespace SELVIMEX.App.Views;

using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using SELVIMEX.App.Converters;
using SELVIMEX.App.Localization;
using SELVIMEX.App.ViewModels;

/// <summary>
/// Finestra principale: barra di trasporto, riquadro centrale e mixer.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Each field holds null until InitializeComponent runs CreaBarraAlta and CreaMenuPrincipale,
    /// which assign it and register the same control in the name scope under the same name.
    /// </summary>
    internal Grid BarraAlta = null!;
    internal Button PulsanteProgetti = null!;
    internal StackPanel TestoBrano = null!;
    internal StackPanel PulsantiModifica = null!;
    internal StackPanel PulsantiTrasporto = null!;
    internal Button PulsantePlay = null!;
    internal TextBlock TempoBrano = null!;
    internal Slider Avanzamento = null!;
    internal StackPanel ComandiDestra = null!;
    internal Button PulsanteEsporta = null!;
    internal MenuItem VoceApri = null!;
    internal MenuItem VoceSalva = null!;
    internal MenuItem VoceAnnulla = null!;
    internal MenuItem VocePassoIndietro = null!;
    internal MenuItem VoceRipeti = null!;
    internal MenuItem VoceElimina = null!;

    /// <summary>Compone l'interfaccia della finestra e ne registra i controlli con nome.</summary>
    private void InitializeComponent()
    {
        NameScope nomi = new();

        Lega(this, TitleProperty, "Titolo");
        this.Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://LanviLix/Assets/LanviLix.ico")));
        this.Width = 1280;
        this.Height = 800;
        this.MinWidth = 800;
        this.MinHeight = 500;
        this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        DragDrop.SetAllowDrop(this, true);

        DockPanel radice = new();
        radice.Children.Add(this.CreaBarraAlta(nomi));
        radice.Children.Add(CreaBarraStato());
        radice.Children.Add(CreaContenuto());
        this.Content = radice;

        NameScope.SetNameScope(this, nomi);
        nomi.Complete();
    }

    /// <summary>Barra in alto: logo o brano aperto, pulsanti di modifica e trasporto, esportazione e menu.</summary>
    private Border CreaBarraAlta(NameScope nomi)
    {
        // Three columns: column 0 sizes to the logo or the open project, column 1 takes all
        // remaining width for the editing and transport controls, and column 2 sizes to the
        // commands on the right.
        this.BarraAlta = Nomina(nomi, new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") }, "BarraAlta");

        StackPanel logo = new() { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        // The logo and the open project share column 0; their visibility bindings, InBenvenuto and
        // HaRegistrazione, are expected to keep only one of them shown at a time.
        Grid.SetColumn(logo, 0);
        Lega(logo, Visual.IsVisibleProperty, "InBenvenuto");
        logo.Children.Add(Forma("M3,9 V13 M7,5 V17 M11,2 V20 M15,6 V16 M19,9 V13", "Logo"));
        TextBlock titolo = new() { Text = "LanviLix", VerticalAlignment = VerticalAlignment.Center };
        titolo.Classes.Add("Titolo");
        logo.Children.Add(titolo);
        this.BarraAlta.Children.Add(logo);

        // The 16-unit right margin keeps the song text from touching the editing buttons in column
        // 1.
        DockPanel progetto = new() { Margin = new Thickness(0, 0, 16, 0) };
        Grid.SetColumn(progetto, 0);
        Lega(progetto, Visual.IsVisibleProperty, "HaRegistrazione");
        // The tooltip and the accessible name both come from the one key, so they always match.
        this.PulsanteProgetti = Nomina(
            nomi,
            PulsanteIcona("ChiudiCommand", "Torna ai progetti", Forma("M9,2 L4,7 L9,12", "Linea")),
            "PulsanteProgetti");
        this.PulsanteProgetti.VerticalAlignment = VerticalAlignment.Center;
        // Docked left so that TestoBrano, added last, fills the rest of the DockPanel and its text
        // can trim with an ellipsis.
        DockPanel.SetDock(this.PulsanteProgetti, Dock.Left);
        progetto.Children.Add(this.PulsanteProgetti);
        this.TestoBrano = Nomina(
            nomi,
            new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center },
            "TestoBrano");
        this.TestoBrano.Children.Add(Testo("Titolo", "NomeRegistrazione"));
        // The font size is set as a local value, which outranks the Dim class style, so the detail
        // line stays at 12.
        TextBlock dettaglio = Testo("Dim", "InfoRegistrazione");
        dettaglio.FontSize = 12;
        this.TestoBrano.Children.Add(dettaglio);
        progetto.Children.Add(this.TestoBrano);
        this.BarraAlta.Children.Add(progetto);

        DockPanel centro = new() { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(centro, 1);
        // The whole centre column, editing and transport together, is hidden until a recording is
        // open.
        Lega(centro, Visual.IsVisibleProperty, "HaRegistrazione");
        this.PulsantiModifica = Nomina(
            nomi,
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center },
            "PulsantiModifica");
        DockPanel.SetDock(this.PulsantiModifica, Dock.Left);
        // These buttons run the same AnnullaCommand and RipetiCommand as the Modifica menu items,
        // so toolbar and menu stay in step.
        this.PulsantiModifica.Children.Add(
            PulsanteIcona("AggiungiAudioCommand", "Aggiungi file audio…", Forma("M7,2 V12 M2,7 H12", "Linea")));
        this.PulsantiModifica.Children.Add(
            PulsanteIcona("AnnullaCommand", "Passo indietro", Forma("M5,2 L2,5 L5,8 M2,5 H9 A3,3 0 0 1 9,11 H6", "Linea")));
        this.PulsantiModifica.Children.Add(
            PulsanteIcona("RipetiCommand", "Passo avanti", Forma("M9,2 L12,5 L9,8 M12,5 H5 A3,3 0 0 0 5,11 H8", "Linea")));
        centro.Children.Add(this.PulsantiModifica);

        DockPanel trasporto = new() { Margin = new Thickness(8, 0, 0, 0) };
        // From here down the data context is the Trasporto object. PlayPausaCommand, Suona,
        // TestoTempo, Durata, Posizione and Disponibile therefore resolve against it and not
        // against the window's view model.
        Lega(trasporto, StyledElement.DataContextProperty, "Trasporto");
        this.PulsantiTrasporto = Nomina(
            nomi,
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center },
            "PulsantiTrasporto");
        DockPanel.SetDock(this.PulsantiTrasporto, Dock.Left);
        this.PulsantiTrasporto.Children.Add(
            PulsanteIcona("InizioCommand", "Inizio (Home)", Forma("M0,0 H2 V12 H0 Z M12,0 L3,6 L12,12 Z")));

        Panel simboliPlay = new();
        // The two symbols overlap in one Panel. Suona and its negation "!Suona" ensure only one
        // shows: the triangle while stopped, the two bars while playing.
        simboliPlay.Children.Add(Lega(Forma("M1,0 L11,6 L1,12 Z"), Visual.IsVisibleProperty, "!Suona"));
        simboliPlay.Children.Add(Lega(Forma("M0,0 H3.5 V12 H0 Z M6.5,0 H10 V12 H6.5 Z"), Visual.IsVisibleProperty, "Suona"));
        this.PulsantePlay = Nomina(nomi, new Button { Content = simboliPlay }, "PulsantePlay");
        this.PulsantePlay.Classes.AddRange(["Icona", "Play", "Tondo", "Grosso"]);
        Lega(this.PulsantePlay, Button.CommandProperty, "PlayPausaCommand");
        // TestoPlay feeds both the tooltip and the accessible name, so screen readers hear the
        // same label as the current play or pause state.
        Lega(this.PulsantePlay, ToolTip.TipProperty, "TestoPlay");
        Lega(this.PulsantePlay, AutomationProperties.NameProperty, "TestoPlay");
        this.PulsantiTrasporto.Children.Add(this.PulsantePlay);

        // A minimum width of 110 holds the slider beside it in place while the time text is
        // narrower.
        this.TempoBrano = Nomina(nomi, new TextBlock { Margin = new Thickness(6, 0, 0, 0), MinWidth = 110 }, "TempoBrano");
        this.TempoBrano.Classes.AddRange(["Tempo", "Grande"]);
        Lega(this.TempoBrano, TextBlock.TextProperty, "TestoTempo");
        this.PulsantiTrasporto.Children.Add(this.TempoBrano);
        trasporto.Children.Add(this.PulsantiTrasporto);

        // The negative top and bottom margins take 16 units off the slider's layout height, so it
        // fits the bar without making it taller.
        this.Avanzamento = Nomina(
            nomi,
            new Slider
            {
                MinWidth = 120,
                Minimum = 0,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, -8, 0, -8),
            },
            "Avanzamento");
        Lega(this.Avanzamento, Slider.MaximumProperty, "Durata");
        // With BindingMode.Default the slider uses the two-way default of RangeBase.Value, so
        // dragging writes Posizione back to Trasporto. Because Maximum is Durata and Minimum is 0,
        // a 180-unit duration gives a 0–180 range.
        Lega(this.Avanzamento, Slider.ValueProperty, "Posizione");
        Lega(this.Avanzamento, InputElement.IsEnabledProperty, "Disponibile");
        // The accessible name is a translated fixed key, unlike the value, which follows the
        // binding.
        Traduci(this.Avanzamento, AutomationProperties.NameProperty, "Posizione");
        trasporto.Children.Add(this.Avanzamento);
        centro.Children.Add(trasporto);
        this.BarraAlta.Children.Add(centro);

        this.ComandiDestra = Nomina(
            nomi,
            new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(24, 0, 0, 0),
            },
            "ComandiDestra");
        // Column 2 is Auto, so the right alignment only matters if the column is wider than the
        // commands.
        Grid.SetColumn(this.ComandiDestra, 2);

        this.PulsanteEsporta = Nomina(nomi, new Button(), "PulsanteEsporta");
        this.PulsanteEsporta.Classes.Add("Azione");
        Traduci(this.PulsanteEsporta, ContentControl.ContentProperty, "Esporta");
        Lega(this.PulsanteEsporta, Button.CommandProperty, "EsportaCommand");
        // Only export is tied to HaRegistrazione; the two menus added after it follow their own
        // visibility rules.
        Lega(this.PulsanteEsporta, Visual.IsVisibleProperty, "HaRegistrazione");
        Traduci(this.PulsanteEsporta, ToolTip.TipProperty, "Nella cartella OutputEKM della registrazione");
        this.ComandiDestra.Children.Add(this.PulsanteEsporta);
        this.ComandiDestra.Children.Add(this.CreaMenuPrincipale(nomi));
        this.ComandiDestra.Children.Add(this.CreaMenuImpostazioni());
        this.BarraAlta.Children.Add(this.ComandiDestra);

        Border barra = new() { Child = this.BarraAlta };
        // Docked top. InitializeComponent adds this bar and the status bar before the content, so
        // the content, added last, fills the space that remains.
        DockPanel.SetDock(barra, Dock.Top);
        barra.Classes.Add("BarraAlta");
        return barra;
    }

    /// <summary>Menu con le voci di file e di modifica, nascosto nella schermata di benvenuto.</summary>
    private Menu CreaMenuPrincipale(NameScope nomi)
    {
        // Called without a command, Voce only sets the translated header, which is the right form
        // for submenu parents such as File.
        MenuItem file = Voce("File");
        this.VoceApri = Nomina(nomi, Voce("Apri una registrazione…", "ApriCommand"), "VoceApri");
        file.Items.Add(this.VoceApri);
        this.VoceSalva = Nomina(nomi, Voce("Salva", "SalvaCommand"), "VoceSalva");
        file.Items.Add(this.VoceSalva);
        // Archiving is disabled, not hidden, while no recording is open. Any CanExecute of the
        // command can disable it as well.
        file.Items.Add(Lega(Voce("Archivia il progetto", "ArchiviaCommand"), InputElement.IsEnabledProperty, "HaRegistrazione"));
        file.Items.Add(new Separator());
        MenuItem normalizza = Voce("Porta il mix esportato a −14 LUFS (come YouTube e Spotify)");
        // CheckBox toggle type makes the item show a tick and flip IsChecked when clicked.
        normalizza.ToggleType = MenuItemToggleType.CheckBox;
        // Two-way, so ticking the item writes NormalizzaEsportazione back and a change in the view model
        // updates the tick.
        Lega(normalizza, MenuItem.IsCheckedProperty, "NormalizzaEsportazione", BindingMode.TwoWay);
        Lega(normalizza, InputElement.IsEnabledProperty, "HaRegistrazione");
        file.Items.Add(normalizza);
        file.Items.Add(Voce("Apri la cartella dei mix (OutputEKM)", "ApriCartellaMixCommand"));
        file.Items.Add(new Separator());
        MenuItem esci = Voce("Esci");
        // Exit goes through a Click handler on the window instead of a view-model command.
        esci.Click += this.Esci_Click;
        file.Items.Add(esci);

        MenuItem modifica = Voce("Modifica");
        // The header is bound to TestoAnnulla, not translated from a key, so the view model
        // chooses the label for this undo-or-restore item.
        this.VoceAnnulla = Nomina(nomi, Lega(new MenuItem(), MenuItem.HeaderProperty, "TestoAnnulla"), "VoceAnnulla");
        Lega(this.VoceAnnulla, MenuItem.CommandProperty, "AnnullaORipristinaCommand");
        modifica.Items.Add(this.VoceAnnulla);
        // Both items reuse the toolbar's AnnullaCommand and RipetiCommand.
        this.VocePassoIndietro = Nomina(nomi, Voce("Passo indietro", "AnnullaCommand"), "VocePassoIndietro");
        modifica.Items.Add(this.VocePassoIndietro);
        this.VoceRipeti = Nomina(nomi, Voce("Passo avanti", "RipetiCommand"), "VoceRipeti");
        modifica.Items.Add(this.VoceRipeti);
        modifica.Items.Add(new Separator());
        // The TracceVista-prefixed paths resolve through the TracceVista property of the data context, so
        // these items act on the tracks of the open project.
        this.VoceElimina = Nomina(nomi, Voce("Elimina le clip scelte", "TracceVista.EliminaCommand"), "VoceElimina");
        modifica.Items.Add(this.VoceElimina);
        modifica.Items.Add(Traduci(
            Voce("Togli l’audio nell’intervallo", "TracceVista.TogliIntervalloCommand"),
            ToolTip.TipProperty,
            "Dalle tracce delle clip scelte, o da tutte se non ne è scelta nessuna"));
        modifica.Items.Add(Traduci(
            Voce("Rimetti intera la traccia", "TracceVista.RimettiInteraCommand"),
            ToolTip.TipProperty,
            "Le tracce delle clip scelte tornano il file intero, senza tagli"));

        // The top item shows only a three-line icon, so File and Modifica appear as its submenus.
        // The translated tooltip and accessible name give the icon a label.
        MenuItem apertura = new() { Header = Forma("M1,2 H15 M1,8 H15 M1,14 H15", "Linea") };
        Traduci(apertura, ToolTip.TipProperty, "Menu");
        Traduci(apertura, AutomationProperties.NameProperty, "Menu");
        apertura.Items.Add(file);
        apertura.Items.Add(modifica);

        Menu menu = new();
        menu.Classes.Add("Principale");
        // Only this menu hides on the welcome screen. The settings menu has no visibility binding
        // and stays shown.
        Lega(menu, Visual.IsVisibleProperty, "!InBenvenuto");
        menu.Items.Add(apertura);
        return menu;
    }

    /// <summary>Menu delle impostazioni: modalità, tema, lingua, uscita audio e informazioni.</summary>
    private Menu CreaMenuImpostazioni()
    {
        MenuItem modalita = Voce("Modalità");
        // In each group the items share the command and the bound property and differ only in the
        // parameter. Choosing Avanzata runs ScegliModalitaCommand with "avanzata", and the tick
        // follows Modalita.
        modalita.Items.Add(Traduci(
            VoceScelta(Voce("Semplice"), "modalita", "ScegliModalitaCommand", "Modalita", "semplice"),
            ToolTip.TipProperty,
            "Pochi passi per avere il brano finito"));
        modalita.Items.Add(Traduci(
            VoceScelta(Voce("Avanzata"), "modalita", "ScegliModalitaCommand", "Modalita", "avanzata"),
            ToolTip.TipProperty,
            "Tracce, mixer ed effetti, per lavorare a fondo"));

        MenuItem tema = Voce("Tema");
        // The theme values passed to ScegliTemaCommand and compared with Tema are "dark", "light"
        // and "system".
        tema.Items.Add(VoceScelta(Voce("Scuro"), "tema", "ScegliTemaCommand", "Tema", "dark"));
        tema.Items.Add(VoceScelta(Voce("Chiaro"), "tema", "ScegliTemaCommand", "Tema", "light"));
        tema.Items.Add(VoceScelta(Voce("Come il sistema"), "tema", "ScegliTemaCommand", "Tema", "system"));

        MenuItem lingua = Voce("Lingua");
        // Each language is shown by its own name, set as a plain header and not through Traduci,
        // so it reads the same whatever language is active.
        foreach ((string nome, string codice) in new[]
        {
            ("Italiano", "it"),
            ("English", "en"),
            ("Deutsch", "de"),
            ("Español", "es"),
            ("简体中文", "zh"),
            ("Hrvatski", "hr"),
            ("Slovenščina", "sl"),
            ("Français", "fr"),
        })
        {
            // Choosing Deutsch runs ScegliLinguaCommand with "de", and the item is ticked through
            // the Lingua binding compared with "de".
            lingua.Items.Add(VoceScelta(new MenuItem { Header = nome }, "lingua", "ScegliLinguaCommand", "Lingua", codice));
        }

        MenuItem uscita = Voce("Uscita audio");
        // The items come from UsciteAudio. Each one gets a generated MenuItem whose data context
        // is that item, styled by the theme below.
        Lega(uscita, ItemsControl.ItemsSourceProperty, "UsciteAudio");
        // BasedOn takes the application's MenuItem theme looked up by type, so generated items
        // keep the normal look and only add these setters. If there is no current application or
        // no such resource, BasedOn is null.
        ControlTheme temaUscita = new(typeof(MenuItem))
        {
            BasedOn = Application.Current?.FindResource(typeof(MenuItem)) as ControlTheme,
        };
        // These bindings resolve against each output item: Etichetta for the text, Scegli as the
        // command and Nome as its parameter.
        temaUscita.Setters.Add(new Setter(MenuItem.HeaderProperty, new Binding("Etichetta")));
        temaUscita.Setters.Add(new Setter(MenuItem.ToggleTypeProperty, MenuItemToggleType.Radio));
        // One-way, so clicking an item runs Scegli with the device Nome instead of writing
        // Scelta directly; the tick follows the view model.
        temaUscita.Setters.Add(new Setter(MenuItem.IsCheckedProperty, new Binding("Scelta") { Mode = BindingMode.OneWay }));
        temaUscita.Setters.Add(new Setter(MenuItem.CommandProperty, new Binding("Scegli")));
        temaUscita.Setters.Add(new Setter(MenuItem.CommandParameterProperty, new Binding("Nome")));
        // ItemContainerTheme applies to generated containers only. Items added by hand would not
        // get these setters.
        uscita.ItemContainerTheme = temaUscita;

        MenuItem informazioni = Voce("Informazioni su LanviLix");
        informazioni.Click += this.Informazioni_Click;

        // The header is a gear icon with no text, so the tooltip and the accessible name below
        // give it a label.
        MenuItem impostazioni = new()
        {
            Header = Forma(
                "M13.12,6.63 L14.93,7.03 L14.93,8.97 L13.12,9.37 L12.59,10.65 L13.59,12.21 L12.21,13.59 L10.65,12.59 L9.37,13.12 L8.97,14.93 L7.03,14.93 L6.63,13.12 L5.35,12.59 L3.79,13.59 L2.41,12.21 L3.41,10.65 L2.88,9.37 L1.07,8.97 L1.07,7.03 L2.88,6.63 L3.41,5.35 L2.41,3.79 L3.79,2.41 L5.35,3.41 L6.63,2.88 L7.03,1.07 L8.97,1.07 L9.37,2.88 L10.65,3.41 L12.21,2.41 L13.59,3.79 L12.59,5.35 Z M10.3,8 A2.3,2.3 0 1 1 5.7,8 A2.3,2.3 0 1 1 10.3,8",
                "Linea"),
        };
        Traduci(impostazioni, ToolTip.TipProperty, "Impostazioni");
        Traduci(impostazioni, AutomationProperties.NameProperty, "Impostazioni");
        impostazioni.Items.Add(modalita);
        impostazioni.Items.Add(tema);
        impostazioni.Items.Add(lingua);
        impostazioni.Items.Add(uscita);
        impostazioni.Items.Add(new Separator());
        impostazioni.Items.Add(Voce("Sito di LanviLix", "ApriSitoCommand"));
        impostazioni.Items.Add(Voce("Controlla gli aggiornamenti…", "ControllaAggiornamentiCommand"));
        impostazioni.Items.Add(informazioni);

        Menu menu = new();
        menu.Classes.Add("Principale");
        menu.Items.Add(impostazioni);
        return menu;
    }

    /// <summary>Barra in basso: messaggio di stato e avanzamento del lavoro in corso, annullabile.</summary>
    private static Border CreaBarraStato()
    {
        // The range is fixed at 0–100, so AvanzamentoEsportazione is read as a percentage.
        // RangeBase coerces values outside it to the nearest end.
        ProgressBar percentuale = new() { Width = 160, Minimum = 0, Maximum = 100, VerticalAlignment = VerticalAlignment.Center };
        Lega(percentuale, ProgressBar.ValueProperty, "AvanzamentoEsportazione");
        Button annulla = new() { Padding = new Thickness(10, 2, 10, 2) };
        Traduci(annulla, ContentControl.ContentProperty, "Annulla");
        Lega(annulla, Button.CommandProperty, "AnnullaEsportazioneCommand");

        // The progress and cancel group is docked right and shows only while InEsportazione is
        // true.
        StackPanel lavoro = new() { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(16, 0, 0, 0) };
        DockPanel.SetDock(lavoro, Dock.Right);
        Lega(lavoro, Visual.IsVisibleProperty, "InEsportazione");
        lavoro.Children.Add(percentuale);
        lavoro.Children.Add(annulla);

        TextBlock stato = Testo("Dim", "Stato");
        // The tooltip repeats the status, so text cut off by the ellipsis can still be read in
        // full.
        Lega(stato, ToolTip.TipProperty, "Stato");

        DockPanel contenuto = new();
        // The work group is added before the status text, so the text, added last, fills the width
        // left over.
        contenuto.Children.Add(lavoro);
        contenuto.Children.Add(stato);

        Border barra = new() { Child = contenuto };
        DockPanel.SetDock(barra, Dock.Bottom);
        barra.Classes.Add("BarraStato");
        return barra;
    }

    /// <summary>Area centrale: benvenuto, vista semplice oppure editor, pannelli in basso e mixer.</summary>
    private static Panel CreaContenuto()
    {
        // Columns and rows of 8 hold the splitters. With a 1280-unit window and the 8 margin on
        // each side, the tracks column gets about 1264 − 348 = 916 at first, and the lower panel
        // row gets 300.
        Grid avanzata = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,8,340"),
            RowDefinitions = new RowDefinitions("*,8,300"),
            Margin = new Thickness(8),
        };
        Lega(avanzata, Visual.IsVisibleProperty, "InAvanzata");
        // The tracks go in row 0, column 0. The control shows whatever object TracceVista holds.
        avanzata.Children.Add(Riquadro(Lega(new ContentControl(), ContentControl.ContentProperty, "TracceVista"), 0, 1, 0));
        avanzata.Children.Add(Divisore(GridResizeDirection.Rows, 1, 1, 0));

        // The header template shows each PannelloVista's Title. The content template uses an empty
        // path, so the panel object itself becomes the content.
        TabControl sotto = new()
        {
            ItemTemplate = new FuncDataTemplate<PannelloVista>((_, _) => CreaTitoloPannello()),
            ContentTemplate = new FuncDataTemplate<PannelloVista>((_, _) => CreaContenutoPannello()),
        };
        sotto.Classes.Add("Sotto");
        Lega(sotto, ItemsControl.ItemsSourceProperty, "PannelliSotto");
        // SelectedIndex binds two-way by default, so picking a tab updates SchedaSotto and a
        // change to SchedaSotto switches the tab.
        Lega(sotto, TabControl.SelectedIndexProperty, "SchedaSotto");
        avanzata.Children.Add(Riquadro(sotto, 2, 1, 0));

        // The column splitter spans all three rows, so the effects panel beside it runs the full height
        // of the grid.
        avanzata.Children.Add(Divisore(GridResizeDirection.Columns, 0, 3, 1));
        // The effects panel spans rows 0 to 2 in column 2, so the row splitter never changes its
        // height.
        avanzata.Children.Add(Riquadro(Lega(new ContentControl(), ContentControl.ContentProperty, "EffettiVista"), 0, 3, 2));

        Panel progetto = new();
        Lega(progetto, Visual.IsVisibleProperty, "HaRegistrazione");
        // The simple view and the advanced grid share one panel; InSemplice and
        // InAvanzata decide which is shown, and both sit under HaRegistrazione.
        progetto.Children.Add(Lega(new SempliceView(), Visual.IsVisibleProperty, "InSemplice"));
        progetto.Children.Add(avanzata);

        Panel contenuto = new();
        // In a plain Panel all children overlap, so the welcome view and the project panel occupy
        // the same space and only the visibility bindings choose between them.
        contenuto.Children.Add(Lega(new BenvenutoView(), Visual.IsVisibleProperty, "InBenvenuto"));
        contenuto.Children.Add(progetto);
        return contenuto;
    }

    /// <summary>Il titolo della scheda di un pannello.</summary>
    private static TextBlock CreaTitoloPannello() => Lega(new TextBlock(), TextBlock.TextProperty, "Title");

    /// <summary>
    /// Il pannello stesso: il modello di PannelloVista in App.axaml mostra il contenuto, o la
    /// descrizione e la fase per un pannello che non ne ha.
    /// </summary>
    private static ContentControl CreaContenutoPannello() => Lega(new ContentControl(), ContentControl.ContentProperty, "");

    /// <summary>
    /// Places the wrapped control at one row, spanning righe rows, and always in a single column.
    /// The Riquadro class gives the frame its style.
    /// </summary>
    private static Border Riquadro(Control contenuto, int riga, int righe, int colonna)
    {
        Border riquadro = new() { Child = contenuto };
        riquadro.Classes.Add("Riquadro");
        Grid.SetRow(riquadro, riga);
        Grid.SetRowSpan(riquadro, righe);
        Grid.SetColumn(riquadro, colonna);
        return riquadro;
    }

    private static GridSplitter Divisore(GridResizeDirection direzione, int riga, int righe, int colonna)
    {
        // A transparent background, unlike a null one, keeps the splitter hit-testable, so the
        // whole 8-unit gap can be dragged.
        GridSplitter divisore = new() { ResizeDirection = direzione, Background = Brushes.Transparent };
        Grid.SetRow(divisore, riga);
        Grid.SetRowSpan(divisore, righe);
        Grid.SetColumn(divisore, colonna);
        return divisore;
    }

    /// <summary>
    /// The key is translated twice, for the tooltip and the accessible name, so icon-only buttons
    /// still have a readable label.
    /// </summary>
    private static Button PulsanteIcona(string comando, string chiave, Control contenuto)
    {
        Button pulsante = new() { Content = contenuto };
        pulsante.Classes.AddRange(["Icona", "Tondo"]);
        Lega(pulsante, Button.CommandProperty, comando);
        Traduci(pulsante, ToolTip.TipProperty, chiave);
        Traduci(pulsante, AutomationProperties.NameProperty, chiave);
        return pulsante;
    }

    private static MenuItem Voce(string chiave, string? comando = null)
    {
        // The header always comes through Traduci. The command binding is added only when a path
        // is given.
        MenuItem voce = Traduci(new MenuItem(), MenuItem.HeaderProperty, chiave);
        if (comando is not null)
        {
            Lega(voce, MenuItem.CommandProperty, comando);
        }

        return voce;
    }

    /// <summary>Voce a scelta singola, spuntata quando il valore della proprietà coincide con il suo.</summary>
    private static MenuItem VoceScelta(MenuItem voce, string gruppo, string comando, string percorso, string valore)
    {
        // Radio toggle plus the shared group name lets only one item in the group be ticked at a
        // time.
        voce.ToggleType = MenuItemToggleType.Radio;
        voce.GroupName = gruppo;
        Lega(voce, MenuItem.CommandProperty, comando);
        // The parameter is a constant, so each item always sends its own value to the command.
        voce.CommandParameter = valore;
        // One-way, so a click does not write to the property. The command changes the value, and
        // the tick is recomputed by UgualeConverter from the property and valore.
        voce.Bind(
            MenuItem.IsCheckedProperty,
            new Binding(percorso)
            {
                Mode = BindingMode.OneWay,
                Converter = UgualeConverter.Instance,
                ConverterParameter = valore,
            });
        return voce;
    }

    private static TextBlock Testo(string classe, string percorso)
    {
        // Text that is too long is cut with an ellipsis instead of wrapping or overflowing.
        TextBlock testo = new() { TextTrimming = TextTrimming.CharacterEllipsis };
        testo.Classes.Add(classe);
        Lega(testo, TextBlock.TextProperty, percorso);
        return testo;
    }

    private static Path Forma(string dati, string? classe = null)
    {
        // Geometry.Parse reads SVG-style path data. A malformed string throws while the window is
        // being built.
        Path forma = new() { Data = Geometry.Parse(dati) };
        if (classe is not null)
        {
            forma.Classes.Add(classe);
        }

        return forma;
    }

    private static T Nomina<T>(NameScope nomi, T controllo, string nome)
        where T : StyledElement
    {
        // Setting Name alone does not make the control findable. Register adds it to the scope
        // that InitializeComponent attaches to the window, and registering one name twice in a
        // scope throws.
        controllo.Name = nome;
        nomi.Register(nome, controllo);
        return controllo;
    }

    private static T Lega<T>(T oggetto, AvaloniaProperty proprieta, string percorso, BindingMode modo = BindingMode.Default)
        where T : AvaloniaObject
    {
        // Returns the same object so that calls can be nested inside constructors and
        // Children.Add. Default mode uses the property's own default binding mode.
        oggetto.Bind(proprieta, new Binding(percorso) { Mode = modo });
        return oggetto;
    }

    /// <summary>Assegna alla proprietà il testo tradotto della chiave, legandolo se la traduzione è un legame.</summary>
    private static T Traduci<T>(T oggetto, AvaloniaProperty proprieta, string chiave)
        where T : AvaloniaObject
    {
        // The extension receives a Destinazione so it can see which object and property it is
        // filling. A BindingBase result is bound so the text can follow later changes; any other
        // result, including null, is set once.
        object? valore = new TExtension(chiave).ProvideValue(new Destinazione(oggetto, proprieta));
        if (valore is BindingBase legame)
        {
            oggetto.Bind(proprieta, legame);
        }
        else
        {
            oggetto.SetValue(proprieta, valore);
        }

        return oggetto;
    }

    /// <summary>Indica all'estensione di traduzione l'oggetto e la proprietà da valorizzare.</summary>
    private sealed class Destinazione(object oggetto, object proprieta) : IServiceProvider, IProvideValueTarget
    {
        public object TargetObject => oggetto;

        public object TargetProperty => proprieta;

        /// <summary>
        /// Only IProvideValueTarget is served, by this object; any other service type gets null.
        /// </summary>
        public object? GetService(Type tipo) => tipo == typeof(IProvideValueTarget) ? this : null;
    }
}
