namespace SELVIMEX.Audio;

/// <summary>
/// Riempie <paramref name="stereo"/> (campioni stereo intercalati) con i campioni del prossimo
/// pacchetto. Viene chiamato dal thread del motore di uscita, in tempo reale: non deve
/// attendere, allocare a ripetizione, né fare grafica.
/// </summary>
public delegate void RiempiAudio(Span<float> stereo);

/// <summary>Una porta di uscita audio.</summary>
public interface IUscitaAudio : IDisposable
{
    /// <summary>La frequenza di campionatura della porta, in campioni al secondo.</summary>
    int SampleRate { get; }

    /// <summary>
    /// La latenza effettiva della porta, in secondi — lo scarto atteso fra il dato chiesto
    /// ed il suo ascolto. Vale per la durata della porta, non ha ritocchi successivi.
    /// </summary>
    double Latenza { get; }

    /// <summary>Fa partire l’uscita, chiamando di continuo <paramref name="riempi"/>.</summary>
    void Avvia(RiempiAudio riempi);
}
