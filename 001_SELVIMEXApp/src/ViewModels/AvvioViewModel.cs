/*
 * Builds the data for the start screen: a searchable list of projects, either the recent ones or
 * the archived ones from the settings, plus a few player recordings that are not yet known as
 * projects. Ricarica reads each settings path through SchedaRegistrazione.Leggi and drops the
 * unreadable ones, then Filtra narrows the result into Progetti. Changing Cerca only refilters,
 * while changing Archivio reloads everything. Waveform thumbnails are built on the thread pool one
 * project at a time and assigned on the UI thread; _versione lets a newer reload stop an older
 * thumbnail load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELVIMEX.Core.Audio;
using SELVIMEX.Core.I18n;
using SELVIMEX.Core.Progetti;
using SELVIMEX.Core.Registrazioni;
using SELVIMEX.Core.Settings;

namespace SELVIMEX.App.ViewModels;

/// <summary>Righe della miniatura del progetto: il profilo della forma d'onda di
/// ciascuna traccia e il suo colore.</summary>
public sealed record RigaMiniatura(float[] Profilo, Color Colore);

/// <summary>Riga dell'elenco di progetti, con la miniatura delle forme d'onda
/// delle sue tracce di lavoro.</summary>
public sealed partial class ProgettoRecente : ObservableObject
{
	private readonly SchedaRegistrazione _scheda;
	private readonly bool _primo;
	private readonly bool _archiviato;

	[ObservableProperty]
	private IReadOnlyList<RigaMiniatura> _miniatura;

	public ProgettoRecente(SchedaRegistrazione scheda, bool primo, bool archiviato = false)
	{
		_scheda = scheda;
		_primo = primo;
		_archiviato = archiviato;
		// The thumbnail starts empty and is filled later by CaricaMiniature, so the row can be
		// shown before its peaks are read.
		_miniatura = Array.Empty<RigaMiniatura>();
	}

	public string Percorso => _scheda.Percorso;
	public string Titolo => _scheda.Titolo;
	public string Meta => AvvioViewModel.Meta(_scheda, serata: true);

	public bool Esportato => _scheda.Esportata;
	public bool Archiviato => _archiviato;
	/// <summary>
	/// An archived project shows as archived even if it was also exported.
	/// </summary>
	public string Stato => _archiviato ? L.T("Archiviato") :
		_scheda.Esportata ? L.T("Esportato") : L.T("In lavorazione");

	public string Quando => _scheda.Salvata is { } salvato ? AvvioViewModel.Quando(salvato) : "";

	public bool Primo => _primo;

	/// <summary>
	/// Filtra passes already-trimmed text, and empty text matches every project.
	/// </summary>
	internal bool Cerca(string testo) => testo.Length == 0 ||
		Titolo.Contains(testo, StringComparison.CurrentCultureIgnoreCase);
}

/// <summary>Registrazione nuova del player: c'è il suo audio, ma non è ancora
/// un progetto.</summary>
public sealed class RegistrazioneNuova
{
	private readonly SchedaRegistrazione _scheda;

	public RegistrazioneNuova(SchedaRegistrazione scheda) => _scheda = scheda;

	public string Percorso => _scheda.Percorso;
	public string Titolo => _scheda.Titolo;

	/// <summary>
	/// Abbreviated month in the interface culture, with any trailing dot removed and uppercased, so
	/// an abbreviation such as "gen." becomes "GEN".
	/// </summary>
	public string Mese => _scheda.Serata is { } serata
		? serata.ToString("MMM", AvvioViewModel.Cultura).TrimEnd('.').ToUpper(AvvioViewModel.Cultura)
		: "";

	public string Giorno => _scheda.Serata is { } serata
		? serata.Day.ToString(CultureInfo.InvariantCulture)
		: "";

	public string Meta => AvvioViewModel.Meta(_scheda, serata: false);
}

public sealed partial class AvvioViewModel : ObservableObject
{
	private readonly AppSettings _settings;
	private readonly ArchivioProgetti _archivioProgetti;
	private readonly ArchivioPicchi _picchi;
	private readonly string _cartellaPlayer;

	/// <summary>Registrazioni nuove mostrate alla partenza.</summary>
	public const int MassimoNuove = 4;

	/// <summary>
	/// The full unfiltered list; Progetti is the view after the search filter.
	/// </summary>
	private IReadOnlyList<ProgettoRecente> _tutti;

	/// <summary>Quale generazione dell'elenco è quella corrente: un caricamento
	/// in corso si ferma non appena arriva un elenco più nuovo.</summary>
	private int _versione;

	[ObservableProperty]
	private IReadOnlyList<ProgettoRecente> _progetti;

	[ObservableProperty]
	private IReadOnlyList<RegistrazioneNuova> _nuove;

	[ObservableProperty]
	private string _cerca;

	[ObservableProperty]
	private bool _archivio;

	public AvvioViewModel(
		AppSettings settings,
		ArchivioProgetti progetti,
		ArchivioPicchi picchi,
		string cartellaPlayer)
	{
		_settings = settings;
		_archivioProgetti = progetti;
		_picchi = picchi;
		_cartellaPlayer = cartellaPlayer;
		_tutti = Array.Empty<ProgettoRecente>();
		_progetti = Array.Empty<ProgettoRecente>();
		_nuove = Array.Empty<RegistrazioneNuova>();
		_cerca = "";
	}

	public bool HaProgetti => _tutti.Count > 0;
	public bool HaNuove => Nuove.Count > 0;
	public bool HaArchiviati => _settings.Archiviati.Count > 0;

	/// <summary>L'intestazione dell'elenco aperto: i recenti o gli archiviati.</summary>
	public string TitoloElenco => Archivio ? L.T("Progetti archiviati") : L.T("Progetti recenti");

	public string VoceElenco => Archivio
		? L.T("Progetti recenti")
		: L.T("Archiviati ({0})", _settings.Archiviati.Count);

	/// <summary>Passa tra l'elenco dei progetti recenti e quello degli
	/// archiviati.</summary>
	[RelayCommand]
	private void CambiaElenco() => Archivio = !Archivio;

	private void Filtra()
	{
		var testo = Cerca.Trim();
		Progetti = [.. _tutti.Where(p => p.Cerca(testo))];
	}

	/// <summary>Rilegge l'elenco e le registrazioni nuove.</summary>
	[RelayCommand]
	public void Ricarica()
	{
		// Setting Archivio back to false fires OnArchivioChanged, which calls Ricarica again for
		// the recent list, so returning here avoids loading twice.
		if (Archivio && !HaArchiviati)
		{
			Archivio = false;
			return;
		}
		// The index comes after unreadable entries are dropped, so the first readable recent
		// project is marked Primo; in the archive view no row is Primo.
		_tutti = [..
			(Archivio ? _settings.Archiviati : _settings.Recenti)
			.Select(p => SchedaRegistrazione.Leggi(p, _archivioProgetti))
			.OfType<SchedaRegistrazione>()
			.Select((s, i) => new ProgettoRecente(s, primo: i == 0 && !Archivio, Archivio))];
		// Paths are compared case-sensitively only on Linux, matching its usual file systems.
		var comparatore = OperatingSystem.IsLinux()
			? StringComparer.Ordinal
			: StringComparer.OrdinalIgnoreCase;
		// Trailing separators are trimmed on both sides, so "x/y/" and "x/y" count as the same
		// folder.
		var recenti = _settings.Recenti.Concat(_settings.Archiviati)
			.Select(Path.TrimEndingDirectorySeparator)
			.ToHashSet(comparatore);
		// The predicate is true for recordings already listed in either settings list, or that
		// already have a project file where the archive would put it.
		Nuove = [.. RegistrazioniDelPlayer.Recenti(
				_cartellaPlayer, MassimoNuove,
				percorso => recenti.Contains(Path.TrimEndingDirectorySeparator(percorso))
					|| File.Exists(_archivioProgetti.PercorsoPer(percorso)))
			.Select(percorso => SchedaRegistrazione.Leggi(percorso, _archivioProgetti))
			.OfType<SchedaRegistrazione>()
			.Select(s => new RegistrazioneNuova(s))];
		Filtra();
		// These computed properties depend on _tutti, Nuove and the settings, so they are
		// refreshed by hand.
		OnPropertyChanged(nameof(HaProgetti));
		OnPropertyChanged(nameof(HaNuove));
		OnPropertyChanged(nameof(HaArchiviati));
		OnPropertyChanged(nameof(TitoloElenco));
		OnPropertyChanged(nameof(VoceElenco));
		// Incrementing the version makes any thumbnail load that is still running stop at its next
		// check; the task is not awaited.
		_ = CaricaMiniature(_tutti, ++_versione);
	}

	private async Task CaricaMiniature(IReadOnlyList<ProgettoRecente> elenco, int versione)
	{
		foreach (var p in elenco)
		{
			// Reading peaks runs off the UI thread, and the version is checked after each await so
			// that a stale load never touches rows from an older list.
			var righe = await Task.Run(() => Miniatura(p.Percorso));
			if (versione != _versione)
				return;
			await Dispatcher.UIThread.InvokeAsync(() => p.Miniatura = righe);
		}
	}

	/// <summary>
	/// Takes at most four .wav work tracks, skipping type "completo", with a 40-point profile each
	/// and gray when the colour does not parse; I/O and format errors give an empty thumbnail.
	/// </summary>
	private IReadOnlyList<RigaMiniatura> Miniatura(string percorso)
	{
		try
		{
			var cartella = CartellaRegistrazione.Leggi(percorso);
			if (cartella is null)
				return Array.Empty<RigaMiniatura>();
			var progetto = _archivioProgetti.Apri(cartella);
			return progetto.Tracce
				.Where(t => t.Tipo != "completo"
					&& Path.GetExtension(t.File).Equals(".wav", StringComparison.OrdinalIgnoreCase))
				.Take(4)
				.Select(t => new RigaMiniatura(
					_picchi.Ottieni(progetto.PercorsoTraccia(t)).Profilo(40),
					Color.TryParse(t.Colore, out var colore) ? colore : Colors.Gray))
				.ToList();
		}
		catch (Exception e) when (e is
			IOException or UnauthorizedAccessException or
			InvalidDataException or NotSupportedException)
		{
			return Array.Empty<RigaMiniatura>();
		}
	}

	/// <summary>La cultura attiva, per le date nella lingua dell'interfaccia.</summary>
	internal static CultureInfo Cultura
	{
		get
		{
			try
			{
				// An unknown language code falls back to the invariant culture.
				return CultureInfo.GetCultureInfo(L.CurrentCode);
			}
			catch (CultureNotFoundException)
			{
				return CultureInfo.InvariantCulture;
			}
		}
	}

	/// <summary>Le parti del riquadro: quando, com'è fatta e quanto dura,
	/// separate da «·».</summary>
	internal static string Meta(SchedaRegistrazione s, bool serata)
	{
		var parte = new List<string>();
		if (s.Serata is { } quando)
			parte.Add(serata
				? L.T("Registrazione del {0}", quando.ToString("d MMMM", Cultura))
				: quando.ToString("HH:mm", CultureInfo.InvariantCulture));
		// For example, no base with Voci 3 gives "{0} voci, senza base" with 3, and no base with
		// Voci 0 gives "Nessun file audio".
		parte.Add(s.HaBase
			? s.Voci == 1 ? L.T("Base e una voce") : L.T("Base e {0} voci", s.Voci)
			: s.Voci == 0 ? L.T("Nessun file audio")
			: s.Voci == 1 ? L.T("Una voce, senza base") : L.T("{0} voci, senza base", s.Voci));
		// The duration appears only for new recordings; minutes are total minutes, so 1 h 5 min 7
		// s shows as "65:07".
		if (!serata && s.Durata is { } durata)
			parte.Add($"{(int)durata.TotalMinutes}:{durata.Seconds:00}");
		return string.Join(" · ", parte);
	}

	/// <summary>Data e ora del riquadro: «oggi alle 16:30», «ieri alle 21:05»,
	/// altrimenti il giorno.</summary>
	internal static string Quando(DateTime salvato)
	{
		var ora = salvato.ToString("HH:mm", CultureInfo.InvariantCulture);
		// The difference counts calendar days, so 23:59 yesterday gives 1; a future save date
		// gives a negative value and falls to the plain date.
		var giorni = (DateTime.Today - salvato.Date).Days;
		return giorni switch
		{
			0 => L.T("oggi alle {0}", ora),
			1 => L.T("ieri alle {0}", ora),
			_ => salvato.ToString("d MMM", Cultura),
		};
	}

	partial void OnCercaChanged(string value) => Filtra();

	partial void OnArchivioChanged(bool value) => Ricarica();
}
