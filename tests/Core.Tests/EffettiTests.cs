using SELVIMEX.Core.Audio;
using SELVIMEX.Core.Effetti;

namespace SELVIMEX.Tests;

public sealed class EffettiTests
{
    const int F = 48000;

    static float[] Seno(double hz, double secondi, float ampiezza = 0.5f) =>
        [.. Enumerable.Range(0, (int)(F * secondi)).Select(i => ampiezza * MathF.Sin((float)(2 * Math.PI * hz * i / F)))];

    // Livello in dB della seconda metà, dopo il transitorio.
    static double Db(ReadOnlySpan<float> x)
    {
        double s = 0;
        var coda = x[(x.Length / 2)..];
        foreach (var v in coda) s += v * v;
        return 10 * Math.Log10(s / coda.Length);
    }

    [Theory]
    [InlineData(true, 10000)]
    [InlineData(false, 100)]
    public void IlFiltroPerdeTreDbAlTaglioEQuarantaUnaDecadeOltre(bool passaBasso, double fermo)
    {
        double Guadagno(double hz)
        {
            var b = new Biquad();
            if (passaBasso) b.LowPass(F, 1000, Math.Sqrt(0.5)); else b.HighPass(F, 1000, Math.Sqrt(0.5));
            var x = Seno(hz, 0.5);
            double prima = Db(x);
            b.Process(x);
            return Db(x) - prima;
        }
        Assert.InRange(Guadagno(1000), -3.2, -2.8);
        // Quaranta dB una decade oltre, un poco di più verso Nyquist.
        Assert.InRange(Guadagno(fermo), -46, -37);
    }

    [Fact]
    public void UnLaAMenoVentiDbfsSuDueCanaliMisuraMenoVentiLufs()
    {
        var mono = Seno(997, 3, 0.1f);
        var x = new float[mono.Length * 2];
        for (int i = 0; i < mono.Length; i++) x[2 * i] = x[2 * i + 1] = mono[i];
        var l = new Loudness(F, 2);
        l.Add(x);
        // Lo scaffale del cookbook a 1681,97 Hz dà a 1 kHz circa 0,25 dB meno di quello della norma;
        // senza scaffale si leggerebbero -20,7.
        Assert.InRange(l.Lufs()!.Value, -20.4, -19.8);
    }

    [Fact]
    public void NormalizeRiportaNeiLimitiERifaLePartiMancanti()
    {
        var s = new VoiceFxSettings
        {
            Eq = null!,
            Compressor = new() { Ratio = 50, ThresholdDb = double.NaN },
            AutoTune = new() { Voice = "tuba", Key = 15, CustomNotes = 0x1FFFF },
            Changer = new() { Character = null!, Semitones = -30 },
            Echo = new() { TimeMs = 5000 }
        }.Normalize();
        Assert.Equal((true, 80), (s.Eq.On, s.Eq.LowCutHz));
        Assert.Equal((20, -18), (s.Compressor.Ratio, s.Compressor.ThresholdDb));
        Assert.Equal(("any", 11, 0xFFF), (s.AutoTune.Voice, s.AutoTune.Key, s.AutoTune.CustomNotes));
        Assert.Equal(("none", -12), (s.Changer.Character, s.Changer.Semitones));
        // La linea dell'eco tiene 1,6 s.
        Assert.Equal(1500, s.Echo.TimeMs);
    }

    [Fact]
    public void UnaCopiaMutataNonEPiuLaStessa()
    {
        var s = PresetVoce.Trova("pop")!.Crea().Normalize();
        var c = s.Clone();
        Assert.True(c.SameAs(s));
        c.Eq.HighDb += 1;
        Assert.False(c.SameAs(s));
        Assert.Equal(3, s.Eq.HighDb);
    }

    // Il tono mono passa per la catena col preset; torna il canale sinistro.
    static float[] InCatena(string preset, float[] mono)
    {
        var catena = new CatenaVoce(F);
        catena.Imposta(new EffettiTraccia { Voce = PresetVoce.Trova(preset)!.Crea() }.Normalize());
        var stereo = new float[mono.Length * 2];
        for (int i = 0; i < mono.Length; i += 1024)
        {
            int n = Math.Min(1024, mono.Length - i);
            catena.Processa(mono.AsSpan(i, n), stereo.AsSpan(2 * i, 2 * n), 1, 1);
        }
        return [.. Enumerable.Range(0, mono.Length).Select(i => stereo[2 * i])];
    }

    [Fact]
    public void LoScoiattoloAlzaLaVoceDiOttoSemitoni()
    {
        // 200 Hz: la finestra di 30 ms dello spostatore ne tiene sei periodi esatti, così i grani si
        // saldano in fase e il tono puro esce alla sua altezza.
        var uscita = InCatena("squirrel", Seno(200, 1));
        var d = new PitchDetector(F);
        d.Process(uscita.AsSpan(F / 2));
        Assert.InRange(12 * Math.Log2(d.Frequency / 200), 7.8, 8.2);
    }

    [Fact]
    public void IlTelefonoTaglieIBassiETieneIlParlato()
    {
        // Confronto col preset senza effetti, perché gate, compressore ed equalizzatore toccano il livello.
        double Perdita(double hz) => Db(InCatena("none", Seno(hz, 1))) - Db(InCatena("telephone", Seno(hz, 1)));
        Assert.True(Perdita(100) - Perdita(1000) > 15, $"{Perdita(100)} {Perdita(1000)}");
    }
}
