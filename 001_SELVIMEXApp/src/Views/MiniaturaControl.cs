/*
 * Draws a compact waveform overview by splitting the height into equal horizontal bands, one per
 * entry in Righe. Each entry's Profilo values become vertical strokes centred in its band, spaced
 * evenly across the width and drawn in that entry's Colore.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using SELVIMEX.App.ViewModels;

namespace SELVIMEX.App.Views;

/// Forma d'onda riassuntiva: una riga per elemento, ciascuna col proprio colore.
public sealed class MiniaturaControl : Control
{
    public static readonly StyledProperty<IReadOnlyList<RigaMiniatura>?> RigheProperty =
        AvaloniaProperty.Register<MiniaturaControl, IReadOnlyList<RigaMiniatura>?>(nameof(Righe));

    public IReadOnlyList<RigaMiniatura>? Righe { get => GetValue(RigheProperty); set => SetValue(RigheProperty, value); }

    static MiniaturaControl() => AffectsRender<MiniaturaControl>(RigheProperty);

    public override void Render(DrawingContext context)
    {
        var righe = Righe;
        if (righe == null || righe.Count == 0) return;
        var h = Bounds.Height / righe.Count;
        for (var r = 0; r < righe.Count; r++)
        {
            var profilo = righe[r].Profilo;
            if (profilo.Length == 0) continue;
            var pen = new Pen(new SolidColorBrush(righe[r].Colore), 1.6, lineCap: PenLineCap.Round);
            var passo = Bounds.Width / profilo.Length;
            var mezzo = h * r + h / 2;
            for (var i = 0; i < profilo.Length; i++)
            {
                // Half-height of a stroke is the value times 42% of the band height, but never
                // below 0.5 px; e.g. a 50 px band and a value of 1.0 give 21 px on each side of
                // the centre, leaving a margin between bands.
                var a = Math.Max(0.5, profilo[i] * h * 0.42);
                var x = passo * (i + 0.5);
                context.DrawLine(pen, new Point(x, mezzo - a), new Point(x, mezzo + a));
            }
        }
    }
}
