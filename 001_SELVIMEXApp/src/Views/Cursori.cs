using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace SELVIMEX.App.Views;

/// <summary>Comportamenti comuni a tutti gli slider: trascinamento fine con il modificatore di comando,
/// ritorno al valore predefinito con doppio clic o Alt+clic.</summary>
public static class Cursori
{
    /// <summary>Passo fine, in quote di corsa: per posare la dose giusta, non per arrivarci.</summary>
    public const double Fine = 0.1;

    /// <summary>Non esiste un valore neutro generico: la balance ha il centro, gli invii sono a zero.
    /// Chi crea lo slider decide dove torna.</summary>
    public static readonly AttachedProperty<double?> PredefinitoProperty =
        AvaloniaProperty.RegisterAttached<Slider, double?>("Predefinito", typeof(Cursori));

    private static readonly AttachedProperty<Trascinamento?> InCorsoProperty =
        AvaloniaProperty.RegisterAttached<Slider, Trascinamento?>("InCorso", typeof(Cursori));

    public static double? GetPredefinito(Slider s) => s.GetValue(PredefinitoProperty);
    public static void SetPredefinito(Slider s, double? v) => s.SetValue(PredefinitoProperty, v);

    private sealed record Trascinamento(Point Inizio, double Valore);

    private static bool _registrato;

    public static void Registra()
    {
        // Una sola volta, di proposito: una seconda registrazione aggancerebbe ogni evento due volte.
        if (_registrato) { return; }
        _registrato = true;

        // Tunnel lets these run before the slider's own thumb and track handling, which would
        // otherwise jump the value to the click.
        Slider.PointerPressedEvent.AddClassHandler<Slider>(Premuto, RoutingStrategies.Tunnel);
        Slider.PointerMovedEvent.AddClassHandler<Slider>(Mosso, RoutingStrategies.Tunnel);
        Slider.PointerReleasedEvent.AddClassHandler<Slider>(Rilasciato, RoutingStrategies.Tunnel);
        // Losing capture without a release, for example to another window, must end the fine drag
        // or the next plain move would keep adjusting.
        Slider.PointerCaptureLostEvent.AddClassHandler<Slider>(
            (s, _) => s.SetValue(InCorsoProperty, null), RoutingStrategies.Direct | RoutingStrategies.Bubble);

        InputElement.DoubleTappedEvent.AddClassHandler<Slider>(
            (s, e) => e.Handled |= Predefinito(s), RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    private static bool Predefinito(Slider s)
    {
        // A slider with no default set, or disabled, leaves the event unhandled so its normal
        // behaviour goes on.
        if (GetPredefinito(s) is not { } v || s.IsEnabled is not true) { return false; }
        s.Value = v;
        return true;
    }

    private static void Premuto(Slider s, PointerPressedEventArgs e)
    {
        // Only the left button starts either gesture; right and middle clicks reach the slider
        // untouched.
        if (!s.IsEnabled || e.GetCurrentPoint(s).Properties.IsLeftButtonPressed is not true) { return; }
        switch (e.KeyModifiers)
        {
            case KeyModifiers.Alt:
                e.Handled = Predefinito(s);
                break;
            // Command is Control where the platform reports nothing; Alt alone is caught first, so
            // Alt plus command resets rather than starts a fine drag.
            case var m when m.HasFlag(Application.Current?.PlatformSettings?.HotkeyConfiguration.CommandModifiers ?? KeyModifiers.Control):
                // The start point and value are kept, so every move is measured from the press and
                // the steps do not add up rounding.
                s.SetValue(InCorsoProperty, new Trascinamento(e.GetPosition(s), s.Value));
                e.Pointer.Capture(s);
                e.Handled = true;
                break;
        }
    }

    private static void Mosso(Slider s, PointerEventArgs e)
    {
        if (s.GetValue(InCorsoProperty) is not { } t) { return; }

        s.Value = Valore(s.Minimum, s.Maximum, s.Orientation,
            s.Bounds.Size, t.Inizio, e.GetPosition(s), t.Valore, s.IsDirectionReversed);
        e.Handled = true;
    }

    private static void Rilasciato(Slider s, PointerReleasedEventArgs e)
    {
        if (s.GetValue(InCorsoProperty) is null) { return; }

        s.SetValue(InCorsoProperty, null);
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    /// <summary>Il calcolo del gesto a parte, perché la geometria del controllo non serve a provarlo.</summary>
    public static double Valore(double min, double max, Orientation verso, Size dimensioni,
        Point inizio, Point adesso, double partenza, bool rovesciato = false)
    {
        var lunghezza = verso == Orientation.Horizontal ? dimensioni.Width : dimensioni.Height;
        // A zero-sized or not yet measured control, or an empty or inverted range, would divide by
        // zero or clamp badly, so the starting value stands.
        if (lunghezza <= 0 || max <= min) { return partenza; }

        var avanti = verso == Orientation.Horizontal ? adesso.X - inizio.X : inizio.Y - adesso.Y;
        // Each full length of travel covers only a tenth of the range: on a 200-pixel track over
        // 0..100, a 50-pixel drag moves 2.5, not 25. Vertical Y grows downwards, so upward motion
        // counts as forward.
        return Math.Clamp(partenza + (rovesciato ? -avanti : avanti) / lunghezza * (max - min) * Fine, min, max);
    }
}
