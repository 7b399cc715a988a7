using Avalonia.Headless.XUnit;
using SELVIMEX.Core.Brani;
using SELVIMEX.Core.Karaoke;

namespace SELVIMEX.Tests;

/// <summary>La vista «Righe» su un duetto: chi canta quali righe, e i voti di ciascuna.</summary>
public class RigheTests
{
    /// <summary>Un MP3 muto (frame MPEG-1 Layer III a 128 kbit/s, 44,1 kHz) da etichettare.</summary>
    private static void ScriviMp3Muto(string file)
    {
        var frame = new byte[417];
        frame[0] = 0xFF; frame[1] = 0xFB; frame[2] = 0x90; frame[3] = 0x00;
        using var s = File.Create(file);
        for (var i = 0; i < 40; i++) s.Write(frame);
    }

    private static RigaNelTempo Riga(int n, int voci, double inizio, string testo) =>
        new(n, new RigaBrano(n, [new SillabaBrano(inizio * 1000, 400, testo)], voci), inizio, inizio + 0.4,
            [new SillabaNelTempo(inizio, inizio + 0.4, testo)]);

    [AvaloniaFact]
    public async Task OgniVoceDelDuettoSceglieLeSueRighe()
    {
        using var f = new ProgettoDiProva(conMotore: false);
        Assert.True(await f.Apri());
        // Il brano del duetto come lo scrive l'esportazione: la prima riga ad Anna, la seconda a Marco.
        var mp3 = Path.Combine(f.Radice, "Duetto.mp3");
        ScriviMp3Muto(mp3);
        TagKaraoke.Scrivi(mp3, "Duetto", "Prova", [Riga(0, 1, 0.2, "Io"), Riga(1, 2, 1.0, "Tu")], 0, ["Anna", "Marco"]);
        var k = f.Vm.Karaoke;
        k.ScegliBrano(mp3);
        while (k.InCaricamento) await Task.Delay(10);
        k.Tick();

        var righe = f.Vm.RigheVista;
        var voci = righe.VociDuetto;
        Assert.Equal(["Voice 1", "Voice 2"], voci.Select(v => v.Nome));
        Assert.Equal([null, 1, 2, 0xff, 0], voci[0].Opzioni.Select(o => o.Valore));
        Assert.Contains("Anna", voci[0].Opzioni[0].Nome);   // l'automatica: la prima traccia alla prima voce
        Assert.Equal(null, voci[0].Selezione!.Valore);
        Assert.Equal(["Voice 1"], righe.Righe[0].Voti.Select(v => v.Nome));
        Assert.Equal(["Voice 2"], righe.Righe[1].Voti.Select(v => v.Nome));

        // La prima traccia passa a Marco: lo salva nel progetto, e Anna resta senza nessuno.
        voci[0].Selezione = voci[0].Opzioni.Single(o => o.Valore == 2);
        Assert.Equal(2, f.Vm.Progetto!.Tracce.Single(t => t.Nome == "Voice 1").VociTesto);
        Assert.Equal(2, righe.VociDuetto[0].Selezione!.Valore);
        Assert.Empty(righe.Righe[0].Voti);
        Assert.Equal(["Voice 1", "Voice 2"], righe.Righe[1].Voti.Select(v => v.Nome));
    }
}
