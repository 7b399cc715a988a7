using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELVIMEX.Audio;
using SELVIMEX.Core.I18n;

namespace SELVIMEX.App.ViewModels;

/// <summary>
/// La barra di trasporto: suona/ferma, posizione nel brano, torna all'inizio.
/// </summary>
public sealed partial class TrasportoViewModel : ObservableObject
{
    private readonly SELVIMEX.Audio.Riproduttore? _motore;

    // Quando è il timer a muovere la maniglia non si rimanda il salto al riproduttore.
    private bool _dalTimer;
    private bool _haBrano;

    public TrasportoViewModel(SELVIMEX.Audio.Riproduttore? motore)
    {
        _motore = motore;
        // Durata starts at 1 so the slider's maximum is above zero even with no song loaded. Brano
        // and CambiaDurata keep it at 1 or more as well.
        _durata = 1;    // la maniglia ha max > 0 anche a vuoto
    }

    /// <summary>Abilita i comandi: un brano è caricato.</summary>
    public bool Disponibile => _motore is not null && _haBrano;

    [ObservableProperty]
    private bool _suona;

    /// <summary>Per l'accessibilità: il testo del bottone, con la sua scorciatoia.</summary>
    public string TestoPlay => L.T("Suona o ferma ({0})", L.T("Spazio"));

    /// <summary>Posizione in secondi, limitata fra zero e la durata.</summary>
    private double _posizione;

    public double Posizione
    {
        get => _posizione;
        set
        {
            // Out-of-range values are pulled into range. With Durata 180, a value of 200 becomes
            // 180 and -3 becomes 0.
            value = Math.Clamp(value, 0, Durata);
            // An unchanged value returns here, so the player is not sent to the same spot again
            // and the text is not refreshed.
            if (!SetProperty(ref _posizione, value))
            {
                return;
            }

            // Trascinamento della maniglia: si sposta il riproduttore
            if (!_dalTimer)
            {
                // Only a user drag reaches this line. Changes from Imposta have _dalTimer set and
                // skip the seek.
                _motore?.Vai(value);
            }

            OnPropertyChanged(nameof(TestoTempo));
        }
    }

    [ObservableProperty]
    private double _durata;

    /// <summary>"posizione / totale", da leggere all'utente.</summary>
    public string TestoTempo => Formatta(_posizione) + " / " + Formatta(_haBrano ? Durata : 0);

    /// <summary>Ferma il suono e riporta il bottone a riposo.</summary>
    public void Ferma()
    {
        _motore?.Pausa();
        Suona = false;
    }

    /// <summary>Il brano cambia (caricamento, svuotamento): si ferma e si torna all'inizio.</summary>
    public void Brano(bool presente, double durata)
    {
        _haBrano = presente;
        Suona = false;
        // A zero or negative duration becomes 1, which keeps the slider valid.
        Durata = Math.Max(1, durata);
        // Imposta resets the slider without telling the player to seek.
        Imposta(0);
        OnPropertyChanged(nameof(Disponibile));
        OnPropertyChanged(nameof(TestoTempo));
        // Both commands check Disponibile, which depends on _haBrano. They must be notified after
        // _haBrano changes, or the buttons keep their old enabled state.
        PlayPausaCommand.NotifyCanExecuteChanged();
        InizioCommand.NotifyCanExecuteChanged();
    }

    /// <summary>La durata è cambiata: si allinea la maniglia senza riportare a zero
    /// la posizione (a differenza di Brano()).</summary>
    public void CambiaDurata(double durata)
    {
        Durata = Math.Max(1, durata);
        // The position is pulled back only if it now lies beyond the end. Otherwise it stays where
        // it is.
        if (_posizione > Durata)
        {
            Imposta(Durata);
        }

        OnPropertyChanged(nameof(TestoTempo));
    }

    /// <summary>La lingua è cambiata: si rifà il testo del bottone.</summary>
    public void LinguaCambiata() => OnPropertyChanged(nameof(TestoPlay));

    [RelayCommand(CanExecute = nameof(Disponibile))]
    private void PlayPausa()
    {
        if (_motore is null)
        {
            return;
        }

        if (_motore.Suona)
        {
            _motore.Pausa();
        }
        else
        {
            _motore.Play();
        }

        // The state is read back from the player rather than flipped here, so the button matches
        // what the player actually does.
        Suona = _motore.Suona;
    }

    [RelayCommand(CanExecute = nameof(Disponibile))]
    private void Inizio()
    {
        _motore?.Vai(0);
        Imposta(0);
    }

    /// <summary>Chiamato dal timer: fa avanzare la maniglia e, a brano finito,
    /// torna all'inizio.</summary>
    public void Tick()
    {
        if (_motore is null || !_haBrano)
        {
            return;
        }

        // When the player reports the end, it is sent back to 0 before its position is read. The
        // bar then shows the start.
        if (_motore.ConsumaFine())
        {
            _motore.Vai(0);
        }

        Suona = _motore.Suona;
        Imposta(_motore.PosizioneSecondi);
    }

    private void Imposta(double secondi)
    {
        // The flag stops the Posizione setter from seeking the player. The finally block clears it
        // even if a change handler throws.
        _dalTimer = true;
        try
        {
            Posizione = secondi;
        }
        finally
        {
            _dalTimer = false;
        }
    }

    public static string Formatta(double secondi)
    {
        // Negative seconds show as 0:00.
        var tempo = TimeSpan.FromSeconds(Math.Max(0, secondi));
        // Hours appear only from one hour up. For example, 3725 s gives "1:02:05" and 125 s gives
        // "2:05".
        return tempo.TotalHours >= 1
            ? tempo.ToString(@"h\:mm\:ss")
            : tempo.ToString(@"m\:ss");
    }
}
