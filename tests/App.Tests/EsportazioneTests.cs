using Avalonia.Headless.XUnit;
using SELVIMEX.App.ViewModels;
using SELVIMEX.Audio;
using SELVIMEX.Core.Audio;
using SELVIMEX.Core.Karaoke;
using SELVIMEX.Core.Progetti;
using SELVIMEX.Core.Registrazioni;

namespace SELVIMEX.Tests;

/// <summary>L'esportazione del brano: il comando Esporta di MainWindowViewModel, fino al file in OutputEKM.</summary>
public class EsportazioneTests
{
    private const int F = ProgettoDiProva.Frequenza;

    private static float[] Leggi(string wav)
    {
        using var r = new LettoreWav(wav);
        Assert.Equal((2, F), (r.Canali, r.Frequenza));
        var x = new float[r.Frame * 2];
        r.Leggi(x);
        return x;
    }

    private static string Uscita(ProgettoDiProva f, string nome) =>
        Path.Combine(f.Cartella, CartellaRegistrazione.NomeCartellaUscita, "2024-05-01 21.30 Prova - mix" + nome);

    [AvaloniaFact]
    public async Task Il_WAV_esportato_e_il_mix_che_si_sente()
    {
        using var f = new ProgettoDiProva();
        // Una voce che canta solo in mezzo, con un fruscio attorno: la pulizia ha di che lavorare.
        var rnd = new Random(1);
        using (var w = new ScrittoreWav(Path.Combine(f.Cartella, "Voice 1.wav"), F, 1))
            w.Scrivi([.. Enumerable.Range(0, 2 * F).Select(i => (i is > F / 2 and < 3 * F / 2 ? 0.3f * MathF.Sin(i * 0.0627f) : 0) + 0.003f * (rnd.NextSingle() - 0.5f))]);
        Assert.True(await f.Apri());
        var vm = f.Vm;
        var voce = vm.Progetto!.Tracce[1];
        vm.Effetti.CambiaPulizia(voce, p => { p.RiduzioneRumore = 50; p.FuoriDalCantoDb = 30; });
        vm.Effetti.ApplicaPreset(voce, "alien");
        vm.Mixer.Canali[0].Pan = -0.5;
        vm.Mixer.Canali[1].VolumeDb = -6;
        vm.Mixer.Canali[2].Muto = true;
        vm.Master.IndicePreset = 2;
        vm.NormalizzaEsportazione = false;
        // L'analisi arriva al motore con il giro del timer; la curva della pulizia dopo la sua pausa.
        while (vm.Effetti.Analisi(voce) is null) await Task.Delay(10);
        vm.Tick();
        await Task.Delay(GestoreEffetti.RitardoInviluppo + TimeSpan.FromMilliseconds(50));
        vm.Tick();
        Assert.NotNull(vm.Effetti.InviluppoDi(voce));

        // Quello che si sente: tutto il brano tirato dall'uscita, finché il motore avanza.
        var sentito = new List<float>();
        vm.Trasporto.PlayPausaCommand.Execute(null);
        var limite = DateTime.UtcNow.AddSeconds(10);
        while (f.Motore!.Suona)
        {
            var prima = f.Motore.PosizioneSecondi;
            var x = f.Uscita!.Tira(512);
            var n = (int)Math.Round((f.Motore.PosizioneSecondi - prima) * F);
            sentito.AddRange(x.Take(2 * n));
            if (n == 0) await Task.Delay(2);
            Assert.True(DateTime.UtcNow < limite);
        }
        await vm.EsportaCommand.ExecuteAsync(null);

        var wav = Uscita(f, ".wav");
        Assert.Empty(f.Dialoghi.Avvisi);
        Assert.Equal(wav, vm.UltimoMix);
        Assert.Contains(wav, vm.Stato);
        var esportato = Leggi(wav);
        Assert.Equal(2 * F, esportato.Length / 2);
        // In ascolto il limitatore ritarda l'uscita; il file ne toglie la latenza.
        var ritardo = 2 * new LimitatorePiccoVero(F).Latenza;
        Assert.Equal(sentito.Count, esportato.Length);
        for (var i = 0; i + ritardo < sentito.Count; i++)
            Assert.Equal(sentito[i + ritardo], esportato[i], 1e-5f);

        // Il mix seguente si mette accanto, senza sostituire il primo.
        await vm.EsportaCommand.ExecuteAsync(null);
        Assert.Equal(Uscita(f, " (2).wav"), vm.UltimoMix);
        Assert.Equal(esportato, Leggi(wav));
    }

    [AvaloniaFact]
    public async Task L_MP3_si_riapre_con_il_testo_del_brano_da_dove_comincia_il_lavoro()
    {
        using var f = new ProgettoDiProva();
        // Il brano cantato, come lo descrive il Player accanto alla registrazione.
        var lrc = Path.Combine(f.Radice, "Brano.lrc");
        File.WriteAllText(lrc, "[00:00.20]<00:00.20>Prima\n[00:01.00]<00:01.00>Ciao <00:01.25>mondo\n");
        File.WriteAllText(Path.Combine(f.Cartella, CartellaRegistrazione.NomeDescrizione),
            System.Text.Json.JsonSerializer.Serialize(new { Song = new { Path = lrc, Title = "Brano", Artist = "Artista" } }));
        Assert.True(await f.Apri());
        var vm = f.Vm;
        while (vm.Karaoke.InCaricamento) await Task.Delay(10);
        vm.Karaoke.Tick();
        Assert.True(vm.Karaoke.HaTesto);
        // Il lavoro comincia a 0,5 s: la prima riga resta fuori, le altre si contano da lì.
        foreach (var t in vm.Progetto!.Tracce) Montaggio.AccorciaInizio(t.Clip![0], 0.5);
        vm.Master.IndiceFormato = 1;

        await vm.EsportaCommand.ExecuteAsync(null);

        Assert.Empty(f.Dialoghi.Avvisi);
        var mp3 = Uscita(f, ".mp3");
        Assert.Equal(mp3, vm.UltimoMix);
        // Né il WAV di passaggio né i provvisori restano nella cartella.
        Assert.Equal([mp3], Directory.GetFiles(Path.GetDirectoryName(mp3)!));
        var b = BranoKaraoke.Carica(mp3);
        Assert.Equal(("Brano", "Artista"), (b.Titolo, b.Artista));
        Assert.Equal(["Ciao mondo"], b.Righe.Select(r => r.Testo));
        Assert.Equal([500.0, 750], b.Righe[0].Sillabe.Select(s => s.Ms));
        var wav = Path.Combine(f.Radice, "riletto.wav");
        new DecodificatoreLibero().Decodifica(mp3, wav, default);
        var x = Leggi(wav);
        Assert.Equal((int)(1.5 * F), x.Length / 2);
        // Normalizzato, come dice la casella: −14 LUFS.
        var misura = new Loudness(F, 2);
        misura.Add(x);
        Assert.InRange(misura.Lufs()!.Value, -14.5, -13.5);
    }

    [AvaloniaFact]
    public async Task Un_mix_troppo_forte_resta_sotto_il_tetto_del_WAV()
    {
        using var f = new ProgettoDiProva(conMotore: false);
        Assert.True(await f.Apri());
        var vm = f.Vm;
        vm.NormalizzaEsportazione = false;
        foreach (var c in vm.Mixer.Canali) c.VolumeDb = 12;

        await vm.EsportaCommand.ExecuteAsync(null);

        Assert.InRange(Leggi(vm.UltimoMix!).Max(Math.Abs), 0.8f, Mixer.DaDb(Esportazione.TettoWav) + 1e-4f);
    }

    [AvaloniaFact]
    public async Task Annullata_si_ferma_e_non_lascia_il_file()
    {
        using var f = new ProgettoDiProva();
        // Una base lunga: c'è il tempo di annullare a metà.
        ProgettoDiProva.ScriviWav(Path.Combine(f.Cartella, "Base.wav"), 2, 220, 120);
        Assert.True(await f.Apri());
        var vm = f.Vm;
        vm.Master.IndiceFormato = 1;

        var esporta = vm.EsportaCommand.ExecuteAsync(null);
        Assert.True(vm.InEsportazione);
        Assert.False(vm.EsportaCommand.CanExecute(null));
        while (vm.AvanzamentoEsportazione == 0) await Task.Delay(10);
        vm.AnnullaEsportazioneCommand.Execute(null);
        await esporta;

        Assert.False(vm.InEsportazione);
        Assert.Null(vm.UltimoMix);
        Assert.Empty(Directory.GetFiles(Path.Combine(f.Cartella, CartellaRegistrazione.NomeCartellaUscita)));
        Assert.Empty(f.Dialoghi.Avvisi);
    }

    [AvaloniaFact]
    public async Task Il_brano_di_riferimento_inclina_il_master_verso_il_suo_suono()
    {
        using var f = new ProgettoDiProva();
        Assert.True(await f.Apri());
        // Il mix sta tra 220 e 660 Hz; il riferimento è tutto acuti.
        var riferimento = Path.Combine(f.Radice, "Riferimento.wav");
        ProgettoDiProva.ScriviWav(riferimento, 2, 5000, 3);
        f.Dialoghi.Riferimento = riferimento;

        await f.Vm.Master.ScegliRiferimentoCommand.ExecuteAsync(null);

        Assert.Empty(f.Dialoghi.Avvisi);
        Assert.Contains("Riferimento.wav", f.Vm.Master.TestoRiferimento);
        var c = f.Vm.Progetto!.Mastering.Correzione!;
        Assert.True(c[^1] > 0 && c[1] < 0, string.Join(" ", c));
    }
}
