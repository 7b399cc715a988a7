using System;
using System.Linq;
using SELVIMEX.Core.Effetti;

namespace SELVIMEX.Core.Audio;

/// <summary>
/// Tetto che segue le creste del segnale e non solo il valore registrato su disco:
/// per misurarle stima anche le parti tra due campioni con quattro fasi di filtro.
/// Dei campioni usa solo il passato: il guadagno scende in anticipo grazie a un
/// breve ritardo e poi si rilassa col tempo di rilascio.
/// Alla fine dell'ascolto va resettato: guadagno, ritardo e storia del livello.
/// </summary>
public sealed class LimitatorePiccoVero
{
    /// <summary>La soglia predefinita, circa -0.3 dB.</summary>
    public const float SogliaDiSerie = 0.9661f;

    /// <summary>
    /// Anticipo con cui il guadagno comincia a scendere prima di un picco.
    /// </summary>
    public const double AnticipoSecondi = 0.0015;
    /// <summary>
    /// Twelve-tap history per channel; each channel array holds two copies so a contiguous
    /// 12-sample window can always be sliced without wrapping.
    /// </summary>
    private const int Lunghezza = TruePeak.Prese;
    private const int RitardoPicco = 6;

    private readonly int _canali;
    private readonly int _anticipo;
    private readonly float _soglia;
    private readonly float _rilascio;
    private readonly float[][] _storia;
    private readonly float[] _richiesti;
    private readonly float[] _inviluppi;
    private readonly float[] _linea;
    private int _pos, _posRichiesti, _posInviluppi, _posLinea;
    private float _inviluppo;
    private double _somma;

    /// <summary>Il guadagno corrente, tra 0 e 1.</summary>
    public float Guadagno { get; private set; } = 1;

    public LimitatorePiccoVero(int frequenza, int canali = 2,
        float soglia = SogliaDiSerie, double rilascioMs = 150)
    {
        _canali = Math.Max(1, canali);
        _soglia = soglia;
        // One-pole release coefficient: at 48 kHz and 150 ms it is exp(-1/7200), about 0.99986 per
        // frame.
        _rilascio = (float)Math.Exp(-1000.0 / (rilascioMs * frequenza));
        // 1.5 ms look-ahead: 72 frames at 48 kHz, never less than 1.
        _anticipo = Math.Max(1, (int)Math.Round(AnticipoSecondi * frequenza));
        // Total delay is the filter's centre delay plus the look-ahead minus one, so the averaged
        // gain lines up with the peak it was computed for; at 48 kHz this is 77 frames.
        Latenza = RitardoPicco + _anticipo - 1;
        _storia = Enumerable.Range(0, _canali)
            .Select(_ => new float[Lunghezza * 2]).ToArray();
        _richiesti = new float[_anticipo + 1];
        _inviluppi = new float[_anticipo];
        _linea = new float[Latenza * _canali];
        Reset();
    }

    /// <summary>Il ritardo, in campioni per canale, introdotto da Process.</summary>
    public int Latenza { get; }

    /// <summary>Limita i campioni e avanza; in uscita campioni di <see cref="Latenza"/> campioni prima.</summary>
    public void Process(Span<float> campioni)
    {
        int canali = _canali;
        var filtri = TruePeak.Fasi;
        for (int i = 0; i + canali <= campioni.Length; i += canali)
        {
            _pos = (_pos + 1) % Lunghezza;

            // Nelle quattro fasi di ciascun canale (già allineati al centro di _storia).
            float richiesto = 0;
            for (int ch = 0; ch < canali; ch++)
            {
                float valore = campioni[i + ch];
                // NaN or infinity would poison the level history, so they count as silence for
                // peak detection (the original value still goes through the delay line).
                if (!float.IsFinite(valore))
                    valore = 0;
                float[] storia = _storia[ch];
                // Writing both halves keeps the window at _pos+1 contiguous after the wrap.
                storia[_pos] = storia[_pos + Lunghezza] = valore;
                ReadOnlySpan<float> storico = storia.AsSpan(_pos + 1, Lunghezza);
                // The delayed sample itself is phase 0; the loop below adds only phases 1 to 3.
                float sonda = Math.Abs(storico[Lunghezza / 2 - 1]);
                if (sonda > richiesto)
                    richiesto = sonda;
                for (int f = 1; f < TruePeak.Fattore; f++)
                {
                    float sum = 0;
                    var fase = filtri[f];
                    for (int k = 0; k < Lunghezza; k++)
                        sum += storico[k] * fase[k];
                    sum = Math.Abs(sum);
                    if (sum > richiesto)
                        richiesto = sum;
                }
            }
            // Gain needed to bring this peak down to the threshold, e.g. a peak of 1.2 with
            // threshold 0.9661 asks for about 0.805.
            _richiesti[_posRichiesti] = richiesto > _soglia ? _soglia / richiesto : 1;
            _posRichiesti = (_posRichiesti + 1) % _richiesti.Length;

            // Il minimo dei guadagni richiesti nelle ultime posizioni;
            // l'inviluppo si rilassa col tempo di rilascio.
            float taglio = 1;
            foreach (float r in _richiesti)
                if (r < taglio)
                    taglio = r;
            // The envelope falls instantly to the smallest requested gain but rises back to 1 only
            // at the release rate.
            float rilasciato = 1 - ((1 - _inviluppo) * _rilascio);
            _inviluppo = Math.Min(taglio, rilasciato);
            // Running sum over the last _anticipo envelope values; the moving average ramps the
            // gain down smoothly over the look-ahead instead of stepping.
            _somma += _inviluppo - _inviluppi[_posInviluppi];
            _inviluppi[_posInviluppi] = _inviluppo;
            _posInviluppi = (_posInviluppi + 1) % _anticipo;
            float guadagno = (float)Math.Min(1, _somma / _anticipo);
            Guadagno = guadagno;

            int attuale = _posLinea * canali;
            for (int ch = 0; ch < canali; ch++)
            {
                float uscito = _linea[attuale + ch];
                // The delay line hands out the sample from Latenza frames ago and keeps the new
                // input unprocessed.
                _linea[attuale + ch] = campioni[i + ch];
                campioni[i + ch] = uscito * guadagno;
            }
            _posLinea = (_posLinea + 1) % Latenza;
        }
    }

    /// <summary>Da chiamare a ogni nuovo ascolto.</summary>
    public void Reset()
    {
        foreach (var storia in _storia)
            Array.Clear(storia);
        Array.Fill(_richiesti, 1f);
        Array.Fill(_inviluppi, 1f);
        Array.Clear(_linea);
        // The sum starts at _anticipo because every slot of _inviluppi is 1, which gives a
        // starting gain of 1.
        _somma = _anticipo;
        _inviluppo = 1;
        Guadagno = 1;
        _pos = _posRichiesti = _posInviluppi = _posLinea = 0;
    }
}
