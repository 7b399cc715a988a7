using SELVIMEX.App.ViewModels;
using SELVIMEX.Audio;
using SELVIMEX.Core.Audio;
using SELVIMEX.Core.Karaoke;
using SELVIMEX.Core.Progetti;
using SELVIMEX.Core.Settings;

namespace SELVIMEX.Tests;

/// <summary>
/// Una registrazione come la lascia il Player (Base.wav e due voci, WAV brevi scritti qui) e un
/// MainWindowViewModel con le sue cartelle provvisorie, un IDialoghi di prova e, se chiesto, un
/// motore audio su un'uscita di prova. Si crea nei test headless; <see cref="Apri"/> la apre.
/// </summary>
public sealed class ProgettoDiProva : IDisposable
{
    public const int Frequenza = 44100;
    /// <summary>La durata di ogni file della registrazione.</summary>
    public const double Secondi = 2;

    /// <summary>La cartella provvisoria che tiene tutto: registrazione, progetti, archivi.</summary>
    public string Radice { get; }
    /// <summary>La cartella della registrazione: Base.wav (stereo), Voice 1.wav e Voice 2.wav (mono).</summary>
    public string Cartella { get; }
    public DialoghiDiProva Dialoghi { get; } = new();
    public AppSettings Impostazioni { get; } = new AppSettings().Normalize();
    /// <summary>L'uscita del motore (null senza motore): il test ne tira i campioni.</summary>
    public UscitaDiProva? Uscita { get; }
    public Riproduttore? Motore { get; }
    public MainWindowViewModel Vm { get; }

    public ProgettoDiProva(bool conMotore = true)
    {
        Radice = Directory.CreateTempSubdirectory("lanvilix-progetto-").FullName;
        Cartella = Path.Combine(Radice, "Player", "2024-05-01", "2024-05-01 21.30 Prova");
        Directory.CreateDirectory(Cartella);
        ScriviWav(Path.Combine(Cartella, "Base.wav"), 2, 220);
        ScriviWav(Path.Combine(Cartella, "Voice 1.wav"), 1, 440);
        ScriviWav(Path.Combine(Cartella, "Voice 2.wav"), 1, 660);
        if (conMotore)
        {
            Uscita = new UscitaDiProva(Frequenza);
            Motore = new Riproduttore(Uscita);
            Motore.Avvia();
        }
        string Sotto(string nome) => Path.Combine(Radice, nome);
        Vm = new MainWindowViewModel(new SettingsStore(Sotto("settings.json")), Impostazioni, Dialoghi, Motore, "",
            new ArchivioProgetti(Sotto("progetti")), new ArchivioPicchi(Sotto("picchi")), new ArchivioAudio(Sotto("audio"), null),
            new ArchivioAnalisi(Sotto("analisi")), new ArchivioIntonazione(Sotto("analisi")),
            cartellaPlayer: Sotto("Player"), cartellaElaborati: Sotto("elaborati"), cartellaProgetti: Sotto("Progetti vuoti"));
    }

    /// <summary>Apre la registrazione come la apre il programma.</summary>
    public Task<bool> Apri() => Vm.ApriPercorso(Cartella);

    /// <summary>Un WAV con una nota pura, uguale su tutti i canali.</summary>
    public static void ScriviWav(string file, int canali, double hz, double secondi = Secondi)
    {
        var frame = (int)(secondi * Frequenza);
        var campioni = new float[frame * canali];
        for (var i = 0; i < campioni.Length; i++)
            campioni[i] = 0.3f * (float)Math.Sin(2 * Math.PI * hz * (i / canali) / Frequenza);
        using var w = new ScrittoreWav(file, Frequenza, canali);
        w.Scrivi(campioni);
    }

    public void Dispose()
    {
        Vm.Dispose();
        Motore?.Dispose();
        // Le analisi sullo sfondo possono ancora scrivere negli archivi: ciò che resta, resta.
        try { Directory.Delete(Radice, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
