using SELVIMEX.Audio;
using SELVIMEX.Core.Audio;

namespace SELVIMEX.Tests;

public sealed class Mp3Tests : IDisposable
{
    const int F = 44100;
    readonly string _dir = Directory.CreateTempSubdirectory("lanvilix-mp3").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // Un secondo di La a 440 Hz, stereo.
    string Tono()
    {
        var percorso = Path.Combine(_dir, "mix.wav");
        var x = new float[F * 2];
        for (int i = 0; i < F; i++)
            x[2 * i] = x[2 * i + 1] = 0.5f * MathF.Sin(2 * MathF.PI * 440 * i / F);
        using (var w = new ScrittoreWav(percorso, F, 2)) w.Scrivi(x);
        return percorso;
    }

    [Fact]
    public void IlMp3SiRileggeConLaStessaDurataEAltezza()
    {
        string mp3 = Path.Combine(_dir, "mix.mp3"), riletto = Path.Combine(_dir, "riletto.wav");
        Codificatori.Mp3(Tono(), mp3);
        new DecodificatoreLibero().Decodifica(mp3, riletto, default);

        using var r = new LettoreWav(riletto);
        Assert.Equal((2, F), (r.Canali, r.Frequenza));
        // Lo stesso numero di frame: il tag di LAME dice ritardo e riempimento da togliere.
        Assert.Equal(F, r.Frame);
        var x = new float[r.Frame * 2];
        r.Leggi(x);
        // Passaggi per lo zero in salita nel mezzo secondo centrale: 220 per un La.
        int salite = 0;
        for (int i = F / 4; i < F * 3 / 4; i++)
            if (x[2 * i - 2] < 0 && x[2 * i] >= 0) salite++;
        Assert.InRange(salite, 218, 222);
    }

    [Fact]
    public void LaCodificaAnnullataSiFermaSenzaLasciareFile()
    {
        var wav = Tono();
        using var annulla = new CancellationTokenSource();
        annulla.Cancel();

        Assert.Throws<OperationCanceledException>(() => Codificatori.Mp3(wav, Path.Combine(_dir, "mix.mp3"), annulla.Token));
        Assert.Empty(Directory.GetFiles(_dir, "*.mp3"));
    }
}
