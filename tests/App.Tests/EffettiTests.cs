/*
 * Drives voice effects end to end on a ProgettoDiProva fixture. Each test first takes a dry
 * recording, then changes a preset, a module, the shared reverb or a copy command through the view
 * models. It then compares what the engine plays, or the exported mix, against the dry take.
 * Ascolta grabs a settled tail of output, and Differenza reduces two takes to their largest sample
 * gap. A gap above 0.01 or 0.05 counts as audible; equality to six decimals counts as identical.
 */
using Avalonia.Headless.XUnit;
using SELVIMEX.App.Services;
using SELVIMEX.Core.Audio;
using SELVIMEX.Core.Settings;

namespace SELVIMEX.Tests;

/// <summary>
/// Gli effetti delle voci: il pannello (EffettiViewModel), il Semplice e GestoreEffetti, fino a quello
/// che il motore suona (Riproduttore.ImpostaEffetti → Mixer → CatenaVoce), al progetto e all'esportazione.
/// </summary>
public class EffettiTests
{
    // Mezzo secondo di brano da 0,5 s, come lo suona il motore; se ne tiene la coda (8192 frame),
    // dove eco e riverbero hanno già avuto il tempo di arrivare.
    private static float[] Ascolta(ProgettoDiProva f)
    {
        // Up to 100 attempts with a 50 ms sleep each, so at least five seconds of waiting before
        // giving up.
        for (var prova = 0; prova < 100; prova++)
        {
            // Seeking back to 0.5 s on every attempt makes each call hear the same stretch, so two
            // calls can be compared sample by sample.
            f.Motore!.Vai(0.5);
            f.Motore.Play();
            Thread.Sleep(50);
            // Pulls 22050 values from the output, of which only the final 16384 are returned.
            var x = f.Uscita!.Tira(22050);
            // Gli anelli non ancora pieni danno silenzio in fondo: si riprova.
            if (x[^1] != 0 || x[^2] != 0) return x[^16384..];
        }
        throw new TimeoutException("Il motore non suona.");
    }

    /// <summary>
    /// Largest absolute difference between matching samples; Zip stops at the shorter array, and
    /// both takes from Ascolta hold 16384 values.
    /// </summary>
    private static double Differenza(float[] a, float[] b) => a.Zip(b, (x, y) => Math.Abs(x - y)).Max();

    // La descrizione del Player: la prima voce cantava con l'eco, la seconda senza effetti.
    private static void ConEffettiInSala(ProgettoDiProva f) =>
        File.WriteAllText(Path.Combine(f.Cartella, "Registrazione.json"), """
            {"Format":1,"SampleRate":44100,"VoiceFx":{"Echo":{"On":true,"TimeMs":200,"Level":60}},
             "Tracks":[{"File":"Base.wav","Kind":"base"},{"File":"Voice 1.wav","VoiceFx":true},{"File":"Voice 2.wav"}]}
            """);

    [AvaloniaFact]
    public async Task Un_preset_scelto_nel_pannello_si_sente_e_resta_nel_progetto()
    {
        using var f = new ProgettoDiProva();
        Assert.True(await f.Apri());
        var vm = f.Vm;
        var pannello = vm.EffettiVista;
        Assert.Equal("Voice 1", pannello.Bersaglio!.Nome);
        var asciutto = Ascolta(f);

        pannello.PresetScelto = pannello.Preset.Single(p => p.Id == "robot");

        // The robot preset must move some sample by more than 0.05 and mark the project for
        // saving. It must also stay stored as "robot" on Voice 1 and still be heard after closing
        // and reopening from the recent list.
        Assert.True(Differenza(asciutto, Ascolta(f)) > 0.05);
        Assert.True(vm.DaSalvare);
        vm.ChiudiCommand.Execute(null);
        await vm.ApriRecenteCommand.ExecuteAsync(f.Impostazioni.Recenti[0]);
        Assert.Equal("robot", vm.Progetto!.Tracce[1].Effetti!.Preset);
        Assert.True(Differenza(asciutto, Ascolta(f)) > 0.05);
    }

    [AvaloniaFact]
    public async Task L_eco_di_un_preset_ha_il_suo_tempo_gia_dal_primo_ascolto()
    {
        using var f = new ProgettoDiProva();
        await f.Apri();
        var pannello = f.Vm.EffettiVista;

        pannello.PresetScelto = pannello.Preset.Single(p => p.Id == "pop");

        // Una catena nuova parte dal tempo di serie (350 ms): l'eco non deve scivolare da lì ai 180 del preset.
        Assert.Equal(0, Differenza(Ascolta(f), Ascolta(f)), 6);
    }

    [AvaloniaFact]
    public async Task Un_modulo_e_il_suo_cursore_si_sentono_e_spenti_gli_effetti_torna_la_voce_registrata()
    {
        using var f = new ProgettoDiProva();
        await f.Apri();
        var pannello = f.Vm.EffettiVista;
        var asciutto = Ascolta(f);
        var eco = pannello.Moduli.Single(m => m.Titolo == "Eco");

        // Switching the Eco module on, and then raising Livello to 90, must each change the
        // output. They must also write Level 90 into the track's settings and turn the preset note
        // into "Regolato a mano".
        eco.Acceso = true;
        var conEco = Ascolta(f);
        eco.Parametri.Single(p => p.Nome == "Livello").Valore = 90;

        Assert.True(Differenza(asciutto, conEco) > 0.01);
        Assert.True(Differenza(conEco, Ascolta(f)) > 0.01);
        Assert.Equal(90, f.Vm.Progetto!.Tracce[1].Effetti!.Voce.Echo.Level);
        Assert.Equal("Regolato a mano", pannello.NotaPreset);
        // With Attivi off, the output must equal the dry take to six decimals.
        pannello.Attivi = false;
        Assert.Equal(0, Differenza(asciutto, Ascolta(f)), 6);
    }

    [AvaloniaFact]
    public async Task Il_riverbero_comune_del_Semplice_si_sente_e_a_zero_si_spegne_tenendo_il_livello()
    {
        using var f = new ProgettoDiProva();
        await f.Apri();
        var semplice = f.Vm.Semplice;
        var asciutto = Ascolta(f);

        semplice.Riverbero = 40;
        Assert.True(Differenza(asciutto, Ascolta(f)) > 0.01);
        // Setting the shared reverb back to 0 switches it off: Attivo becomes false, the sound is
        // dry and the text reads "Spento". Its stored Level stays at 40.
        semplice.Riverbero = 0;

        Assert.Equal(0, Differenza(asciutto, Ascolta(f)), 6);
        Assert.False(f.Vm.Progetto!.Riverbero.Attivo);
        Assert.Equal(40, f.Vm.Progetto.Riverbero.Impostazioni.Level);
        Assert.Equal("Spento", semplice.TestoRiverbero);
    }

    [AvaloniaFact]
    public async Task Un_preset_Studio_accende_il_riverbero_comune()
    {
        using var f = new ProgettoDiProva();
        await f.Apri();
        var pannello = f.Vm.EffettiVista;

        // The "studio-natural" preset also switches on the project's shared reverb, which the
        // Semplice view then shows as 25.
        pannello.PresetScelto = pannello.Preset.Single(p => p.Id == "studio-natural");

        Assert.True(f.Vm.Progetto!.Riverbero.Attivo);
        Assert.Equal(25, f.Vm.Semplice.Riverbero);
    }

    [AvaloniaFact]
    public async Task Come_in_sala_va_solo_alle_voci_descritte_e_la_copia_porta_le_regolazioni_senza_il_nome()
    {
        using var f = new ProgettoDiProva();
        // This description is written before Apri and gives only Voice 1 the VoiceFx flag.
        // ComeInSalaPerTutte must therefore reach Voice 1 as preset "room" and leave Voice 2 with
        // no effects.
        ConEffettiInSala(f);
        await f.Apri();
        var vm = f.Vm;
        var asciutto = Ascolta(f);

        vm.Semplice.ComeInSalaPerTutteCommand.Execute(null);

        var (voce1, voce2) = (vm.Progetto!.Tracce[1], vm.Progetto.Tracce[2]);
        Assert.Equal("room", voce1.Effetti!.Preset);
        Assert.True(voce1.Effetti.Voce.Echo.On);
        Assert.Null(voce2.Effetti);
        var soloLaPrima = Ascolta(f);
        Assert.True(Differenza(asciutto, soloLaPrima) > 0.01);

        // Copying to all voices gives Voice 2 the echo settings with an empty preset name, and its
        // sound changes too.
        vm.EffettiVista.CopiaSuTutteCommand.Execute(null);

        Assert.Equal("", voce2.Effetti!.Preset);
        Assert.True(voce2.Effetti.Voce.Echo.On);
        Assert.True(Differenza(soloLaPrima, Ascolta(f)) > 0.01);
    }

    [AvaloniaFact]
    public async Task Un_preset_salvato_resta_nelle_impostazioni_e_serve_alle_altre_voci()
    {
        using var f = new ProgettoDiProva();
        await f.Apri();
        var pannello = f.Vm.EffettiVista;
        pannello.PresetScelto = pannello.Preset.Single(p => p.Id == "robot");

        // The name "Studio: pop" is refused with one warning and nothing is saved. "Mio robot" is
        // then saved, read back from settings.json on disk, and applied under the id "user:Mio
        // robot".
        f.Dialoghi.Testo = "Studio: pop";
        await pannello.SalvaPresetCommand.ExecuteAsync(null);
        Assert.Single(f.Dialoghi.Avvisi);
        Assert.Empty(f.Impostazioni.PresetVoce);

        f.Dialoghi.Testo = "Mio robot";
        await pannello.SalvaPresetCommand.ExecuteAsync(null);
        var salvate = new SettingsStore(Path.Combine(f.Radice, "settings.json")).Load();
        Assert.True(salvate.PresetVoce.Single().Voce.Changer.On);
        Assert.Equal("user:Mio robot", f.Vm.Progetto!.Tracce[1].Effetti!.Preset);

        // The saved preset heads the list for the second voice too and can be applied there.
        // Deleting it after a yes answer empties the stored list and leaves the voice marked
        // "Regolato a mano".
        pannello.Bersaglio = pannello.Bersagli[1];
        Assert.Equal("user:Mio robot", pannello.Preset[0].Id);
        pannello.PresetScelto = pannello.Preset[0];
        Assert.True(f.Vm.Progetto.Tracce[2].Effetti!.Voce.Changer.On);

        f.Dialoghi.Risposta = Risposta.Si;
        await pannello.EliminaPresetCommand.ExecuteAsync(null);
        Assert.Empty(new SettingsStore(Path.Combine(f.Radice, "settings.json")).Load().PresetVoce);
        Assert.Equal("Regolato a mano", pannello.NotaPreset);
    }

    [AvaloniaFact]
    public async Task Annullare_un_preset_lo_toglie_anche_da_quello_che_si_sente()
    {
        using var f = new ProgettoDiProva();
        await f.Apri();
        var pannello = f.Vm.EffettiVista;
        var asciutto = Ascolta(f);
        pannello.PresetScelto = pannello.Preset.Single(p => p.Id == "robot");

        // Undo removes the track's effects entirely, restores the dry sound and sets the panel
        // back to "none".
        f.Vm.AnnullaCommand.Execute(null);

        Assert.Null(f.Vm.Progetto!.Tracce[1].Effetti);
        Assert.Equal(0, Differenza(asciutto, Ascolta(f)), 6);
        Assert.Equal("none", pannello.PresetScelto!.Id);
    }

    [AvaloniaFact]
    public async Task Il_brano_esportato_porta_gli_effetti_delle_voci()
    {
        // Export runs without the engine; Esporta reads the whole last mix file into one array of
        // Frame × Canali values.
        using var f = new ProgettoDiProva(conMotore: false);
        await f.Apri();
        var vm = f.Vm;
        async Task<float[]> Esporta()
        {
            await vm.EsportaCommand.ExecuteAsync(null);
            using var r = new LettoreWav(vm.UltimoMix!);
            var x = new float[r.Frame * r.Canali];
            r.Leggi(x);
            return x;
        }
        var asciutto = await Esporta();

        vm.EffettiVista.PresetScelto = vm.EffettiVista.Preset.Single(p => p.Id == "robot");

        Assert.True(Differenza(asciutto, await Esporta()) > 0.05);
    }
}
