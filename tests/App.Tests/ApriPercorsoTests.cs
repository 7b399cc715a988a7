/*
 * Tests opening a project through the main view model. Each test uses a ProgettoDiProva fixture
 * that is disposed at the end, and checks the view model state, the recent list and the warnings
 * collected by the test dialogs.
 */
using Avalonia.Headless.XUnit;

namespace SELVIMEX.Tests;

/// <summary>L'apertura di un progetto: MainWindowViewModel.ApriPercorso e chi la chiama.</summary>
public class ApriPercorsoTests
{
    [AvaloniaFact]
    public async Task Una_registrazione_del_Player_si_apre_con_tracce_mixer_e_durata()
    {
        using var f = new ProgettoDiProva();
        Assert.True(await f.Apri());
        var vm = f.Vm;
        Assert.Equal(["Base", "Voice 1", "Voice 2"], vm.Progetto!.Tracce.Select(t => t.Nome));
        Assert.Equal(3, vm.TracceVista.Corsie.Count);
        Assert.Equal(3, vm.Mixer.Canali.Count);
        // The last argument is decimal precision: the duration must match ProgettoDiProva.Secondi
        // to two decimal places, both in the engine and in the transport.
        Assert.Equal(ProgettoDiProva.Secondi, f.Motore!.DurataSecondi, 2);
        Assert.Equal(ProgettoDiProva.Secondi, vm.Trasporto.Durata, 2);
        Assert.Equal([f.Cartella], f.Impostazioni.Recenti);
        Assert.False(vm.InBenvenuto);
        Assert.False(vm.StoCaricando);
        Assert.Empty(f.Dialoghi.Avvisi);
    }

    [AvaloniaFact]
    public async Task Riaperta_dai_recenti_ritrova_la_modifica_salvata()
    {
        using var f = new ProgettoDiProva();
        await f.Apri();
        f.Vm.Mixer.Canali[1].VolumeDb = -6;
        // Closing returns to the welcome screen, and the reopened project must still show the -6
        // dB set before closing.
        f.Vm.ChiudiCommand.Execute(null);
        Assert.True(f.Vm.InBenvenuto);

        await f.Vm.ApriRecenteCommand.ExecuteAsync(f.Impostazioni.Recenti[0]);
        Assert.False(f.Vm.InBenvenuto);
        Assert.Equal(-6, f.Vm.Mixer.Canali[1].VolumeDb);
    }

    [AvaloniaFact]
    public async Task Una_cartella_senza_audio_non_si_apre_e_lo_dice()
    {
        using var f = new ProgettoDiProva();
        var cartella = Directory.CreateDirectory(Path.Combine(f.Radice, "Appunti")).FullName;
        File.WriteAllText(Path.Combine(cartella, "note.txt"), "niente audio");

        // The folder holds only a text file: opening fails with exactly one warning, the welcome
        // screen stays shown and nothing is added to the recent list.
        Assert.False(await f.Vm.ApriPercorso(cartella));
        Assert.Single(f.Dialoghi.Avvisi);
        Assert.True(f.Vm.InBenvenuto);
        Assert.Empty(f.Impostazioni.Recenti);
    }

    [AvaloniaFact]
    public async Task Un_progetto_vuoto_si_apre_dalla_sua_cartella_senza_audio()
    {
        using var f = new ProgettoDiProva();
        // Testo is the name the test dialog returns when the command asks for one.
        f.Dialoghi.Testo = "Nuovo";
        await f.Vm.ProgettoVuotoCommand.ExecuteAsync(null);
        Assert.True(f.Vm.HaRegistrazione);
        Assert.Empty(f.Vm.Progetto!.Tracce);
        Assert.Empty(f.Dialoghi.Avvisi);
    }

    [AvaloniaFact]
    public async Task Senza_motore_il_progetto_si_apre_e_il_master_si_cambia()
    {
        using var f = new ProgettoDiProva(conMotore: false);
        Assert.True(await f.Apri());
        Assert.Equal(3, f.Vm.Mixer.Canali.Count);
        Assert.Equal(ProgettoDiProva.Secondi, f.Vm.Trasporto.Durata, 2);

        // Without an engine the project still loads, and changing the master preset index marks it
        // as needing a save.
        f.Vm.Master.IndicePreset = 1;
        Assert.True(f.Vm.DaSalvare);
    }
}
