using System.Diagnostics;
using SELVIMEX.Audio;
using SELVIMEX.Core.Audio;

namespace SELVIMEX.Tests;

public sealed class RiproduttoreTests : IDisposable
{
    const int F = 48000;
    readonly string _dir = Directory.CreateTempSubdirectory("lanvilix-audio").FullName;
    readonly UscitaDiProva _uscita = new(F);
    readonly Riproduttore _r;

    public RiproduttoreTests()
    {
        _r = new Riproduttore(_uscita);
        _r.Avvia();
    }

    public void Dispose()
    {
        _r.Dispose();
        Directory.Delete(_dir, true);
    }

    // Il valore dice il frame: dall'uscita si legge dove si è.
    static float Rampa(int i) => i / 100_000f;

    // Un secondo e mezzo di WAV float, più di quanto tiene un anello; f(frame, canale).
    string Wav(string nome, int canali, Func<int, int, float> f)
    {
        var percorso = Path.Combine(_dir, nome);
        var x = new float[F * 3 / 2 * canali];
        for (int i = 0; i < F * 3 / 2; i++)
            for (int c = 0; c < canali; c++) x[i * canali + c] = f(i, c);
        using (var w = new ScrittoreWav(percorso, F, canali, FormatoWav.Float32)) w.Scrivi(x);
        return percorso;
    }

    void Suona(params string[] wav)
    {
        var mixer = _r.Carica(wav, out var errori);
        Assert.Empty(errori);
        // Il limitatore ritarda il mix di qualche frame: senza, l'uscita è la somma esatta.
        mixer.Limitatore = false;
        _r.Play();
    }

    // Aspetta che il thread di lettura abbia riempito gli anelli, poi tira.
    float[] Tira(int frame)
    {
        var t = Stopwatch.StartNew();
        while (!_r.Pronto)
        {
            Assert.True(t.ElapsedMilliseconds < 5000, "Gli anelli non si riempiono.");
            Thread.Sleep(2);
        }
        return _uscita.Tira(frame);
    }

    static void Uguale(float[] stereo, Func<int, float> sinistro, Func<int, float> destro)
    {
        for (int k = 0; k < stereo.Length / 2; k++)
        {
            Assert.Equal(sinistro(k), stereo[2 * k], 1e-6f);
            Assert.Equal(destro(k), stereo[2 * k + 1], 1e-6f);
        }
    }

    [Fact]
    public void DueTracceSuonanoLaLoroSomma()
    {
        // Un progetto vuoto si carica: nessuna traccia, nessuna durata.
        _r.Carica([], out _);
        Assert.Equal(0, _r.DurataSecondi);
        Suona(Wav("voce.wav", 1, (i, _) => Rampa(i)),
              Wav("base.wav", 2, (i, c) => c == 0 ? 0.25f : -0.1f * MathF.Sin(i * 0.01f)));

        // Tutto il brano a pezzi: gli anelli fanno più di un giro.
        for (int da = 0; da < F * 3 / 2; da += 9000)
            Uguale(Tira(9000), k => Rampa(da + k) + 0.25f, k => Rampa(da + k) - 0.1f * MathF.Sin((da + k) * 0.01f));
    }

    [Fact]
    public void VaiArrivaDoveChiesto()
    {
        Suona(Wav("voce.wav", 1, (i, _) => Rampa(i)));
        Tira(1000);

        _r.Vai(0.5);
        Uguale(Tira(1000), k => Rampa(24_000 + k), k => Rampa(24_000 + k));
    }

    [Fact]
    public void RipetiTornaAllInizioDelGiro()
    {
        Suona(Wav("voce.wav", 1, (i, _) => Rampa(i)));
        _r.Ripeti(0.1, 0.2);
        _r.Vai(0.15);

        // 7200..9599, poi di nuovo da 4800.
        Func<int, float> atteso = k => Rampa(k < 2400 ? 7200 + k : 4800 + k - 2400);
        Uguale(Tira(4800), atteso, atteso);
    }

    [Fact]
    public void SostituisciFaSentireIlNuovoFileAllaStessaPosizione()
    {
        Suona(Wav("voce.wav", 1, (i, _) => Rampa(i)), Wav("muta.wav", 1, (_, _) => 0f));
        var pulita = Wav("pulita.wav", 1, (_, _) => 0.5f);
        _r.Vai(0.3);
        Tira(1000);

        // Una traccia che il brano non ha: non cambia nulla.
        _r.Sostituisci(2, pulita, null);
        Uguale(Tira(1000), k => Rampa(15_400 + k), k => Rampa(15_400 + k));

        _r.Sostituisci(1, pulita, null);
        Uguale(Tira(1000), k => Rampa(16_400 + k) + 0.5f, k => Rampa(16_400 + k) + 0.5f);
        Assert.True(_r.Suona);
    }
}
