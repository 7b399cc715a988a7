/*
 * Tests playback, mixing and project keeping on a ProgettoDiProva fixture, with a real engine
 * unless conMotore is false: transport and meters, mute and solo from the mixer and from the
 * Semplice view, keyboard shortcuts, saving and reopening a mix, adding an AIFF track,
 * welcome-screen project management, the Linux trash and the chosen audio output. What a listener
 * would hear is measured as a peak through Picco, which polls the engine's output until sound
 * arrives. Vm builds a second view model on the same folders and engine, which plays the part of
 * reopening the program after the first model is disposed.
 */
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using NAudio.Wave;
using SELVIMEX.App.Services;
using SELVIMEX.App.ViewModels;
using SELVIMEX.App.Views;
using SELVIMEX.Audio;
using SELVIMEX.Core.Audio;
using SELVIMEX.Core.Karaoke;
using SELVIMEX.Core.Progetti;
using SELVIMEX.Core.Settings;

namespace SELVIMEX.Tests;

/// <summary>Ascoltare e mixare, e tenere i progetti: trasporto, mixer, Semplice, salvataggio,
/// benvenuto, uscita audio e file audio aggiunti.</summary>
public class MixTests
{
    // Il picco di quello che il motore suona ora (aspetta che gli anelli si riempiano).
    private static float Picco(ProgettoDiProva f)
    {
        // Up to 100 attempts 30 ms apart (about 3 s), each pulling 2048 samples; a block counts
        // only when one of its last two samples is non-zero, and then its largest absolute sample
        // is returned.
        for (var prova = 0; prova < 100; prova++)
        {
            Thread.Sleep(30);
            var x = f.Uscita!.Tira(2048);
            if (x[^1] != 0 || x[^2] != 0) return x.Max(Math.Abs);
        }
        // No sound within the attempts fails the test, rather than letting a silent engine pass as
        // a low peak.
        throw new TimeoutException("Il motore non suona.");
    }

    // Un secondo modello sugli stessi archivi e sullo stesso motore, con il decodificatore di sistema.
    private static MainWindowViewModel Vm(ProgettoDiProva f)
    {
        // Every store is placed under the fixture root, so the new model finds exactly what the
        // first one wrote; the empty string and the three named folders are passed as they stand.
        string Sotto(string nome) => Path.Combine(f.Radice, nome);
        return new MainWindowViewModel(new SettingsStore(Sotto("settings.json")), f.Impostazioni, f.Dialoghi, f.Motore, "",
            new ArchivioProgetti(Sotto("progetti")), new ArchivioPicchi(Sotto("picchi")), new ArchivioAudio(Sotto("audio"), new DecodificatoreLibero()),
            new ArchivioAnalisi(Sotto("analisi")), new ArchivioIntonazione(Sotto("analisi")),
            cartellaPlayer: Sotto("Player"), cartellaElaborati: Sotto("elaborati"), cartellaProgetti: Sotto("Progetti vuoti"));
    }

    [AvaloniaFact]
    public async Task Play_muove_posizione_e_misuratori_e_muto_toglie_la_traccia_da_quello_che_si_sente()
    {
        using var f = new ProgettoDiProva();
        Assert.True(await f.Apri());
        var vm = f.Vm;
        vm.Trasporto.PlayPausaCommand.Execute(null);
        Assert.True(vm.Trasporto.Suona);
        Assert.InRange(Picco(f), 0.5, 0.95);   // base e due voci insieme
        // Tick is called directly so the position and the meters are read from the engine before
        // they are checked.
        vm.Tick();
        Assert.True(vm.Trasporto.Posizione > 0);
        Assert.All(vm.Mixer.Canali, c => Assert.True(c.Livello > Misuratore.Minimo));
        Assert.True(vm.Mixer.LivelloL > Misuratore.Minimo);

        vm.Mixer.Canali[0].Muto = true;                // dal mixer
        vm.Semplice.Tracce[2].Canale.Muto = true;      // dal Semplice
        Picco(f);                                      // il blocco della rampa
        Assert.InRange(Picco(f), 0.25, 0.35);          // resta Voice 1 (0,3)

        // The same command pauses again.
        vm.Trasporto.PlayPausaCommand.Execute(null);
        Assert.False(vm.Trasporto.Suona);
    }

    [AvaloniaFact]
    public async Task La_barra_spaziatrice_conta_una_volta_per_pressione_e_Home_torna_all_inizio()
    {
        using var f = new ProgettoDiProva();
        var finestra = new MainWindow { DataContext = f.Vm };
        finestra.Show();
        await f.Apri();
        Dispatcher.UIThread.RunJobs();
        // Sends a press or a release of the space bar to the window, as the keyboard would.
        void Spazio(bool giu)
        {
            if (giu) finestra.KeyPress(Key.Space, RawInputModifiers.None, PhysicalKey.Space, " ");
            else finestra.KeyRelease(Key.Space, RawInputModifiers.None, PhysicalKey.Space, " ");
        }

        Spazio(true);
        Assert.True(f.Vm.Trasporto.Suona);
        Spazio(true);   // la ripetizione del tasto tenuto giù
        Assert.True(f.Vm.Trasporto.Suona);
        // Only after the key is released does the next press count again, and it toggles playback
        // off.
        Spazio(false);
        Spazio(true);
        Assert.False(f.Vm.Trasporto.Suona);

        // Setting the transport position seeks the engine too, checked to three decimal places.
        f.Vm.Trasporto.Posizione = 1.5;
        Assert.Equal(1.5, f.Motore!.PosizioneSecondi, 3);
        // Home brings both the view model and the engine back to 0.
        finestra.KeyPress(Key.Home, RawInputModifiers.None, PhysicalKey.Home, null);
        Assert.Equal(0, f.Vm.Trasporto.Posizione);
        Assert.Equal(0, f.Motore.PosizioneSecondi);
        finestra.Close();
    }

    [AvaloniaFact]
    public async Task Il_Semplice_mostra_il_mix_senza_cambiarlo()
    {
        using var f = new ProgettoDiProva(conMotore: false);
        // Simple mode is stored in the settings before the window is created, so the window opens
        // with the Semplice layout.
        f.Impostazioni.Modalita = AppSettings.ModalitaSemplice;
        var finestra = new MainWindow { DataContext = f.Vm };
        finestra.Show();
        await f.Apri();
        f.Vm.Mixer.Canali[2].VolumeDb = -50;   // sotto il fondo di un cursore più corto
        f.Vm.Semplice.Riverbero = 80;          // il livello arriva a 100 anche dagli effetti
        Dispatcher.UIThread.RunJobs();

        // The project keeps exactly the values set from the mixer and the Semplice model, even
        // though the Semplice controls bound to them are shorter: showing them must not clamp
        // them.
        Assert.Equal(-50, f.Vm.Progetto!.Tracce[2].VolumeDb);
        Assert.Equal(80, f.Vm.Progetto.Riverbero.Impostazioni.Level);
        finestra.Close();
    }

    [AvaloniaFact]
    public async Task Chiuso_il_programma_il_mix_resta_e_riaperto_il_motore_lo_suona()
    {
        using var f = new ProgettoDiProva();
        await f.Apri();
        f.Vm.Mixer.Canali[0].Muto = true;
        f.Vm.Mixer.Canali[2].Solo = true;
        // Voice 1's solo is the last edit, so the single undo below removes only it and Voice 2
        // stays the one solo.
        f.Vm.Mixer.Canali[1].Solo = true;
        f.Vm.AnnullaCommand.Execute(null);     // la cronologia: torna via solo il Solo di Voice 1
        f.Vm.Mixer.MasterDb = -6;
        f.Vm.Dispose();                        // la finestra si chiude prima del salvataggio da sé

        // A second model on the same folders; the using block below holds the saved project file
        // with FileShare.None, the unreadable case in which ApriPercorso must return false.
        using var vm = Vm(f);
        // Un mix salvato che ora non si legge non si rimpiazza con uno nuovo: lo si dice.
        using (new FileStream(new ArchivioProgetti(Path.Combine(f.Radice, "progetti")).PercorsoPer(f.Cartella), FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.False(await vm.ApriPercorso(f.Cartella));
        // Once the file is released the same path opens with the saved mix.
        Assert.True(await vm.ApriPercorso(f.Cartella));
        // Only the Base mute and the Voice 2 solo survive; the undone solo was never saved.
        Assert.Equal([true, false, false], vm.Progetto!.Tracce.Select(t => t.Muto));
        Assert.Equal([false, false, true], vm.Progetto.Tracce.Select(t => t.Solo));
        vm.Trasporto.PlayPausaCommand.Execute(null);
        Assert.InRange(Picco(f), 0.14, 0.16);  // Voice 2 sola, con il master a −6 dB
    }

    [AvaloniaFact]
    public async Task Un_AIFF_aggiunto_entra_nel_progetto_e_suona_e_il_mix_resta()
    {
        using var f = new ProgettoDiProva();
        using var vm = Vm(f);
        await vm.ApriPercorso(f.Cartella);
        // Channel 1 is Voice 1 before the new track arrives; its −6 dB must follow the track when
        // the list changes.
        vm.Mixer.Canali[1].VolumeDb = -6;
        var aiff = Path.Combine(f.Radice, "registrato.aiff");
        // One second of 16-bit mono sine at amplitude 0.2, written as AIFF so the added file is
        // not a WAV.
        using (var w = new AiffFileWriter(aiff, new WaveFormat(ProgettoDiProva.Frequenza, 16, 1)))
            for (var i = 0; i < ProgettoDiProva.Frequenza; i++) w.WriteSample(0.2f * MathF.Sin(i * 0.05f));
        // The fake dialogs answer the file picker with this file and the name prompt with Coro.
        f.Dialoghi.Audio = [aiff];
        f.Dialoghi.Testo = "Coro";

        await vm.AggiungiAudioCommand.ExecuteAsync(null);
        Assert.Empty(f.Dialoghi.Avvisi);
        // The file is copied into the recording folder under the given name, keeping its
        // extension.
        Assert.True(File.Exists(Path.Combine(f.Cartella, "Coro.aiff")));
        // The new track takes second place, so the voices each shift one channel down.
        Assert.Equal(["Base", "Coro", "Voice 1", "Voice 2"], vm.Progetto!.Tracce.Select(t => t.Nome));
        Assert.Equal(-6, vm.Mixer.Canali[2].VolumeDb);
        // With Coro alone in solo only the 0.2 sine is heard, hence a peak just under 0.2.
        vm.Mixer.Canali[1].Solo = true;
        vm.Trasporto.PlayPausaCommand.Execute(null);
        Assert.InRange(Picco(f), 0.18, 0.21);
    }

    [AvaloniaFact]
    public async Task Dal_benvenuto_la_registrazione_nuova_diventa_recente_si_archivia_si_rimette_e_si_cestina()
    {
        using var f = new ProgettoDiProva(conMotore: false);
        var avvio = f.Vm.Avvio;
        // The fixture's recording is the only new one on the welcome screen.
        Assert.Equal(f.Cartella, Assert.Single(avvio.Nuove).Percorso);
        await f.Vm.ApriRecenteCommand.ExecuteAsync(f.Cartella);   // «Elabora»
        // A change is made before closing; after ChiudiCommand the recording no longer counts as
        // new and is listed among the projects instead.
        f.Vm.Mixer.MasterDb = -1;
        f.Vm.ChiudiCommand.Execute(null);
        Assert.Empty(avvio.Nuove);
        // The search filter: a term that matches nothing empties the list, while "prova" shows the
        // project.
        avvio.Cerca = "altro";
        Assert.Empty(avvio.Progetti);
        avvio.Cerca = "prova";
        var p = Assert.Single(avvio.Progetti);

        // Archiving hides it from the recents; CambiaElencoCommand switches to the archive list,
        // where the entry is picked by its Archiviato flag.
        f.Vm.ArchiviaCommand.Execute(p);
        Assert.Empty(avvio.Progetti);
        avvio.CambiaElencoCommand.Execute(null);
        f.Vm.RimettiInLavorazioneCommand.Execute(Assert.Single(avvio.Progetti, a => a.Archiviato));
        Assert.False(avvio.Archivio);   // senza più archiviati si torna ai recenti
        p = Assert.Single(avvio.Progetti);

        f.Dialoghi.Risposta = Risposta.No;   // «Anche la registrazione»
        await f.Vm.EliminaProgettoCommand.ExecuteAsync(p);
        // The fake dialogs record the recording folder sent to the trash, and the project's saved
        // file in the progetti store is removed as well.
        Assert.Equal(["cestino: " + f.Cartella], f.Dialoghi.Aperti);
        Assert.Empty(avvio.Progetti);
        Assert.Empty(Directory.GetFiles(Path.Combine(f.Radice, "progetti")));
    }

    [Fact]
    public void Nel_cestino_un_omonimo_prende_un_numero_e_l_info_dice_da_dove_veniva()
    {
        // Runs inside its own temporary folder, deleted in finally, with a Trash folder in it
        // passed as the user's trash.
        var radice = Directory.CreateTempSubdirectory("lanvilix-cestino-").FullName;
        try
        {
            var cestino = Path.Combine(radice, "Trash");
            // Two files with the same name, from folders a and b, are trashed in turn; each holds
            // its folder's letter, and each must be gone from where it was.
            foreach (var d in new[] { "a", "b" })
            {
                var file = Path.Combine(Directory.CreateDirectory(Path.Combine(radice, d)).FullName, "Voce 1.wav");
                File.WriteAllText(file, d);
                CestinoLinux.NelCestinoDellUtente(file, cestino);
                Assert.False(File.Exists(file));
            }
            // The second one is stored as "Voce 1.2.wav" instead of overwriting the first.
            Assert.Equal("b", File.ReadAllText(Path.Combine(cestino, "files", "Voce 1.2.wav")));
            // Its .trashinfo records the original path, with the space written as %20.
            Assert.Contains($"Path={radice}/b/Voce%201.wav\n", File.ReadAllText(Path.Combine(cestino, "info", "Voce 1.2.wav.trashinfo")));
        }
        finally { Directory.Delete(radice, true); }
    }

    [AvaloniaFact]
    public void L_uscita_scelta_si_salva_e_resta_nel_menu_anche_se_ora_non_c_e()
    {
        using var f = new ProgettoDiProva(conMotore: false);
        f.Vm.UsciteAudio[0].Scegli.Execute("USB");   // su Linux l'elenco del sistema è vuoto
        // Exactly one entry is marked as chosen, the USB one, although the system list did not
        // offer it.
        Assert.Equal("USB", Assert.Single(f.Vm.UsciteAudio, v => v.Scelta).Nome);
        // A new SettingsStore on the same file loads it back, so the choice was written to disk
        // straight away.
        Assert.Equal("USB", new SettingsStore(Path.Combine(f.Radice, "settings.json")).Load().UscitaAudio);
    }
}
