/*
 * A view model for one mixer strip that links a project track to an optional live mixer channel.
 * Each setter rounds and clamps its value, writes it to the track and to the channel when there is
 * one, raises notifications for the value and its text, and then reports to the owning mixer
 * through Cambiato. Tick runs once per meter refresh and updates the displayed level, the peak
 * hold and the clip flag.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using SELVIMEX.Core.Audio;
using SELVIMEX.Core.Progetti;

namespace SELVIMEX.App.ViewModels;

/// <summary>
/// Una striscia del mixer: il livello, il pan, muto, solo.
/// Legge la sua traccia e il suo canale di mandata senza copiarli.
/// </summary>
public sealed partial class CanaleViewModel : ObservableObject
{
    private readonly MixerViewModel _mixer;
    private readonly CanaleMixer? _canale;

    internal CanaleViewModel(MixerViewModel mixer, TracciaProgetto traccia, CanaleMixer? canale)
    {
        _mixer = mixer;
        _canale = canale;
        Traccia = traccia;
    }

    public TracciaProgetto Traccia { get; }
    public string Nome => Traccia.Nome;

    public IBrush Colore =>
        new SolidColorBrush(
            Color.TryParse(Traccia.Colore, out var c) ? c : Colors.Gray);

    /// <summary>Il livello, in dB.</summary>
    public double VolumeDb
    {
        get => Traccia.VolumeDb;
        set
        {
            // The value is rounded to tenths before it is compared, so a drag that lands on the
            // same tenth changes nothing. For example, −3.27 becomes −3.3.
            value = Math.Clamp(Math.Round(value, 1), Misuratore.Minimo, Mixer.MassimoDb);
            if (value == Traccia.VolumeDb) return;

            Traccia.VolumeDb = value;
            // With no channel, only the saved track changes.
            if (_canale is not null) _canale.VolumeDb = value;

            OnPropertyChanged(nameof(VolumeDb));
            OnPropertyChanged(nameof(TestoVolume));
            _mixer.Cambiato(false, "volume " + Traccia.File);
        }
    }

    public string TestoVolume => TestoDb(Traccia.VolumeDb);

    /// <summary>
    /// Anything at or below Misuratore.Minimo shows "−∞". A value of 2.5 shows "+2.5 dB", and
    /// exactly 0 gets no sign.
    /// </summary>
    public static string TestoDb(double db) =>
        db <= Misuratore.Minimo
            ? "−∞"
            : (db > 0 ? "+" : db < 0 ? "−" : "") +
              Math.Abs(db).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + " dB";

    /// <summary>Il panorama, da −100 (tutto a sinistra) a 100 (tutto a destra).</summary>
    public double Pan
    {
        // The track stores pan from −1 to 1, and this property exposes it as −100 to 100. A stored
        // 0.257 reads as 26.
        get => Math.Round(Traccia.Pan * 100);
        set
        {
            // An input of 37.6 becomes 38 and is stored as 0.38, while 150 is clamped to 1.0.
            var p = Math.Clamp(Math.Round(value) / 100, -1.0, 1.0);
            if (p == Traccia.Pan) return;

            Traccia.Pan = p;
            if (_canale is not null) _canale.Pan = p;

            OnPropertyChanged(nameof(Pan));
            OnPropertyChanged(nameof(TestoPan));
            _mixer.Cambiato(false, "pan " + Traccia.File);
        }
    }

    public string TestoPan
    {
        get
        {
            var v = (int)Math.Round(Traccia.Pan * 100);
            return v == 0
                ? SELVIMEX.Core.I18n.L.T("C")
                : v > 0
                    ? SELVIMEX.Core.I18n.L.T("D {0}", v)
                    : SELVIMEX.Core.I18n.L.T("S {0}", -v);
        }
    }

    public bool Muto
    {
        get => Traccia.Muto;
        set
        {
            if (value == Traccia.Muto) return;
            Traccia.Muto = value;
            if (_canale is not null) _canale.Muto = value;
            OnPropertyChanged();
            // Mute and Solo pass true to Cambiato, while volume and pan pass false along with a
            // label.
            _mixer.Cambiato(true);
        }
    }

    public bool Solo
    {
        get => Traccia.Solo;
        set
        {
            if (value == Traccia.Solo) return;
            Traccia.Solo = value;
            if (_canale is not null) _canale.Solo = value;
            OnPropertyChanged();
            _mixer.Cambiato(true);
        }
    }

    /// <summary>Legge il picco del canale e aggiorna il misuratore per questo giro.</summary>
    internal void Tick()
    {
        // With no channel the peak is 0, so the level falls by Caduta on each tick down to −60.
        float picco = _canale?.LeggiPicco() ?? 0;
        Livello = Misuratore.Cadi(Livello, picco);
        Tenuta = Misuratore.Tieni(Tenuta, ref _giri, Livello);
        // Saturato is only ever set to true here, so it stays latched.
        if (Misuratore.Satura(picco)) Saturato = true;
    }

    [ObservableProperty] private string? _sopraLaBase;
    [ObservableProperty] private double _livello = Misuratore.Minimo;
    [ObservableProperty] private double _tenuta = Misuratore.Minimo;
    [ObservableProperty] private bool _saturato;
    /// <summary>
    /// Holds the ticks left on the peak hold, which Misuratore.Tieni updates by reference.
    /// </summary>
    private int _giri;

    internal void LinguaCambiata()
    {
        OnPropertyChanged(nameof(TestoVolume));
        OnPropertyChanged(nameof(TestoPan));
    }

    /// <summary>
    /// An empty property name tells bindings to re-read every property.
    /// </summary>
    internal void Rileggi() => OnPropertyChanged("");
}
