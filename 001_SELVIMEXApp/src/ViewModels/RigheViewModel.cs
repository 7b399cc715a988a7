/*
 * Turns the karaoke manager's current state into the lyric lines, duet voices, per-voice totals
 * and MIDI melody-channel choices shown on the text page. Ricostruisci rebuilds all of it when the
 * manager raises Cambiati, on a language change and on a page switch. The rebuild runs under a
 * reading flag, so values set while refilling are not sent on: only selections made afterwards
 * reach the manager or the line-jump callback. Afterwards every derived property is re-announced,
 * since each one reads the manager directly.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELVIMEX.App.Services;
using SELVIMEX.Core.I18n;
using SELVIMEX.Core.Karaoke;
using SELVIMEX.Core.Progetti;

namespace SELVIMEX.App.ViewModels;

/// <summary>
/// La vista «Righe» della pagina Testo.
/// </summary>
public sealed partial class RigheViewModel : ObservableObject
{
	private readonly GestoreKaraoke _k;
	private readonly IDialoghi _dialoghi;
	private readonly Action<RigaNelTempo> _vaiAllaRiga;
	/// <summary>
	/// True only while Ricostruisci refills; the two change handlers at the bottom check it.
	/// </summary>
	private bool _inLettura;

	public RigheViewModel(GestoreKaraoke karaoke, IDialoghi dialoghi, Action<RigaNelTempo> vaiAllaRiga)
	{
		_k = karaoke;
		_dialoghi = dialoghi;
		_vaiAllaRiga = vaiAllaRiga;
		// Any change in the manager triggers a full rebuild of the lists.
		_k.Cambiati += Ricostruisci;
	}

	public ObservableCollection<RigaTestoViewModel> Righe { get; } = new();

	public ObservableCollection<VoceDuettoViewModel> VociDuetto { get; } = new();

	public ObservableCollection<VotoViewModel> Totali { get; } = new();

	/// <summary>Descrizione del brano.</summary>
	public string Descrizione => _k.Descrizione;
	public bool HaRighe => Righe.Count > 0;
	public bool Duetto => VociDuetto.Count > 0;
	public bool HaTotali => Totali.Count > 0;
	/// <summary>
	/// Totals are joined with " · ", so Anna 8 and Marco 7 give "Anna 8 · Marco 7" inside the
	/// translated frame.
	/// </summary>
	public string TestoPagella => L.T("Pagella: {0}", string.Join(" · ", Totali.Select(t => t.Nome + " " + t.Testo)));

	[ObservableProperty]
	private SceltaValore? _canaleMelodia;

	/// <summary>Le scelte del canale-melodia di un MIDI: Automatica per prima, poi i canali con note, poi «nessuna».</summary>
	public IReadOnlyList<SceltaValore> CanaliMelodia { get; private set; } = Array.Empty<SceltaValore>();

	/// <summary>La riga scelta: ci si porta il player.</summary>
	[ObservableProperty]
	private RigaTestoViewModel? _rigaScelta;
	public bool HaBranoScelto => _k.HaBranoScelto;
	public bool ConMidi => _k.Brano?.EMidi ?? false;

	[RelayCommand]
	private async Task ScegliBrano()
	{
		// The dialog opens only with a project loaded; a cancelled dialog yields no path and
		// nothing changes.
		if (_k.Progetto is not null && await _dialoghi.ScegliBrano() is { } percorso)
			_k.ScegliBrano(percorso);
	}

	[RelayCommand]
	private void BranoDelPlayer() => _k.BranoDelPlayer();

	public bool PuoAprire => _k.FileDaAprire is not null;

	/// <summary>
	/// Recomputed on each read; null when there is no file or no program that edits it.
	/// </summary>
	private ProgrammaSuite? DaModificare => _k.FileDaAprire is { } f ? ProgrammiSuite.PerModificare(f) : null;

	public bool PuoModificare => DaModificare is not null;
	/// <summary>
	/// Any result other than the MIDI editor, null included, gets the Creator label.
	/// </summary>
	public string TestoModifica => DaModificare == ProgrammiSuite.EditorMidi ? L.T("Apri in Midi Editor") : L.T("Apri in Creator");
	public string? FileDaAprire => _k.FileDaAprire is { } f ? Path.GetFileName(f) : null;

	[RelayCommand]
	private Task ApriNelPlayer() => _k.FileDaAprire is { } f ? _dialoghi.ApriCon(ProgrammiSuite.Player, f) : Task.CompletedTask;

	[RelayCommand]
	private Task ApriPerModificare() => _k.FileDaAprire is { } f && DaModificare is { } prog ? _dialoghi.ApriCon(prog, f) : Task.CompletedTask;

	/// <summary>Evidenzia la riga che si sta cantando.</summary>
	public void Tick(double posizione)
	{
		// The end is exclusive, so at a position equal to one line's end and the next line's
		// start, only the next line is marked.
		foreach (var r in Righe)
			r.Corrente = posizione >= r.Riga.Inizio && posizione < r.Riga.Fine;
	}

	/// <summary>Ricostruisce l'elenco nella lingua attuale.</summary>
	public void LinguaCambiata() => Ricostruisci();

	/// <summary>Al passaggio di pagina: ricostruisce l'elenco.</summary>
	public void Scarica() => Ricostruisci();

	/// <summary>Il pennello di una riga: il colore della sua voce se il progetto ce l'ha, se no il normale.</summary>
	private IBrush ColoreRiga(RigaNelTempo r, IBrush normale) =>
		Color.TryParse(_k.ColoreDi(r), out var c) ? new SolidColorBrush(c) : normale;

	/// <summary>
	/// Voice colour for vote badges; an unparsable colour string falls back to gray.
	/// </summary>
	private static IBrush Pennello(TracciaProgetto t) =>
		new SolidColorBrush(Color.TryParse(t.Colore, out var c) ? c : Colors.Gray);

	private void Ricostruisci()
	{
		_inLettura = true;
		try
		{
			Righe.Clear();
			VociDuetto.Clear();
			Totali.Clear();
			var voci = _k.Voci;
			if (_k.NelTempo is { } nel)
			{
				foreach (var riga in nel.Righe)
				{
					// One vote entry per voice that sings this line; a missing vote still yields
					// an entry with a null value.
					var voti = voci
						.Where(t => riga.CantataDa(_k.VociDi(t)))
						.Select(t => { var v = _k.Voto(riga, t); return new VotoViewModel(t.Nome, Pennello(t), v?.Voto, t.Nome + ": " + VotoViewModel.Spiega(v)); })
						.ToList();
					// Lines with no voice colour get a transparent background.
					Righe.Add(new RigaTestoViewModel(riga, ColoreRiga(riga, Brushes.Transparent), voti));
				}
				if (_k.Duetto)
					foreach (var t in voci)
						VociDuetto.Add(new VoceDuettoViewModel(_k, t));
				// Only voices with a total for the whole song appear in the report card.
				foreach (var t in voci)
					if (_k.Totale(t) is { } tot)
						Totali.Add(new VotoViewModel(t.Nome, Pennello(t), tot, L.T("Il voto di {0} su tutto il brano", t.Nome)));
			}
			if (_k.Brano is { EMidi: true } brano)
			{
				var scelte = new List<SceltaValore>
				{
					new(null, brano.CanaleMelodiaAuto is { } auto ? L.T("Automatica (canale {0})", auto + 1) : L.T("Automatica (non trovata)")),
				};
				scelte.AddRange(brano.CanaliConNote.Select(c => new SceltaValore(c, L.T("Canale {0} ({1} note)", c + 1, brano.NoteDelCanale(c)))));
				// The value -1 stands for no melody at all.
				scelte.Add(new(-1, L.T("Nessuna melodia")));
				// The selection is cleared before the list is swapped, then set to the project's
				// stored channel, or to automatic if none matches; since the reading flag is on,
				// none of this writes back to the manager.
				CanaleMelodia = null;
				CanaliMelodia = scelte;
				OnPropertyChanged(nameof(CanaliMelodia));
				CanaleMelodia = scelte.FirstOrDefault(c => c.Valore == _k.Progetto?.CanaleMelodia) ?? scelte[0];
			}
			else
			{
				CanaleMelodia = null;
				CanaliMelodia = Array.Empty<SceltaValore>();
			}
		}
		finally { _inLettura = false; }
		// Raised outside the try so that bindings read the final state after the flag is off.
		OnPropertyChanged(nameof(CanaliMelodia));
		OnPropertyChanged(nameof(Descrizione));
		OnPropertyChanged(nameof(HaRighe));
		OnPropertyChanged(nameof(Duetto));
		OnPropertyChanged(nameof(HaTotali));
		OnPropertyChanged(nameof(TestoPagella));
		OnPropertyChanged(nameof(HaBranoScelto));
		OnPropertyChanged(nameof(ConMidi));
		OnPropertyChanged(nameof(PuoAprire));
		OnPropertyChanged(nameof(PuoModificare));
		OnPropertyChanged(nameof(TestoModifica));
		OnPropertyChanged(nameof(FileDaAprire));
	}

	partial void OnCanaleMelodiaChanged(SceltaValore? value)
	{
		// Forwards only the user's choices, and ignores a cleared selection.
		if (!_inLettura && value is not null)
			_k.ImpostaCanaleMelodia(value.Valore);
	}

	partial void OnRigaSceltaChanged(RigaTestoViewModel? value)
	{
		// Jumping the player happens only on a user pick, not when the list is rebuilt.
		if (!_inLettura && value is not null)
			_vaiAllaRiga(value.Riga);
	}
}
