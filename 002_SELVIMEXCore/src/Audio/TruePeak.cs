using System;
using System.Linq;

namespace SELVIMEX.Core.Audio;

/// <summary>
/// True peak approssimato: rivelatore di massimo sui campioni sovracampionati.
/// Interpola nel tempo con un banco di 4 filtri FIR fasali da 12 prese e tiene
/// il massimo assoluto.
/// </summary>
public sealed class TruePeak
{
    internal const int Fattore = 4, Prese = 12;
    // Le fasi: sinc finestrato (Hann) da 12 prese, ritardato di p/4 di campione
    // e normalizzato a guadagno unitario in continua.
    internal static readonly float[][] Fasi = CreaFasi();

    readonly int _canali;
    readonly float[][] _storia;
    int _pos;

    public TruePeak(int canali)
    {
        _canali = Math.Max(1, canali);
        // Each ring is doubled so a window of Prese contiguous samples can always be sliced
        // without wrapping.
        _storia = Enumerable.Range(0, _canali).Select(_ => new float[2 * Prese]).ToArray();
    }

    /// <summary>Massimo approssimato (sovracampionato) sui campioni letti fin qui.</summary>
    public float Massimo { get; private set; }

    /// <summary>Massimo sui campioni grezzi.</summary>
    public float MassimoCampioni { get; private set; }

    /// <summary>Aggiunge campioni interleavati al rivelatore.</summary>
    public void Aggiungi(ReadOnlySpan<float> campioni)
    {
        for (int f = 0; f + _canali <= campioni.Length; f += _canali)
        {
            // The write position advances once per frame, shared by all channels.
            _pos = (_pos + 1) % Prese;
            for (int c = 0; c < _canali; c++)
            {
                float x = campioni[f + c];
                // NaN and infinity count as silence so they cannot poison the maximum or the filter
                // history, and the ring still moves on with the other channels.
                if (!float.IsFinite(x)) x = 0;
                var ring = _storia[c];
                // Written at both copies so the span starting at _pos+1 always holds the last
                // Prese samples, oldest first.
                ring[_pos] = ring[_pos + Prese] = x;
                float a = Math.Abs(x);
                if (a > MassimoCampioni) MassimoCampioni = a;
                if (a > Massimo) Massimo = a;

                // Before Prese frames have been added the window still contains initial zeros, so
                // the first interpolated values are underestimated.
                var finestra = ring.AsSpan(_pos + 1, Prese);
                // Phase 0 is the sample itself, already counted above; only phases 1 to 3 add
                // intermediate points.
                for (int p = 1; p < Fattore; p++)
                {
                    float s = 0;
                    var fase = Fasi[p];
                    for (int k = 0; k < Prese; k++) s += finestra[k] * fase[k];
                    s = Math.Abs(s);
                    if (s > Massimo) Massimo = s;
                }
            }
        }
    }

    static float[][] CreaFasi()
    {
        var output = new float[Fattore][];
        for (int p = 0; p < Fattore; p++)
        {
            var raw = new double[Prese];
            // The centre sits between taps 5 and 6, shifted by p/4 of a sample for phase p.
            double centro = (Prese / 2 - 1) + p / (double)Fattore;
            for (int k = 0; k < Prese; k++)
            {
                double n = k - centro;
                double sinc = Math.Abs(n) < 1e-12 ? 1 : Math.Sin(Math.PI * n) / (Math.PI * n);
                // The Hann window reaches zero at ±6 samples from the centre, half the tap count.
                double window = 0.5 * (1 + Math.Cos(Math.PI * n / (Prese / 2.0)));
                raw[k] = sinc * window;
            }
            // Dividing by the sum gives each phase unit gain on a constant signal.
            double somma = raw.Sum();
            output[p] = raw.Select(v => (float)(v / somma)).ToArray();
        }
        return output;
    }
}
