using System.Threading;

namespace SELVIMEX.Core.Audio;

/// <summary>
/// Forma della curva di dissolvenza.
/// </summary>
public enum FormaDissolvenza
{
    /// <summary>Potenza costante.</summary>
    PotenzaCostante = 0,

    /// <summary>Lineare.</summary>
    Lineare = 1,

    /// <summary>Coseno.</summary>
    Coseno = 2,

    /// <summary>Lenta.</summary>
    Lenta = 3,

    /// <summary>Veloce.</summary>
    Veloce = 4
}

/// <summary>
/// Formato dei campioni nei file WAV.
/// </summary>
public enum FormatoWav
{
    /// <summary>PCM intero a 24 bit.</summary>
    Pcm24,

    /// <summary>PCM in virgola mobile a 32 bit.</summary>
    Float32
}

/// <summary>
/// Decodifica un file audio in WAV.
/// </summary>
public interface IDecodificatore
{
    /// <summary>Converte <paramref name="sorgente"/> in <paramref name="destinazione"/>.</summary>
    void Decodifica(string sorgente, string destinazione, CancellationToken annulla);
}
