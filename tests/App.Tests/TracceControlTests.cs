using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SELVIMEX.App.ViewModels;
using SELVIMEX.App.Views;

namespace SELVIMEX.Tests;

/// <summary>L'area delle tracce (TracceControl) dentro TracceView, su una registrazione aperta come
/// la apre il programma: i gesti del puntatore arrivano al progetto, le corsie si disegnano.</summary>
public class TracceControlTests
{
    private sealed record Vista(Window Finestra, TracceControl Area, TracceViewModel T)
    {
        /// Il punto della finestra al secondo dato, <paramref name="y"/> pixel sotto al bordo dell'area.
        public Point A(double secondi, double y) =>
            Area.TranslatePoint(new Point(TracceControl.Intestazione + T.XDaSecondi(secondi), y), Finestra)!.Value;

        /// Il mezzo della corsia <paramref name="i"/>; la finestra è alta abbastanza da dare a ogni
        /// corsia l'altezza massima.
        public static double Corsia(int i) => TracceControl.Righello + TracceControl.AltezzaMassima * (i + 0.5);

        public void Trascina(Point da, Point a, RawInputModifiers tasti = RawInputModifiers.None)
        {
            Finestra.MouseDown(da, MouseButton.Left, tasti);
            Finestra.MouseMove(a, tasti | RawInputModifiers.LeftMouseButton);
            Finestra.MouseUp(a, MouseButton.Left, tasti);
        }
    }

    /// Apre la registrazione e la mostra in una TracceView, a picchi letti.
    private static async Task<Vista> Mostra(ProgettoDiProva f)
    {
        Assert.True(await f.Apri());
        var t = f.Vm.TracceVista;
        await Task.WhenAll(t.Corsie.Select(c => c.Calcolo));
        f.Vm.Tick();
        var finestra = new Window { Width = 950, Height = 600, Content = new TracceView { DataContext = t } };
        finestra.Show();
        Dispatcher.UIThread.RunJobs();
        return new Vista(finestra, finestra.GetVisualDescendants().OfType<TracceControl>().Single(), t);
    }

    [AvaloniaFact]
    public async Task Un_clic_sul_righello_porta_li_la_riproduzione()
    {
        using var f = new ProgettoDiProva();
        var v = await Mostra(f);
        var p = v.A(1.25, 10);
        v.Finestra.MouseDown(p, MouseButton.Left);
        v.Finestra.MouseUp(p, MouseButton.Left);
        Assert.Equal(1.25, f.Vm.Trasporto.Posizione, 2);
        Assert.Null(v.T.Intervallo);
    }

    [AvaloniaFact]
    public async Task Trascinare_una_clip_la_sposta_e_annulla_la_rimette()
    {
        using var f = new ProgettoDiProva();
        var v = await Mostra(f);
        v.Trascina(v.A(1, Vista.Corsia(1)), v.A(1.5, Vista.Corsia(1)));
        Assert.Equal(0.5, f.Vm.Progetto!.Tracce[1].Clip![0].Inizio, 2);
        Assert.Equal(0, f.Vm.Progetto.Tracce[0].Clip![0].Inizio);

        f.Vm.AnnullaCommand.Execute(null);
        Assert.Equal(0, f.Vm.Progetto.Tracce[1].Clip![0].Inizio, 2);
    }

    [AvaloniaFact]
    public async Task Trascinare_il_bordo_destro_accorcia_la_clip()
    {
        using var f = new ProgettoDiProva();
        var v = await Mostra(f);
        v.Trascina(v.A(ProgettoDiProva.Secondi, Vista.Corsia(2)), v.A(1.5, Vista.Corsia(2)));
        var clip = f.Vm.Progetto!.Tracce[2].Clip![0];
        Assert.Equal(0, clip.Inizio);
        Assert.Equal(1.5, clip.Fine, 2);
    }

    [AvaloniaFact]
    public async Task La_rotellina_col_comando_ingrandisce_attorno_al_puntatore()
    {
        using var f = new ProgettoDiProva();
        var v = await Mostra(f);
        var comando = Application.Current?.PlatformSettings?.HotkeyConfiguration.CommandModifiers ?? KeyModifiers.Control;
        var prima = v.T.PixelPerSecondo;
        var x = TracceControl.Intestazione + v.T.XDaSecondi(1);
        v.Finestra.MouseWheel(v.A(1, Vista.Corsia(0)), new Vector(0, 1), (RawInputModifiers)comando);
        Assert.True(v.T.PixelPerSecondo > prima);
        // Il secondo sotto al puntatore resta dov'era.
        Assert.Equal(1, v.T.SecondiDaX(x - TracceControl.Intestazione), 3);
    }

    [AvaloniaFact]
    public async Task Le_corsie_di_due_tracce_mostrano_clip_e_forma_d_onda()
    {
        using var f = new ProgettoDiProva();
        File.Delete(Path.Combine(f.Cartella, "Voice 2.wav"));
        var v = await Mostra(f);
        Assert.Equal(2, v.T.Corsie.Count);
        using var frame = v.Finestra.CaptureRenderedFrame()!;
        using var pixel = frame.Lock();
        int Colore(Point p) => Marshal.ReadInt32(pixel.Address + (int)p.Y * pixel.RowBytes + (int)p.X * 4);
        for (var i = 0; i < 2; i++)
        {
            // Al centro la forma d'onda, in cima alla clip solo il suo fondo, dopo la clip la corsia vuota.
            var onda = Colore(v.A(1, Vista.Corsia(i)));
            var clip = Colore(v.A(1, Vista.Corsia(i) - TracceControl.AltezzaMassima * 0.4));
            var vuota = Colore(v.A(ProgettoDiProva.Secondi + 0.5, Vista.Corsia(i)));
            Assert.Equal(3, new[] { onda, clip, vuota }.Distinct().Count());
        }
    }
}
