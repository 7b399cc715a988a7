using System.ComponentModel.DataAnnotations;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELVIMEX.App.Services;
using SELVIMEX.Core.Audio;
using SELVIMEX.Core.Effetti;
using SELVIMEX.Core.Progetti;
using SELVIMEX.Core.I18n;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace SELVIMEX.App.ViewModels;

/// <summary>
/// Il pannello «Master»: il preset di mastering, con quanto agisce, e un
/// <i>brano di riferimento</i> opzionale. Se lo si sceglie, se ne misura
/// l'equilibrio tonale e si inclina il correttore del master verso quello di
/// riferimento.
/// </summary>
public sealed partial class MasterViewModel : ObservableObject
{
    private readonly IDialoghi _dialoghi;
    private readonly Action<string?> _modificato;
    private readonly Func<string, CancellationToken, string> _leggibile;
    private readonly Func<CancellationToken, Task<SpettroOttave>> _spettroDelMix;
    private Progetto? _progetto;
    private Mixer? _mixer;
    private CancellationTokenSource? _annullaAnalisi;

    public MasterViewModel(
        IDialoghi dialoghi,
        Action<string?> modificato,
        Func<string, CancellationToken, string> leggibile,
        Func<CancellationToken, Task<SpettroOttave>> spettroDelMix)
    {
        _dialoghi = dialoghi;
        _modificato = modificato;
        _leggibile = leggibile;
        _spettroDelMix = spettroDelMix;
        Ricarica();
    }

    /// <summary>Nomi da mostrare (locali), uno per preset, in ordine.</summary>
    [ObservableProperty] private IReadOnlyList<string> _preset = [];

    /// <summary>Finché è vero, gli elenchi (e con loro le scelte) si stanno caricando di proposito.</summary>
    private bool _senzaElenchi;

    public bool HaProgetto => _progetto != null;

    /// <summary>
    /// La posizione nell'elenco, o <c>−1</c> mentre gli elenchi si ricaricano.
    /// </summary>
    public int IndicePreset
    {
        // While the lists reload the index reads -1, so a combo box rebinding to a new list cannot
        // push a stale choice back through the setter; an unknown preset id falls back to the
        // first entry.
        get => _senzaElenchi ? -1 : _progetto == null
            ? 0
            : Math.Max(0, PresetMastering.Tutti.ToList().FindIndex(p => p.Id == _progetto.Mastering.Preset));
        set
        {
            // Out-of-range values, including the -1 a list sends while reloading, and a repeat of
            // the current choice are ignored, so nothing is marked as modified.
            if (_progetto == null || value < 0 || value >= PresetMastering.Tutti.Count || value == IndicePreset)
            {
                return;
            }

            _progetto.Mastering.Preset = PresetMastering.Tutti[value].Id;
            Cambiato();
        }
    }

    /// <summary>Quanto agisce, 0–100%.</summary>
    public double Intensita
    {
        get => _progetto?.Mastering.Intensita ?? 50;
        set
        {
            // Changes under half a point are dropped, since the stored value is rounded to a whole
            // percent anyway; a drag from 49.8 to 50.2 does nothing.
            if (_progetto == null || Math.Abs(value - Intensita) < 0.5)
            {
                return;
            }

            // The value is clamped before rounding, so 100.4 becomes 100 and -3 becomes 0.
            _progetto.Mastering.Intensita = Math.Round(Math.Clamp(value, 0, 100));
            // The merge key lets a run of slider steps count as one edit instead of many.
            Cambiato(unione: "mastering-intensita");
        }
    }

    /// <summary>L'intensità, com'è scritta accanto alla corda.</summary>
    public string TestoIntensita => $"{Intensita:0}%";

    public bool HaRiferimento => _progetto?.Mastering.Correzione != null;

    public string TestoRiferimento
    {
        get
        {
            var m = _progetto?.Mastering;
            return m?.Correzione == null
                ? L.T("Nessun brano di riferimento")
                : L.T("Come «{0}»", Path.GetFileName(m.Riferimento ?? ""));
        }
    }

    /// <summary>
    /// I formati d'esportazione, a due voci: in testa il <b>WAV</b>, poi l'<b>MP3</b>
    /// con il testo del karaoke.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<string> _formati = [];

    public int IndiceFormato
    {
        // Any format other than "mp3", including null, shows as WAV.
        get => _senzaElenchi ? -1 : _progetto?.FormatoEsportazione == "mp3" ? 1 : 0;
        set
        {
            if (_progetto is null || value is < 0 or > 1 || value == IndiceFormato)
            {
                return;
            }

            _progetto.FormatoEsportazione = value == 1
                ? "mp3"
                : "wav";
            Cambiato();
        }
    }

    /// <summary>
    /// La normalizzazione del volume in uscita — di default accesa.
    /// </summary>
    public bool Normalizza
    {
        get => _progetto?.NormalizzaEsportazione ?? true;
        set
        {
            if (_progetto is null || value == Normalizza)
            {
                return;
            }

            _progetto.NormalizzaEsportazione = value;
            Cambiato();
        }
    }

    public void Carica(Progetto? progetto, Mixer? mixer)
    {
        // A running analysis belongs to the old project, so it is cancelled before the new one is
        // loaded.
        _annullaAnalisi?.Cancel(); // dal brano che c'era: il suo esito non serve più a nulla
        _progetto = progetto;
        _mixer = mixer;
        Rileggi();
    }

    /// <summary>Legge di nuovo le scelte dal progetto.</summary>
    public void Rileggi()
    {
        foreach (var p in new[] { nameof(HaProgetto), nameof(IndicePreset), nameof(Intensita), nameof(TestoIntensita), nameof(HaRiferimento), nameof(TestoRiferimento), nameof(IndiceFormato), nameof(Normalizza) })
        {
            OnPropertyChanged(p);
        }

        // Command availability depends on the project and the reference, which the property
        // notifications above do not refresh.
        ScegliRiferimentoCommand.NotifyCanExecuteChanged();
        TogliRiferimentoCommand.NotifyCanExecuteChanged();
        RicalcolaCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Ricarica gli elenchi — la lingua è cambiata. Il preset e il formato torcono al
    /// modificarsi dell'elenco, e con essi l'uscita; li si tiene dunque muti di
    /// proposito e li si rimette allo stesso posto a elenco completo.
    /// </summary>
    public void Ricarica()
    {
        // Set before the lists are replaced so the index getters read -1 and the setters ignore
        // what the controls send back while they rebind.
        _senzaElenchi = true;

        var nomi = new List<string>();
        nomi.AddRange(PresetMastering.Tutti.Select(p => L.T(p.Nome)));
        Preset = nomi;
        Formati = [L.T("WAV (24 bit)"), L.T("MP3 con il testo del karaoke")];

        // Raised while still muted, so the controls see -1 and let go of their old selection
        // before the real index arrives in Rileggi.
        OnPropertyChanged(nameof(IndicePreset));
        OnPropertyChanged(nameof(IndiceFormato));
        _senzaElenchi = false;
        Rileggi();
    }

    private void Cambiato(string? unione = null)
    {
        // Every caller checks the project first; without a sound engine there is no mixer to
        // preview on.
        _mixer?.ImpostaMastering(_progetto!.Mastering); // l'anteprima segue subito le scelte
        _modificato(unione);
        Rileggi();
    }

    // === Il brano di riferimento ========================================

    /// <summary>
    /// Finché è vero si sta misurando, e non si inizia un'altra misurazione.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ScegliRiferimentoCommand), nameof(RicalcolaCommand))]
    private bool _inAnalisi;

    private bool PuoScegliere => HaProgetto && !InAnalisi;

    [RelayCommand(CanExecute = nameof(PuoScegliere))]
    private async Task ScegliRiferimento()
    {
        var file = await _dialoghi.ScegliRiferimento();
        if (file != null)
        {
            await Calcola(file);
        }
    }

    /// <summary>
    /// Recalculating needs the reference file still on disk, because the stored path is read again.
    /// </summary>
    private bool PuoRicalcolare => HaRiferimento && !InAnalisi && File.Exists(_progetto?.Mastering.Riferimento);

    [RelayCommand(CanExecute = nameof(PuoRicalcolare))]
    private Task Ricalcola() => Calcola(_progetto!.Mastering.Riferimento!);

    [RelayCommand(CanExecute = nameof(HaRiferimento))]
    private void TogliRiferimento()
    {
        if (_progetto == null)
        {
            return;
        }

        _progetto.Mastering.Riferimento = null;
        _progetto.Mastering.Correzione = null;
        Cambiato();
    }

    /// <summary>Il messaggio dell'ultimo errore d'analisi, o <c>null</c>.</summary>
    internal string? ErroreAnalisi { get; private set; }

    private async Task Calcola(string file)
    {
        // Keep the project the analysis started on, so a result arriving after another project was
        // opened can be recognised and dropped.
        var progetto = _progetto; // il brano in corso: se si passa ad altro, il risultato non serve più
        if (progetto is null)
        {
            return;
        }

        // Stored in the field so that Carica can cancel this analysis.
        _annullaAnalisi = new CancellationTokenSource();
        var token = _annullaAnalisi.Token;
        InAnalisi = true;
        ErroreAnalisi = null;
        try
        {
            // Il mix si legge al volo; il riferimento si decodifica e si analizza fuori dal
            // thread della finestra — un brano intero è secondi di lavoro.
            var mix = await _spettroDelMix(token);
            // The token is given to both the task and the decoding, so cancelling stops the work
            // as well as the wait.
            var riferimento = await Task.Run(() => SpettroOttave.DaFile(_leggibile(file, token), token), token);

            // Reference equality: any project swap during the awaits discards the result, even
            // without a cancellation.
            if (_progetto != progetto)
            {
                return; // nel frattempo si è aperto un altro progetto: niente su quello
            }

            progetto.Mastering.Riferimento = file;
            // The correction is taken from both spectra at the same moment, so the reference file
            // and its correction are always set together.
            progetto.Mastering.Correzione = SpettroOttave.Correzione(mix, riferimento);
            Cambiato();
        }
        catch (OperationCanceledException)
        {
            // L'utente ha annullato il caricamento, o nel frattempo si è aperto un altro progetto.
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException or InvalidOperationException)
        {
            // File illeggibile o di tipo non sostenuto: lo si dice con un dialogo.
            ErroreAnalisi = e.Message;
            await _dialoghi.Avvisa(L.T("Impossibile confrontare il mix con {0}: {1}", Path.GetFileName(file), e.Message));
        }
        finally
        {
            // Cleared in every outcome, including cancel and error, otherwise the pick and
            // recalculate commands would stay disabled.
            InAnalisi = false;
            Rileggi();
        }
    }
}
