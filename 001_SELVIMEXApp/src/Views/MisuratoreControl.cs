/*
 * Renders a vertical level meter from three bound values: Livello fills a bar from the bottom,
 * Tenuta draws a 2 px hold line, and Saturato lights a red strip at the top. Y maps decibels to
 * pixels over the Misuratore.Minimo..Massimo range, below the Spia strip. Brushes are looked up in
 * the current theme's resources, with a fixed fallback for each. A click clears Saturato, and its
 * default two-way binding can carry that reset back to the source.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using SELVIMEX.App.ViewModels;

namespace SELVIMEX.App.Views;

/// <summary>
/// Misuratore verticale a LED: il segmento corrente, la tacchetta della picca con tenuta e la
/// spia del clipping (sticky: si spegne solo al clic). Disegna con brush risolti dalle risorse
/// del tema, aggiornandoli al cambio di tema. Tap = spegne la spia del clipping.
/// </summary>
public sealed class MisuratoreControl : Control
{
    public static readonly StyledProperty<double> LivelloProperty =
        AvaloniaProperty.Register<MisuratoreControl, double>(nameof(Livello), Misuratore.Minimo);

    public static readonly StyledProperty<double> TenutaProperty =
        AvaloniaProperty.Register<MisuratoreControl, double>(nameof(Tenuta), Misuratore.Minimo);

    public static readonly StyledProperty<bool> SaturatoProperty =
        AvaloniaProperty.Register<MisuratoreControl, bool>(nameof(Saturato), defaultBindingMode: BindingMode.TwoWay);

    public double Livello { get => GetValue(LivelloProperty); set => SetValue(LivelloProperty, value); }
    public double Tenuta { get => GetValue(TenutaProperty); set => SetValue(TenutaProperty, value); }
    public bool Saturato { get => GetValue(SaturatoProperty); set => SetValue(SaturatoProperty, value); }

    /// Spazio riservato in alto alla spia del clipping, in pixel.
    private const double Spia = 4;

    static MisuratoreControl()
    {
        AffectsRender<MisuratoreControl>(LivelloProperty, TenutaProperty, SaturatoProperty);
    }

    public MisuratoreControl()
    {
        // Brushes are resolved from ActualThemeVariant on every render, so a theme switch has to
        // force a redraw for the new colours to appear.
        ActualThemeVariantChanged += (_, _) => InvalidateVisual();
        Cursor = new Cursor(StandardCursorType.Hand);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        Saturato = false;
    }

    /// <summary>
    /// Clamps db into the meter range, then inverts the fraction so that louder levels sit higher:
    /// Massimo maps to Spia and Minimo maps to the bottom edge.
    /// </summary>
    private double Y(double db) => Spia + (Bounds.Height - Spia) * (1.0 - (Math.Clamp(db, Misuratore.Minimo, Misuratore.Massimo) - Misuratore.Minimo) / (Misuratore.Massimo - Misuratore.Minimo));

    private IBrush Pennello(string chiave, IBrush riserva) =>
        this.TryFindResource(chiave, ActualThemeVariant, out var v) && v is IBrush b ? b : riserva;

    /// <summary>
    /// Uses the same thresholds as the bar zones, so the hold line takes the colour of the zone it
    /// sits in.
    /// </summary>
    private IBrush Colore(double db) => db switch
    {
        > 0 => Pennello("Err", Brushes.Red),
        > -12 => Pennello("Signal", Brushes.Orange),
        _ => Pennello("Ok", Brushes.Green),
    };

    public override void Render(DrawingContext ctx)
    {
        var b = new Rect(Bounds.Size);
        ctx.FillRectangle(Pennello("Bg", Brushes.Black), b, 0);
        var yLivello = Y(Livello);
        // The bar is stacked in three zones: green up to -12 dB, orange from -12 to 0, and red
        // above 0. Each upper zone is drawn only when the level passes its lower edge, and
        // Math.Max stops each rectangle at the level.
        if (Livello > Misuratore.Minimo)
        {
            var yGiallo = Y(-12);
            var yRosso = Y(0);
            ctx.FillRectangle(Pennello("Ok", Brushes.Green),
                new Rect(0, Math.Max(yLivello, yGiallo), b.Width, b.Height - Math.Max(yLivello, yGiallo)), 0);
            if (yLivello < yGiallo)
                ctx.FillRectangle(Pennello("Signal", Brushes.Orange),
                    new Rect(0, Math.Max(yLivello, yRosso), b.Width, yGiallo - Math.Max(yLivello, yRosso)), 0);
            if (yLivello < yRosso)
                ctx.FillRectangle(Pennello("Err", Brushes.Red), new Rect(0, yLivello, b.Width, yRosso - yLivello), 0);
        }
        if (Tenuta > Misuratore.Minimo)
            ctx.FillRectangle(Colore(Tenuta), new Rect(0, Y(Tenuta) - 1, b.Width, 2), 0);
        // tacca di 0 dBFS
        ctx.DrawLine(new Pen(Pennello("InkFaint", Brushes.Gray)), new Point(0, Y(0) + 0.5), new Point(b.Width, Y(0) + 0.5));
        if (Saturato)
            ctx.FillRectangle(Pennello("Err", Brushes.Red), new Rect(0, 0, b.Width, 3), 0);
    }
}
