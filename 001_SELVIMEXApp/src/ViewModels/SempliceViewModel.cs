/*
 * Builds a simplified effects view from the mixer's channels, excluding tracks of type "completo",
 * and also lists voice tracks on their own. Each row carries a timbre preset, a cleanup switch and
 * a levelling switch, while the view holds one reverb level from 0 to 100 shared by the project;
 * all writes go through the effects manager. When the manager raises Cambiati, Rileggi refreshes
 * every row and the view's own properties. Rows set their own reading flag during that refresh, so
 * rebinding does not reapply a preset or flip a switch. Carica fills the rows and Scarica empties
 * them.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELVIMEX.App.Services;
using SELVIMEX.Core.Effetti;
using SELVIMEX.Core.I18n;
using SELVIMEX.Core.Progetti;

namespace SELVIMEX.App.ViewModels;

/// <summary>
/// La vista «Effetti» del Semplice: il preset del timbro, la pulizia delle voci e il riverbero comune.
/// </summary>
public sealed partial class SempliceViewModel : ObservableObject
{
	private readonly GestoreEffetti _g;
	private readonly GestoreKaraoke _k;
	private readonly MixerViewModel _mixer;

	public SempliceViewModel(GestoreEffetti gestore, MixerViewModel mixer, GestoreKaraoke karaoke)
	{
		_g = gestore;
		_k = karaoke;
		_mixer = mixer;
		// Any change in the effects manager refreshes the rows and the reverb state.
		_g.Cambiati += Rileggi;
	}

	public ObservableCollection<RigaSemplice> Tracce { get; } = new();

	/// <summary>Le sole voci, tra le tracce.</summary>
	public ObservableCollection<RigaSemplice> Voci { get; } = new();
	public bool HaVoci => Voci.Count > 0;

	/// <summary>Riempie l'elenco con le tracce del mixer, tranne quelle del brano completo.</summary>
	public void Carica()
	{
		Tracce.Clear();
		Voci.Clear();
		foreach (var canale in _mixer.Canali.Where(c => c.Traccia.Tipo != "completo"))
		{
			var riga = new RigaSemplice(_g, _k, canale);
			Tracce.Add(riga);
			if (riga.Voce)
				Voci.Add(riga);
		}
		// Rows start without presets; this refresh loads them and the initial values.
		Rileggi();
	}

	/// <summary>Al passaggio di pagina svuota gli elenchi.</summary>
	public void Scarica()
	{
		Tracce.Clear();
		Voci.Clear();
		OnPropertyChanged(nameof(HaVoci));
	}

	public double Riverbero
	{
		// With no project or reverb off this reads 0, so off and level 0 look the same.
		get => _g.Progetto?.Riverbero is { Attivo: true } r ? r.Impostazioni.Level : 0;
		set
		{
			if (_g.Progetto is not { } prog)
				return;
			// Rounded and clamped: 57.6 becomes 58, 130 becomes 100, -5 becomes 0; an unchanged
			// result returns early.
			value = Math.Clamp(Math.Round(value), 0, 100);
			if (value == Riverbero)
				return;
			// Setting 0 only switches reverb off and leaves the stored level as it was.
			prog.Riverbero.Attivo = value > 0;
			if (value > 0)
				prog.Riverbero.Impostazioni.Level = value;
			_g.RiverberoCambiato("riverbero comune");
		}
	}

	public string TestoRiverbero => Riverbero <= 0 ? L.T("Spento") : $"{Riverbero:0}%";

	/// <summary>«Stessa sala per tutte» vale solo se ce n'è già una.</summary>
	public bool HaSala => _g.InSalaPerQualcuna;

	[RelayCommand(CanExecute = nameof(HaSala))]
	private void ComeInSalaPerTutte()
	{
		// Applies the "room" preset only to voices for which the manager allows it.
		foreach (var t in _g.Voci.Where(_g.InSalaDisponibile))
			_g.ApplicaPreset(t, "room");
	}

	/// <summary>Dopo un cambio dall'esterno: riprende le regolazioni.</summary>
	public void Rileggi()
	{
		foreach (var t in Tracce)
			t.Rileggi();
		OnPropertyChanged(nameof(HaVoci));
		OnPropertyChanged(nameof(Riverbero));
		OnPropertyChanged(nameof(TestoRiverbero));
		OnPropertyChanged(nameof(HaSala));
		// The command's enabled state follows HaSala and is refreshed only here.
		ComeInSalaPerTutteCommand.NotifyCanExecuteChanged();
	}

	/// <summary>Al cambio di lingua ricarica l'elenco.</summary>
	public void LinguaCambiata() => Carica();
}

/// <summary>Una traccia in Semplice: il timbro e — per le voci — la pulizia.</summary>
public sealed partial class RigaSemplice : ObservableObject
{
	private readonly GestoreEffetti _g;
	private readonly GestoreKaraoke _k;
	private bool _inLettura;

	public CanaleViewModel Canale { get; }

	public TracciaProgetto Traccia => Canale.Traccia;
	public string Nome => Traccia.Nome;
	public Avalonia.Media.IBrush Colore => Canale.Colore;
	public bool Voce => Traccia.Tipo == "voce";
	public string Tipo => Voce ? L.T("Voce") : L.T("Base");

	internal RigaSemplice(GestoreEffetti g, GestoreKaraoke k, CanaleViewModel canale)
	{
		_g = g;
		_k = k;
		Canale = canale;
	}

	public System.Collections.ObjectModel.ObservableCollection<SceltaPreset> Preset { get; } = new();
	public SceltaPreset? PresetScelto
	{
		// A track without effects counts as preset "none"; if no entry matches, the result is
		// null.
		get => Preset.FirstOrDefault(p => p.Id == (Traccia.Effetti?.Preset ?? "none"));
		set
		{
			// Writes during a refresh, cleared selections and entries flagged Riga are ignored.
			if (_inLettura || value is null || value.Riga)
				return;
			// Picking the current preset again is skipped unless the track was adjusted by hand,
			// in which case the preset is reapplied.
			if (Traccia.Effetti?.Preset == value.Id && !_g.RegolataAMano(Traccia))
				return;
			_g.ApplicaPreset(Traccia, value.Id);
		}
	}
	/// <summary>
	/// A track with effects turned off shows that note first; a track without effects shows
	/// nothing.
	/// </summary>
	public string NotaPreset => Traccia.Effetti switch
	{
		{ Attivi: false } when Traccia.Effetti != null => L.T("Effetti spenti nella modalità Avanzata"),
		not null when _g.RegolataAMano(Traccia) => L.T("Regolato a mano"),
		_ => "",
	};

	public bool Pulizia
	{
		// On if any of the four amounts is positive; TogliContinua and levelling do not count.
		get => Traccia.Effetti?.Pulizia is { } p
			&& (p.RiduzioneRumore > 0 || p.FuoriDalCantoDb > 0 || p.RespiriDb > 0 || p.FuoriDalTestoDb > 0);
		set
		{
			if (_inLettura || value == Pulizia)
				return;
			// Di serie, o niente.
			var serie = PuliziaVoce.DiSerie();
			var fuoriDalTesto = value && _k.TestoAffidabile; // il taglio fuori dal testo solo se il testo è affidabile
			_g.CambiaPulizia(Traccia, p =>
			{
				p.RiduzioneRumore = value ? serie.RiduzioneRumore : 0;
				p.FuoriDalCantoDb = value ? serie.FuoriDalCantoDb : 0;
				p.RespiriDb = value ? serie.RespiriDb : 0;
				// The 40 dB cut applies only when cleanup is on and the text is reliable;
				// otherwise it is 0.
				p.FuoriDalTestoDb = fuoriDalTesto ? 40 : 0;
				p.TogliContinua = value && serie.TogliContinua;
			});
			// Turning cleanup off leaves the effects' on/off state unchanged.
			if (value)
				_g.ImpostaAttivi(Traccia, true); // pulita ma spenta sembra rotta
		}
	}

	public bool Livella
	{
		get => Traccia.Effetti?.Pulizia.LivellamentoDb > 0;
		set
		{
			if (_inLettura || value == Livella)
				return;
			// Levelling is either 6 dB or off.
			_g.CambiaPulizia(Traccia, p => p.LivellamentoDb = value ? 6 : 0);
			if (value)
				_g.ImpostaAttivi(Traccia, true);
		}
	}

	public string StatoAnalisi => Voce && _g.InAnalisi(Traccia) ? L.T("Analisi della voce in corso…") : "";

	public void Rileggi()
	{
		_inLettura = true;
		try
		{
			// Only voice rows get presets, so for other rows the list stays empty and PresetScelto
			// is null.
			if (Voce)
			{
				var nuovi = _g.ElencoPreset(Traccia);
				// The list is replaced only when its contents differ.
				if (!nuovi.SequenceEqual(Preset))
				{
					Preset.Clear();
					foreach (var p in nuovi)
						Preset.Add(p);
				}
			}
			// Raised while the flag is still set, so values pushed back by bindings do not write
			// to the manager.
			OnPropertyChanged(nameof(PresetScelto));
			OnPropertyChanged(nameof(NotaPreset));
			OnPropertyChanged(nameof(Pulizia));
			OnPropertyChanged(nameof(Livella));
			OnPropertyChanged(nameof(StatoAnalisi));
		}
		finally { _inLettura = false; }
	}
}
