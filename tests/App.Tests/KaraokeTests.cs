using Avalonia.Headless.XUnit;
using SELVIMEX.Core.Audio;
using N = NAudio.Midi;

namespace SELVIMEX.Tests;

/// <summary>Il brano della registrazione: le righe nel tempo, la riga corrente, i voti di chi canta,
/// l'allineamento delle voci alla base, l'AutoMix.</summary>
public class KaraokeTests
{
    const int F = ProgettoDiProva.Frequenza;

    /// <summary>Le sillabe (secondo, testo; «/» va a capo) con la nota della melodia, mezzo secondo l'una.</summary>
    static readonly (double S, string Testo, int Nota)[] Canto =
        [(0.5, "Do", 60), (1.0, "re", 62), (1.5, "mi", 64), (2.5, "/Fa", 65), (3.0, "sol", 67), (3.5, "la", 69)];

    /// <summary>Un KAR a 120 BPM (960 tick al secondo): la melodia sul canale MIDI 1 e, sulle stesse
    /// sillabe, una seconda voce tre semitoni sopra sul canale 2.</summary>
    static string ScriviKar(string cartella)
    {
        var ev = new N.MidiEventCollection(1, 480);
        ev.AddTrack();
        ev[0].Add(new N.TempoEvent(500_000, 0));
        foreach (var (s, testo, nota) in Canto)
        {
            var tick = (long)(s * 960);
            ev[0].Add(new N.TextEvent(testo, N.MetaEventType.TextEvent, tick));
            foreach (var (canale, n) in new[] { (1, nota), (2, nota + 3) })
            {
                var on = new N.NoteOnEvent(tick, canale, n, 100, 460);
                ev[0].Add(on);
                ev[0].Add(on.OffEvent);
            }
        }
        ev[0].Add(new N.MetaEvent(N.MetaEventType.EndTrack, 0, 4000));
        ev.PrepareForExport();
        var kar = Path.Combine(cartella, "Brano.kar");
        N.MidiFile.Export(kar, ev);
        return kar;
    }

    /// <summary>La base: rumore, come una musica che suona sempre.</summary>
    static float[] Base(double secondi)
    {
        var r = new Random(7);
        return [.. Enumerable.Range(0, (int)(secondi * F)).Select(_ => (float)(r.NextDouble() - 0.5) * 0.4f)];
    }

    /// <summary>Una voce che canta le note del brano spostate di <paramref name="semitoni"/>, con la base
    /// che rientra nel microfono; tutto registrato <paramref name="ritardo"/> secondi in ritardo.</summary>
    static void ScriviVoce(string file, float[] @base, double semitoni, double ritardo = 0)
    {
        var c = new float[@base.Length];
        var fase = 0.0;
        for (var i = (int)(ritardo * F); i < c.Length; i++)
        {
            var j = i - (int)(ritardo * F);
            var t = (double)j / F;
            var nota = Canto.FirstOrDefault(n => t >= n.S && t < n.S + 0.45);
            if (nota.Testo is not null)
            {
                fase += 2 * Math.PI * 440 * Math.Pow(2, (nota.Nota + semitoni - 69) / 12) / F;
                c[i] = 0.3f * (float)Math.Sin(fase);
            }
            c[i] += 0.05f * @base[j];
        }
        using var w = new ScrittoreWav(file, F, 1);
        w.Scrivi(c);
    }

    /// <summary>La registrazione del Player: base, due voci, e Registrazione.json col brano cantato.</summary>
    static async Task<ProgettoDiProva> Registrazione(double semitoni2 = 3, double ritardo1 = 0, bool voti = true)
    {
        var f = new ProgettoDiProva();
        var kar = ScriviKar(f.Radice);
        var b = Base(4.5);
        using (var w = new ScrittoreWav(Path.Combine(f.Cartella, "Base.wav"), F, 1)) w.Scrivi(b);
        ScriviVoce(Path.Combine(f.Cartella, "Voice 1.wav"), b, 0, ritardo1);
        ScriviVoce(Path.Combine(f.Cartella, "Voice 2.wav"), b, semitoni2);
        File.WriteAllText(Path.Combine(f.Cartella, "Registrazione.json"), $$"""
            { "SampleRate": {{F}}, "Frames": {{4.5 * F}}, "TimeMap": [ { "Frame": 0, "SongMs": 0 } ],
              "Song": { "Path": {{System.Text.Json.JsonSerializer.Serialize(kar)}}, "DurationMs": 4500 } }
            """);
        Assert.True(await f.Apri());
        if (voti) await Aspetta(f, () => f.Vm.RigheVista.Totali.Count == 2);
        return f;
    }

    static async Task Aspetta(ProgettoDiProva f, Func<bool> fatto)
    {
        for (var i = 0; i < 1500 && !fatto(); i++) { await Task.Delay(20); f.Vm.Tick(); }
        Assert.True(fatto());
    }

    static int? Totale(ProgettoDiProva f, string voce) => f.Vm.RigheVista.Totali.Single(t => t.Nome == voce).Voto;

    [AvaloniaFact]
    public async Task LeRigheDelBranoSeguonoIlCantoEDannoIlVotoAChiStaSullaMelodia()
    {
        using var f = await Registrazione();
        var righe = f.Vm.RigheVista;
        var voce1 = f.Vm.Progetto!.Tracce.Single(t => t.Nome == "Voice 1");
        Assert.Equal(["Doremi", "Fasolla"], righe.Righe.Select(r => r.Testo));
        // Le stesse righe lungo la corsia della voce, nel tempo del suo file: fino alla fine dell'ultima nota.
        var sulla = f.Vm.Karaoke.IntervalliTesto(voce1)!;
        Assert.Equal([0.5, 2.5], sulla.Select(r => r.Inizio));
        Assert.Equal(1.98, sulla[0].Fine, 0.01);

        // La riga scelta porta lì il player; suonando, la riga corrente va avanti con lui.
        righe.RigaScelta = righe.Righe[0];
        f.Vm.Tick();
        Assert.Equal([true, false], righe.Righe.Select(r => r.Corrente));
        f.Vm.Trasporto.PlayPausaCommand.Execute(null);
        // Il motore legge sullo sfondo: si tira poco alla volta, come farebbe la scheda audio.
        for (var i = 0; i < 500 && f.Vm.Trasporto.Posizione < 2.6; i++) { f.Uscita!.Tira(F / 50); await Task.Delay(2); f.Vm.Tick(); }
        Assert.Equal([false, true], righe.Righe.Select(r => r.Corrente));

        // Chi canta la melodia prende un voto alto, chi canta tre semitoni sopra uno basso...
        Assert.InRange(Totale(f, "Voice 1")!.Value, 90, 100);
        Assert.InRange(Totale(f, "Voice 2")!.Value, 0, 59);
        // ...finché la melodia non passa al canale della seconda voce: allora è il contrario.
        righe.CanaleMelodia = righe.CanaliMelodia.Single(c => c.Valore == 1);
        Assert.Equal(1, f.Vm.Progetto.CanaleMelodia);
        Assert.InRange(Totale(f, "Voice 1")!.Value, 0, 59);
        Assert.InRange(Totale(f, "Voice 2")!.Value, 90, 100);
    }

    [AvaloniaFact]
    public async Task UnBranoSceltoCheNonSiTrovaLoDiceEIlBranoDelPlayerTorna()
    {
        using var f = await Registrazione(voti: false);
        var righe = f.Vm.RigheVista;
        f.Dialoghi.Brano = Path.Combine(f.Radice, "manca.kar");
        await righe.ScegliBranoCommand.ExecuteAsync(null);
        await Aspetta(f, () => !f.Vm.Karaoke.InCaricamento);
        Assert.False(righe.HaRighe);
        Assert.Contains("manca.kar", righe.Descrizione);
        Assert.True(righe.HaBranoScelto);

        righe.BranoDelPlayerCommand.Execute(null);
        await Aspetta(f, () => righe.HaRighe);
        Assert.Null(f.Vm.Progetto!.Brano);
        Assert.Equal(2, righe.Righe.Count);
    }

    [AvaloniaFact]
    public async Task AllineareRimetteATempoLaVoceRegistrataInRitardo()
    {
        using var f = await Registrazione(ritardo1: 0.08);
        var k = f.Vm.Karaoke;
        var (voce1, voce2) = (k.Voci[0], k.Voci[1]);
        var riga = k.NelTempo!.Righe[1];
        Assert.InRange(k.Voto(riga, voce1)!.AnticipoMs!.Value, 60, 100);

        await f.Vm.AllineaVociCommand.ExecuteAsync(null);
        Assert.Equal(-0.08, voce1.Spostamento, 0.003);
        Assert.Equal(0, voce2.Spostamento);
        Assert.Equal(2, f.Vm.UltimoAllineamento.Count);
        // Il voto si rifà sulla voce spostata: gli attacchi ora cadono sulle sillabe.
        await Aspetta(f, () => f.Vm.RigheVista.Totali.Count == 2);
        Assert.InRange(k.Voto(riga, voce1)!.AnticipoMs!.Value, -30, 30);

        // La misura è sul file: una seconda volta non c'è più niente da spostare.
        await f.Vm.AllineaVociCommand.ExecuteAsync(null);
        Assert.All(f.Vm.UltimoAllineamento, e => Assert.Equal(0, e.Spostata));
        Assert.Equal(-0.08, voce1.Spostamento, 0.003);
    }

    [AvaloniaFact]
    public async Task AutoMixPortaLeVociSopraOSottoLaBaseSecondoLoStile()
    {
        using var f = await Registrazione(voti: false);
        var p = f.Vm.Progetto!;
        await f.Vm.AutoMixCommand.ExecuteAsync("voce");
        var voce = p.Tracce.Where(t => t.Tipo == "voce").Select(t => t.VolumeDb).ToList();
        Assert.Equal([-0.3, 0.3], p.Tracce.Where(t => t.Tipo == "voce").Select(t => t.Pan));
        // Il canto (seno a 0,3) sta circa 5 dB sopra la base (rumore): a voce avanti il fader resta vicino a 0.
        Assert.All(voce, v => Assert.InRange(v, -2, 1));
        await f.Vm.AutoMixCommand.ExecuteAsync("base");
        Assert.Equal(voce.Select(v => v - 6), p.Tracce.Where(t => t.Tipo == "voce").Select(t => t.VolumeDb));
        Assert.Equal(0, p.Tracce[0].VolumeDb);
        // Il mixer della vista segue il progetto.
        Assert.Equal(p.Tracce.Select(t => t.VolumeDb), f.Vm.Mixer.Canali.Select(c => c.VolumeDb));
    }
}
