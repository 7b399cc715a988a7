namespace SELVIMEX.Audio;

/// <summary>
/// Coda circolare di campioni fra il thread di lettura e l'uscita. Non è
/// thread-safe: il riproduttore la tocca solo tenendo il suo lock.
/// </summary>
internal sealed class Anello
{
    private readonly float[] _dati;
    private int _inizio;       // primo campione da leggere
    private int _conta;        // campioni in attesa di essere letti

    public Anello(int capacita) => _dati = new float[capacita];

    public int Capacita => _dati.Length;
    public int Disponibili => _conta;
    public int Spazio => _dati.Length - _conta;

    /// <summary>Accoda i campioni; chi chiama non ne passa più di <see cref="Spazio"/>.</summary>
    public void Scrivi(ReadOnlySpan<float> campioni)
    {
        int coda = (_inizio + _conta) % _dati.Length;
        // Up to the end of the array, then the rest wraps to the start.
        int primo = Math.Min(campioni.Length, _dati.Length - coda);
        campioni[..primo].CopyTo(_dati.AsSpan(coda));
        campioni[primo..].CopyTo(_dati);
        _conta += campioni.Length;
    }

    /// <summary>Toglie dalla coda tanti campioni quanti ne tiene la destinazione; chi chiama
    /// non ne chiede più di <see cref="Disponibili"/>.</summary>
    public void Leggi(Span<float> destinazione)
    {
        int primo = Math.Min(destinazione.Length, _dati.Length - _inizio);
        _dati.AsSpan(_inizio, primo).CopyTo(destinazione);
        _dati.AsSpan(0, destinazione.Length - primo).CopyTo(destinazione[primo..]);
        _inizio = (_inizio + destinazione.Length) % _dati.Length;
        _conta -= destinazione.Length;
    }

    /// <summary>Scarta tutto ciò che è in coda.</summary>
    public void Svuota()
    {
        _inizio = 0;
        _conta = 0;
    }
}
