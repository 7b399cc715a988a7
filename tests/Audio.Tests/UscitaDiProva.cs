using SELVIMEX.Audio;

namespace SELVIMEX.Tests;

/// <summary>
/// Un'uscita senza dispositivo: il callback del riproduttore si chiama solo quando il test
/// tira dei campioni con <see cref="Tira"/>.
/// </summary>
public sealed class UscitaDiProva(int sampleRate = 48000) : IUscitaAudio
{
    private RiempiAudio? _riempi;

    public int SampleRate => sampleRate;
    public double Latenza => 0;

    public void Avvia(RiempiAudio riempi) => _riempi = riempi;

    /// <summary>Chiede al callback <paramref name="frame"/> frame stereo intercalati.</summary>
    public float[] Tira(int frame)
    {
        var stereo = new float[frame * 2];
        (_riempi ?? throw new InvalidOperationException("Uscita non avviata."))(stereo);
        return stereo;
    }

    public void Dispose() => _riempi = null;
}
