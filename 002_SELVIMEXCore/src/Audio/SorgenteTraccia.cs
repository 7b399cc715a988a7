using System;

namespace SELVIMEX.Core.Audio;

/// <summary>
/// Una traccia come la vedono il mixer e l'esportazione: alla frequenza del
/// motore, con il ricampionamento lineare applicato se il WAV è a un'altra
/// frequenza, e restituisce frame di <i>guadagno unitario</i> — clip, pan e
/// automazione si applicano sopra.
/// </summary>
public sealed class SorgenteTraccia : IDisposable
{
    const int Blocco = 4096;

    readonly LettoreWav _wav;
    readonly int _da, _a;

    readonly float[] _grezzo;
    float[] _in;
    long _inizio;          // primo frame alla frequenza d'origine in _in
    int _validi;           // frame validi in _in a partire da _inizio
    long _posizione;       // prossimo frame da restituire

    public SorgenteTraccia(LettoreWav wav, int frequenza)
    {
        _wav = wav;
        _da = wav.Frequenza;
        _a = frequenza;
        Canali = Math.Min(2, wav.Canali);
        _grezzo = new float[Blocco * wav.Canali];
        // _in holds up to Blocco fresh frames plus frames carried over from the previous block, so
        // Riempi can keep the pair it still needs for interpolation.
        _in = new float[(Blocco + 2) * Canali];
        // Output length rounded up: 10 source frames at 44100 read at 48000 give
        // ceil(480000/44100) = 11 frames.
        Frame = (_wav.Frame * _a + _da - 1) / _da;
    }

    public SorgenteTraccia(string percorso, int frequenza) : this(new LettoreWav(percorso), frequenza) { }

    public int Canali { get; }
    public int Frequenza => _a;
    public long Frame { get; }
    public long Posizione => _posizione;

    public void Vai(long frame)
    {
        _posizione = Math.Clamp(frame, 0, Frame);
        // Maps the engine frame back to the source frame at or before it, e.g. frame 48000 at
        // 48000 from 44100 gives 44100.
        _inizio = _posizione * _da / _a;
        // Empties the buffer so the next read refills it from the new position.
        _validi = 0;
        _wav.Vai(_inizio);
    }

    /// <summary>Frame di guadagno unitario; meno del previsto a fine file.</summary>
    public int Leggi(Span<float> destinazione)
    {
        int n = destinazione.Length / Canali;
        if (_da == _a)
        {
            // Same rate: frames pass through, with the destination trimmed to whole frames.
            int l = LeggiDiretto(destinazione[..(n * Canali)]);
            _posizione += l;
            return l;
        }

        int C = Canali;
        for (int j = 0; j < n; j++)
        {
            if (_posizione >= Frame) return j;
            // Source position i plus fraction f, e.g. _posizione = 1 at 44100→48000 gives i = 0, f =
            // 44100/48000.
            long scalato = _posizione * _da, i = scalato / _a;
            float f = (float)(scalato % _a) / _a;
            // Refills when frame i+1 is not buffered; if nothing at all can be read, the output
            // stops short at j frames.
            if (i + 1 >= _inizio + _validi && !Riempi(i)) return j;
            int b = (int)(i - _inizio) * C;
            // At end of file there is no i+1, so the last frame is held instead of interpolated.
            bool ultimo = i + 1 >= _inizio + _validi; // l'ultimo frame del file
            for (int c = 0; c < C; c++)
            {
                float a = _in[b + c], d = ultimo ? a : _in[b + C + c];
                destinazione[j * C + c] = a + (d - a) * f;
            }
            _posizione++;
        }
        return n;
    }

    bool Riempi(long idx)
    {
        int C = Canali;
        // Frames from idx onward that are still buffered are moved to the front rather than read
        // again.
        int tenuti = (int)Math.Max(0, _inizio + _validi - idx);
        if (tenuti > 0)
            Array.Copy(_in, (int)(idx - _inizio) * C, _in, 0, tenuti * C);
        else if (_wav.Posizione != idx) _wav.Vai(idx);

        _inizio = idx;
        _validi = tenuti;
        int g = LeggiDiretto(_in.AsSpan(_validi * C, Blocco * C));
        _validi += g;
        return _validi > 0;
    }

    int LeggiDiretto(Span<float> d)
    {
        int c = _wav.Canali;
        // When the file has at most two channels nothing is dropped and it reads straight through.
        if (c == Canali) return _wav.Leggi(d);

        int t = 0, n = d.Length / Canali;
        while (t < n)
        {
            int l = _wav.Leggi(_grezzo.AsSpan(0, Math.Min(Blocco, n - t) * c));
            if (l == 0) break;
            for (int i = 0; i < l; i++)
                for (int j = 0; j < Canali; j++)
                    d[(t + i) * Canali + j] = _grezzo[i * c + j];
            t += l;
        }
        return t;
    }

    public void Dispose() => _wav.Dispose();
}
