using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SELVIMEX.App.ViewModels;

namespace SELVIMEX.App.Views;

public partial class MainWindow : Window
{
	private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(50) };
	private bool _spazioGiu;
	private MainWindowViewModel? Vm => DataContext as MainWindowViewModel;

	public MainWindow()
	{
		InitializeComponent();
		AdattaAlloSchermo();

		// La larghezza disponibile dipende dalla finestra e si decide a layout già eseguito:
		// basta ritoccarla quando cambia la barra o quando il contenuto accanto si allarga o si restringe.
		BarraAlta.SizeChanged += (_, _) => DistribuisciTitolo();
		ComandiDestra.SizeChanged += (_, _) => DistribuisciTitolo();
		PulsanteProgetti.SizeChanged += (_, _) => DistribuisciTitolo();
		TempoBrano.SizeChanged += (_, _) => DistribuisciTitolo();

		// Anche le voci di menu visualizzano le scorciatoie, così si impara a usarle.
		var modificatore = Application.Current?.PlatformSettings?.HotkeyConfiguration.CommandModifiers ?? KeyModifiers.Control;
		// The same gesture serves as the displayed hint and as the active hotkey.
		VoceApri.InputGesture = VoceApri.HotKey = new KeyGesture(Key.O, modificatore);
		VoceSalva.InputGesture = VoceSalva.HotKey = new KeyGesture(Key.S, modificatore);
		PulsanteEsporta.HotKey = new KeyGesture(Key.E, modificatore);
		VoceAnnulla.InputGesture = new KeyGesture(Key.Z, modificatore);
		VocePassoIndietro.InputGesture = new KeyGesture(Key.Z, modificatore | KeyModifiers.Alt);
		VoceRipeti.InputGesture = OperatingSystem.IsMacOS()
			? new KeyGesture(Key.Z, modificatore | KeyModifiers.Shift)
			: new KeyGesture(Key.Y, modificatore);
		VoceElimina.InputGesture = new KeyGesture(Key.Delete, KeyModifiers.None);

		AddHandler(DragDrop.DragOverEvent, TrascinaSopra);
		AddHandler(DragDrop.DropEvent, Rilascia);
		// Tunnel routing lets the window see keys before the focused control can consume them.
		AddHandler(KeyDownEvent, TastoGiu, RoutingStrategies.Tunnel);
		AddHandler(KeyUpEvent, TastoSu, RoutingStrategies.Tunnel);

		// Quando si torna alla schermata iniziale la lista va riletta:
		// intanto l'utente potrebbe aver rimosso o aggiunto progetti altrove.
		Activated += (_, _) => { if (Vm is { InBenvenuto: true } vm) vm.Avvio.Ricarica(); };

		_timer.Tick += (_, _) => Vm?.Tick();
		_timer.Start();
	}

	/// <summary>
	/// Se la finestra non entra nell'area di lavoro dello schermo principale,
	/// misure e minimi si riducono a quell'area e la finestra si apre massimizzata.
	/// </summary>
	private void AdattaAlloSchermo()
	{
		if (Screens.Primary is not { } schermo) return;
		// The work area is in device pixels. Dividing by the scaling gives the same units as Width
		// and Height.
		var area = schermo.WorkingArea.Size.ToSize(schermo.Scaling);
		// The 40 leaves room below the window for the title bar. For example, a 900 high window on
		// an 920 high work area fails the test, since 940 > 920, and it shrinks to 880.
		if (Width <= area.Width && Height + 40 <= area.Height) return;

		MinWidth = Math.Min(MinWidth, area.Width);
		MinHeight = Math.Min(MinHeight, area.Height - 40);
		Width = Math.Min(Width, area.Width);
		Height = Math.Min(Height, area.Height - 40);
		WindowState = WindowState.Maximized;
	}

	/// <summary>
	/// Il titolo del brano non deve allargarsi a spese dei pulsanti.
	/// Il limite vale metà dello spazio lasciato libero da progetti e comandi a destra
	/// e, se i pulsanti accanto non ci stanno, si stringe ancora.
	/// </summary>
	private void DistribuisciTitolo()
	{
		var totale = BarraAlta.Bounds.Width;
		var destra = ComandiDestra.Bounds.Width + ComandiDestra.Margin.Left;
		var progetti = PulsanteProgetti.Bounds.Width;
		// The 8 and the progress bar's minimum width reserve the room that the playback bar needs
		// beside the title.
		var comandi = Pulsantiera(PulsantiModifica) + Pulsantiera(PulsantiTrasporto) + 8 + Avanzamento.MinWidth + Avanzamento.Margin.Left;
		var cornice = TestoBrano.Margin.Left + ((Control)TestoBrano.Parent!).Margin.Right;
		var libero = totale - destra - progetti;
		// Half the free space is the ceiling, and the buttons' room lowers it further. For
		// example, with free = 600, buttons = 420 and frame = 20, the limit is 160 rather than
		// 300. It never goes below 0.
		TestoBrano.MaxWidth = Math.Max(0, Math.Min(libero / 2, libero - comandi - cornice));
	}

	internal static double Pulsantiera(StackPanel p)
	{
		var visibili = p.Children.Where(c => c.IsVisible).ToList();
		var totale = 0.0;
		foreach (var c in visibili) totale += c.DesiredSize.Width;
		// Spacing only falls between visible children, so n children add n − 1 gaps, and an empty
		// panel adds none.
		return totale + p.Spacing * Math.Max(0, visibili.Count - 1);
	}

	private void TastoGiu(object? sender, KeyEventArgs e)
	{
		// Keys typed into a text box are left to it, so Space, Delete and letters still edit text.
		if (e.Handled || Vm is not { } vm || e.Source is TextBox) return;
		// Annulla, Ripeti, Apri e Salva valgono ovunque: il menu registra le sue scorciatoie solo dopo averle mostrate.
		var comando = Application.Current?.PlatformSettings?.HotkeyConfiguration.CommandModifiers ?? KeyModifiers.Control;
		// Shift and Alt are masked out for Z, so Cmd/Ctrl with Shift and/or Alt still reaches this
		// branch. Y must match the command modifier exactly.
		if (e.Key == Key.Z && (e.KeyModifiers & ~(KeyModifiers.Shift | KeyModifiers.Alt)) == comando
			|| e.Key == Key.Y && e.KeyModifiers == comando)
		{
			// Shift or Y means redo. Alt alone means step back. With neither, the undo-or-restore
			// command runs. If Shift and Alt are both held, redo wins.
			ICommand c =
				e.Key == Key.Y || e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? vm.RipetiCommand :
				!e.KeyModifiers.HasFlag(KeyModifiers.Alt) ? vm.AnnullaORipristinaCommand :
				vm.AnnullaCommand;
			if (c.CanExecute(null)) c.Execute(null);
			e.Handled = true;
		}
		else if (e.Key is Key.O or Key.S && e.KeyModifiers == comando)
		{
			ICommand c = e.Key == Key.O ? vm.ApriCommand : vm.SalvaCommand;
			if (c.CanExecute(null)) c.Execute(null);
			e.Handled = true;
		}
		else if (e.KeyModifiers != KeyModifiers.None)
			return;
		else if (vm.InAvanzata && Montaggio(vm.TracceVista, e.Key))
			e.Handled = true;
		else if (e.Key == Key.Space)
		{
			// Premuto e tenuto, la barra spaziatrice manda una raffica di messaggi di ripetizione:
			// conta solo il primo, finché il tasto non viene rilasciato.
			if (!_spazioGiu && vm.Trasporto.PlayPausaCommand.CanExecute(null)) vm.Trasporto.PlayPausaCommand.Execute(null);
			// This is set even when play/pause cannot run, so a held key still doesn't retry on
			// repeat.
			_spazioGiu = true;
			e.Handled = true;
		}
		else if (e.Key == Key.Home && vm.Trasporto.InizioCommand.CanExecute(null))
		{
			vm.Trasporto.InizioCommand.Execute(null);
			e.Handled = true;
		}
	}

	/// <summary>
	/// Montaggio a tastiera. Torna true se il tasto è suo: gli altri proseguono
	/// verso il resto della finestra.
	/// </summary>
	private static bool Montaggio(TracceViewModel t, Key tasto)
	{
		switch (tasto)
		{
			case Key.Escape:
				// Escape with nothing selected is left free for the rest of the window.
				if (!t.HaScelta && !t.HaIntervallo) return false;
				t.TogliScelta();
				return true;
			// Delete, L, M and S are claimed even when their command is unavailable, so they never
			// fall through to other handlers.
			case Key.Delete:
				if (t.EliminaCommand.CanExecute(null)) t.EliminaCommand.Execute(null);
				return true;
			case Key.L:
				if (t.HaIntervallo) t.Ripeti = !t.Ripeti;
				return true;
			case Key.M:
				if (t.AggiungiMarkerCommand.CanExecute(null)) t.AggiungiMarkerCommand.Execute(null);
				return true;
			case Key.S:
				if (t.DividiCommand.CanExecute(null)) t.DividiCommand.Execute(null);
				return true;
			default:
				return false;
		}
	}

	private void TastoSu(object? sender, KeyEventArgs e)
	{
		if (e.Key != Key.Space || !_spazioGiu) return;
		_spazioGiu = false;
		// The release is always cleared. It is marked handled only outside text boxes, which still
		// receive it.
		if (e.Source is not TextBox) e.Handled = true;
	}

	private static string? PrimoPercorso(DragEventArgs e) =>
		e.DataTransfer.TryGetFiles()?.Select(f => f.TryGetLocalPath()).FirstOrDefault(p => p is not null);

	private void TrascinaSopra(object? sender, DragEventArgs e) =>
		e.DragEffects = PrimoPercorso(e) is null ? DragDropEffects.None : DragDropEffects.Copy;

	private async void Rilascia(object? sender, DragEventArgs e)
	{
		if (PrimoPercorso(e) is { } percorso && Vm is { } vm) await vm.ApriPercorso(percorso);
	}

	// All'apertura si carica il file passato sulla riga di comando, se c'è.
	protected override async void OnOpened(EventArgs e)
	{
		base.OnOpened(e);
		// Un aggiornamento che sta per installarsi (il lavoro è già salvato) chiude la finestra.
		if (Vm is { } modello) modello.ChiusuraRichiesta += Close;
		// Only exactly one argument after the program path is taken as a file. This is skipped if
		// a load is already in progress.
		if (Vm is { StoCaricando: false } vm && Environment.GetCommandLineArgs() is [_, { } percorso]) await vm.ApriPercorso(percorso);
		// Poi, a finestra aperta, si chiede al sito una volta, sottovoce.
		if (Vm is { } avvio) await avvio.ControllaAggiornamentiAllAvvio();
	}

	protected override void OnClosed(EventArgs e)
	{
		// The timer is stopped before the view model is disposed, so Tick never reaches a disposed
		// model.
		_timer.Stop();
		(DataContext as IDisposable)?.Dispose();
		base.OnClosed(e);
	}

	private void Esci_Click(object? sender, RoutedEventArgs e) => Close();
	private void Informazioni_Click(object? sender, RoutedEventArgs e) => new InformazioniWindow().ShowDialog(this);
}
