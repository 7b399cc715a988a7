using Avalonia.Headless.XUnit;
using SELVIMEX.App.ViewModels;
using SELVIMEX.Core.Audio;
using SELVIMEX.Core.I18n;
using N = NAudio.Midi;

namespace SELVIMEX.Tests;

/// <summary>Le voci pulite, corrette e composte dalle prove, e la base rifatta dal brano: dai controlli
/// delle viste a quello che il motore suona.</summary>
public class ElaboratiTests
{
    const int F = ProgettoDiProva.Frequenza;

    static void Scrivi(string file, double secondi, Func<int, float> f)
    {
        var x = new float[(int)(secondi * F)];
        for (var i = 0; i < x.Length; i++) x[i] = f(i);
        using var w = new ScrittoreWav(file, F, 1);
        w.Scrivi(x);
    }

    /// <summary>Una nota (69 è il La a 440 Hz) al campione i.</summary>
    static float Nota(int i, double nota) => 0.3f * (float)Math.Sin(2 * Math.PI * 440 * Math.Pow(2, (nota - 69) / 12) * i / F);

    static double Hz(double nota) => 440 * Math.Pow(2, (nota - 69) / 12);

    /// <summary>Fa girare il timer della finestra finché la condizione non vale.</summary>
    static void Aspetta(MainWindowViewModel vm, Func<bool> fatto)
    {
        for (var i = 0; i < 1500 && !fatto(); i++) { vm.Tick(); Thread.Sleep(20); }
        Assert.True(fatto());
    }

    /// <summary>8192 frame di quello che il motore suona da quel punto.</summary>
    static float[] Ascolta(ProgettoDiProva f, double da)
    {
        for (var prova = 0; prova < 100; prova++)
        {
            f.Motore!.Vai(da);
            f.Motore.Play();
            Thread.Sleep(60);
            var x = f.Uscita!.Tira(8192);
            if (x[^1] != 0 || x[^2] != 0) return x;
        }
        throw new TimeoutException("Il motore non suona.");
    }

    static double Rms(float[] x) => Math.Sqrt(x.Average(v => (double)v * v));

    /// <summary>La frequenza del picco dello spettro del canale sinistro (finestra di Hann), fra 150 e 1000 Hz.</summary>
    static double Altezza(float[] stereo)
    {
        int n = stereo.Length / 2;
        double meglio = 0, hz = 0;
        for (double f = 150; f <= 1000; f += 0.5)
        {
            double re = 0, im = 0;
            for (var i = 0; i < n; i++)
            {
                double w = stereo[2 * i] * (0.5 - 0.5 * Math.Cos(2 * Math.PI * i / n)), a = 2 * Math.PI * f * i / F;
                re += w * Math.Cos(a); im += w * Math.Sin(a);
            }
            if (re * re + im * im > meglio) { meglio = re * re + im * im; hz = f; }
        }
        return hz;
    }

    /// <summary>Un KAR a 1 ms per tick: due righe, alle 0,5 s e alle 2 s, e sotto ogni sillaba un La (69) della melodia.</summary>
    static string Brano(string cartella)
    {
        var ev = new N.MidiEventCollection(1, 480);
        ev.AddTrack(); ev.AddTrack();
        ev[0].Add(new N.TempoEvent(480_000, 0));
        ev[0].Add(new N.TextEvent("@KMIDI KARAOKE FILE", N.MetaEventType.TextEvent, 0));
        foreach (var (testo, tick) in new[] { ("La ", 500L), ("la", 900L), ("/Si ", 2000L), ("si", 2400L) })
        {
            ev[1].Add(new N.TextEvent(testo, N.MetaEventType.TextEvent, tick));
            var on = new N.NoteOnEvent(tick, 1, 69, 100, 400);
            ev[1].Add(on); ev[1].Add(on.OffEvent);
        }
        foreach (var t in ev) t.Add(new N.MetaEvent(N.MetaEventType.EndTrack, 0, 3500));
        ev.PrepareForExport();
        var kar = Path.Combine(cartella, "brano.kar");
        N.MidiFile.Export(kar, ev);
        return kar;
    }

    /// <summary>Una registrazione di un brano: la voce canta le due righe sulle note date.</summary>
    static void Registrazione(string cartella, string brano, double prima, double seconda, int trasposizione = 0)
    {
        Directory.CreateDirectory(cartella);
        File.WriteAllText(Path.Combine(cartella, "Registrazione.json"), System.Text.Json.JsonSerializer.Serialize(
            new { Song = new { Path = brano, Transpose = trasposizione } }));
        Scrivi(Path.Combine(cartella, "Voice 1.wav"), 3.5, i => i >= 0.5 * F && i < 1.3 * F ? Nota(i, prima)
            : i >= 2.0 * F && i < 2.8 * F ? Nota(i, seconda) : 0);
    }

    /// <summary>La registrazione di prova col brano KAR: la base tace, c'è una voce sola.</summary>
    static async Task<MainWindowViewModel> ApriColBrano(ProgettoDiProva f, double prima, double seconda)
    {
        File.Delete(Path.Combine(f.Cartella, "Voice 2.wav"));
        Scrivi(Path.Combine(f.Cartella, "Base.wav"), 3.5, _ => 0);
        Registrazione(f.Cartella, Brano(f.Radice), prima, seconda);
        Assert.True(await f.Apri());
        var voce = f.Vm.Progetto!.Tracce[1];
        Aspetta(f.Vm, () => f.Vm.Karaoke.HaMelodia && f.Vm.Karaoke.Curva(voce) != null);
        return f.Vm;
    }

    [AvaloniaFact]
    public async Task La_pulizia_accesa_toglie_il_fruscio_da_quello_che_il_motore_suona()
    {
        using var f = new ProgettoDiProva();
        var caso = new Random(1);
        Scrivi(Path.Combine(f.Cartella, "Base.wav"), 2, _ => 0);
        Scrivi(Path.Combine(f.Cartella, "Voice 2.wav"), 2, _ => 0);
        // Fruscio dappertutto, e da 1 a 1,6 s si canta.
        Scrivi(Path.Combine(f.Cartella, "Voice 1.wav"), 2, i => 0.02f * (float)(caso.NextDouble() * 2 - 1) + (i > F && i < 1.6 * F ? Nota(i, 69) : 0));
        Assert.True(await f.Apri());
        var vm = f.Vm;
        Aspetta(vm, () => vm.Effetti.Analisi(vm.Progetto!.Tracce[1]) is { Rumore: not null });
        double fruscio = Rms(Ascolta(f, 0.2)), canto = Rms(Ascolta(f, 1.2));

        // Il cursore "Riduzione del rumore" del pannello degli effetti: il fruscio scende di oltre 20 dB, il canto resta.
        vm.EffettiVista.ParametriPulizia[0].Valore = 100;
        Assert.True(Rms(Ascolta(f, 0.2)) < fruscio / 10);
        Assert.True(Rms(Ascolta(f, 1.2)) > canto * 0.7);

        // La spunta "Pulizia" del Semplice: riduzione del rumore e silenzio fuori dal canto.
        vm.EffettiVista.ParametriPulizia[0].Valore = 0;
        Assert.True(Rms(Ascolta(f, 0.2)) > fruscio * 0.7);
        vm.Semplice.Voci[0].Pulizia = true;
        Thread.Sleep(GestoreEffetti.RitardoInviluppo * 2);
        vm.Tick();
        Assert.True(Rms(Ascolta(f, 0.2)) < fruscio / 10);
        Assert.True(Rms(Ascolta(f, 1.2)) > canto * 0.7);

        // Livellata sulla base: una nuova analisi della base rifà la curva della voce.
        var (b, voce) = (vm.Progetto!.Tracce[0], vm.Progetto.Tracce[1]);
        Aspetta(vm, () => vm.Effetti.Analisi(b) != null);
        vm.Semplice.Voci[0].Livella = true;
        Thread.Sleep(GestoreEffetti.RitardoInviluppo * 2);
        vm.Tick();
        var curva = vm.Effetti.InviluppoDi(voce);
        Assert.NotNull(curva);
        vm.Effetti.Rianalizza(b);
        Aspetta(vm, () => vm.Effetti.InviluppoDi(voce) != curva);
    }

    [AvaloniaFact]
    public async Task La_correzione_porta_la_voce_sulle_note_della_melodia()
    {
        using var f = new ProgettoDiProva();
        // Cantata a 70,3: la nota più vicina sarebbe il 70, la melodia dice 69.
        var vm = await ApriColBrano(f, 70.3, 70.3);
        var voce = vm.Progetto!.Tracce[1];
        Assert.Equal(Hz(70.3), Altezza(Ascolta(f, 0.7)), 2.0);

        vm.EffettiVista.ParametriIntonazione[0].Valore = 100;
        Assert.Equal(L.T("Verso le note della melodia del brano."), vm.EffettiVista.NotaIntonazione);
        Aspetta(vm, () => vm.Elaborati.Pronto && vm.Elaborati.Suonabile(voce) != vm.Elaborati.Analizzabile(voce));
        Assert.Equal(440, Altezza(Ascolta(f, 0.7)), 2.0);
        Assert.Equal(440, Altezza(Ascolta(f, 2.2)), 2.0);

        // Spenta, si torna a sentire la voce com'è.
        vm.EffettiVista.ParametriIntonazione[0].Valore = 0;
        Aspetta(vm, () => vm.Elaborati.Suonabile(voce) == vm.Elaborati.Analizzabile(voce));
        Assert.Equal(Hz(70.3), Altezza(Ascolta(f, 0.7)), 2.0);
    }

    [AvaloniaFact]
    public async Task Le_prove_si_compongono_riga_per_riga_e_la_correzione_segue_la_voce_composta()
    {
        using var f = new ProgettoDiProva();
        // Un'altra sera, lo stesso brano: la voce canta tutto sul Mi (64). Il foglio delle prove la propone.
        Registrazione(Path.Combine(f.Radice, "Player", "2024-05-02", "2024-05-02 21.30 Prova"), Path.Combine(f.Radice, "brano.kar"), 64, 64);
        var vm = await ApriColBrano(f, 69, 69);
        var voce = vm.Progetto!.Tracce[1];
        Aspetta(vm, () => vm.ProveVista.HaSuggerite);
        vm.ProveVista.Suggerite[0].Aggiungi.Execute(null);
        Aspetta(vm, () => vm.ProveVista.HaRighe && vm.ProveVista.Prove[0].Stato == "");
        var corsia = vm.TracceVista.Corsie.Single(c => c.Traccia == voce);

        // La seconda riga dalla prova 1: la voce che il motore suona cambia lì e non nella prima.
        vm.ProveVista.Righe[1].Celle[1].Scegli.Execute(null);
        Aspetta(vm, () => vm.Elaborati.Pronto && vm.Elaborati.Analizzabile(voce)!.StartsWith(Path.Combine(f.Radice, "elaborati")));
        Assert.True(vm.ProveVista.Righe[1].Celle[1].Scelta);
        Assert.Equal(440, Altezza(Ascolta(f, 0.7)), 2.0);
        Assert.Equal(Hz(64), Altezza(Ascolta(f, 2.2)), 2.0);
        Assert.NotSame(corsia, vm.TracceVista.Corsie.Single(c => c.Traccia == voce));

        // La correzione misura la voce composta: anche la riga presa dalla prova va sulla melodia.
        vm.EffettiVista.ParametriIntonazione[0].Valore = 100;
        Aspetta(vm, () => vm.Elaborati.Pronto && vm.Elaborati.Suonabile(voce) != vm.Elaborati.Analizzabile(voce));
        // Cinque semitoni in su: lo spostatore a grani lascia il picco a qualche Hz dal La.
        Assert.Equal(440, Altezza(Ascolta(f, 2.2)), 10.0);
        Assert.Equal(440, Altezza(Ascolta(f, 0.7)), 2.0);
    }

    [AvaloniaFact]
    public async Task Una_prova_d_altra_tonalita_o_la_registrazione_aperta_non_si_aggiungono()
    {
        using var f = new ProgettoDiProva(conMotore: false);
        var vm = await ApriColBrano(f, 69, 69);
        var altra = Path.Combine(f.Radice, "Altra");
        Registrazione(altra, Path.Combine(f.Radice, "brano.kar"), 64, 64, trasposizione: 2);

        f.Dialoghi.Cartella = f.Cartella;
        await vm.ProveVista.AggiungiProvaCommand.ExecuteAsync(null);
        Assert.Equal(L.T("È la registrazione aperta: scegli un'altra registrazione dello stesso brano."), vm.ProveVista.Esito);
        f.Dialoghi.Cartella = altra;
        await vm.ProveVista.AggiungiProvaCommand.ExecuteAsync(null);
        Assert.Equal(L.T("{0} è in un'altra tonalità: le righe non si possono scambiare.", "Altra"), vm.ProveVista.Esito);
        Assert.Empty(vm.ProveVista.Prove);
        // Da un MIDI la base non si rifà, e il mixer dice perché.
        Assert.Equal(L.T("Il brano è un MIDI: per ora la base si rifà solo dai brani audio."), vm.ImpedimentoBase);
    }

    [AvaloniaFact]
    public async Task La_base_dall_originale_suona_il_file_del_brano_al_posto_della_base_registrata()
    {
        using var f = new ProgettoDiProva();
        var brano = Path.Combine(f.Radice, "brano.wav");
        Scrivi(brano, 2, i => Nota(i, 64));
        File.WriteAllText(Path.Combine(f.Cartella, "Registrazione.json"), System.Text.Json.JsonSerializer.Serialize(new { Song = new { Path = brano } }));
        Scrivi(Path.Combine(f.Cartella, "Voice 1.wav"), 2, _ => 0);
        Scrivi(Path.Combine(f.Cartella, "Voice 2.wav"), 2, _ => 0);
        Assert.True(await f.Apri());
        var vm = f.Vm;
        var b = vm.Progetto!.Tracce[0];
        Aspetta(vm, () => !vm.Karaoke.InCaricamento);
        Assert.Equal("", vm.ImpedimentoBase);
        Assert.Equal(220, Altezza(Ascolta(f, 0.5)), 2.0);

        vm.BaseDallOriginale = true;
        Aspetta(vm, () => vm.Elaborati.Pronto && vm.Elaborati.Suonabile(b) != vm.Elaborati.Analizzabile(b));
        Assert.Equal(Hz(64), Altezza(Ascolta(f, 0.5)), 2.0);
        vm.AnnullaCommand.Execute(null);
        Aspetta(vm, () => vm.Elaborati.Suonabile(b) == vm.Elaborati.Analizzabile(b));
        Assert.Equal(220, Altezza(Ascolta(f, 0.5)), 2.0);
    }
}
