namespace SELVIMEX.Core.Effetti;

/// <summary>
/// Perfil espectral del soroll (mitjana de potència per bin), amb la freqüència
/// de mostreig i la mida de FFT amb què s'ha obtingut.
/// </summary>
public sealed record ProfiloRumore(int Frequenza, int Dimensione, float[] Potenza)
{
    /// <summary>
    /// Potència del soroll al Hz demanat, interpolada linealment sobre la
    /// graella pròpia del perfil i normalitzada a <paramref name="dimensione"/>.
    /// </summary>
    public float PotenzaA(double hz, int dimensione)
    {
        // Fractional bin on the profile's own grid.
        var bin = hz * Dimensione / Frequenza;
        var inferior = Math.Clamp((int)bin, 0, Potenza.Length - 1);
        var superior = Math.Min(inferior + 1, Potenza.Length - 1);
        // Frequencies beyond the profile's last bin reuse that bin.
        var fraccio = (float)Math.Clamp(bin - inferior, 0, 1);
        // Unnormalised FFT power of noise grows with the FFT size. A profile taken at 1024 points
        // and used at 2048 is therefore doubled.
        return (Potenza[inferior] + fraccio * (Potenza[superior] - Potenza[inferior])) * dimensione / Dimensione;
    }
}

/// <summary>
/// Reducció de soroll mitjançant Wiener espectral amb OLA, solapament del 75%
/// i FFT pròpia. El guany es deriva de la SNR a posteriori i de la SNR a priori
/// (decisió dirigida), amb un límit de reducció màxima.
/// </summary>
public sealed class RiduzioneRumore
{
    private const float Alfa = 0.98f;     // pes de la decisió dirigida
    private const float MassimoDb = 24;   // reducció màxima

    private readonly int _frequenza;
    private readonly Fft _fft;
    private readonly float[] _finestra;
    private readonly int _n;
    private readonly int _salto;
    private readonly float[] _ingresso;
    private readonly float[] _accumulo;
    private readonly float[] _re, _im;
    private readonly float[] _rumore;
    private readonly float[] _guadagno;
    private readonly float[] _potenzaPrima;
    private readonly float[] _liscio;
    private readonly float[] _coda;
    private long _scritti;
    private long _letti;
    private int _conta;
    private bool _haProfilo;
    private float _minimo = 1;

    public RiduzioneRumore(int frequenza)
    {
        _frequenza = frequenza;
        _n = Fft.DimensionePer(frequenza);
        // A hop of a quarter frame gives the 75% overlap the OLA scaling relies on.
        _salto = _n / 4;
        _fft = new Fft(_n);
        _finestra = Fft.RadiceHann(_n);
        _ingresso = new float[_n];
        _accumulo = new float[_n];
        _re = new float[_n];
        _im = new float[_n];
        var bins = _n / 2 + 1;
        _rumore = new float[bins];
        _guadagno = new float[bins];
        _potenzaPrima = new float[bins];
        _liscio = new float[bins];
        _coda = new float[2 * _n];
        Reset();
    }

    /// <summary>Latència absoluta d'aquest efecte: exactament n − 1.</summary>
    public int Latenza => _n - 1;

    /// <summary>Quan és cert, sona només el que s'ha esborrat.</summary>
    public bool Residuo { get; set; }

    /// <summary>Latència que tindria amb aquest sample rate.</summary>
    public static int LatenzaPer(int frequenza) => Fft.DimensionePer(frequenza) - 1;

    /// <summary>
    /// <paramref name="quantita"/> = 0..100: extirpa fins a 24 dB de soroll.
    /// <paramref name="profilo"/> nul desactiva la reducció.
    /// </summary>
    public void Imposta(double quantita, ProfiloRumore? profilo)
    {
        // Gain floor: quantita 100 gives 10^(−24/20) ≈ 0.063, 50 gives ≈ 0.251, and 0 gives 1 (the
        // profile is also ignored then).
        _minimo = (float)Math.Pow(10, -MassimoDb * Math.Clamp(quantita, 0, 100) / 100 / 20);
        _haProfilo = profilo != null && quantita > 0;
        for (var k = 0; k < _rumore.Length; k++)
            _rumore[k] = profilo == null ? 0 : Math.Max(1e-20f, profilo.PotenzaA(k * (double)_frequenza / _n, _n));
    }

    public void Reset()
    {
        Array.Clear(_ingresso);
        Array.Clear(_accumulo);
        Array.Clear(_coda);
        Array.Fill(_guadagno, 1);
        Array.Clear(_potenzaPrima);
        _conta = 0;
        _letti = 0;
        // Output at sample t is input at t − (n − 1). The first block is written from index hop −
        // 1, which is where the read index stands when it is produced. With n = 1024: hop 256,
        // index 255.
        _scritti = _salto - 1; // el primer bloc surt just darrere la latència
    }

    /// <summary>Processa blocs mono amb <see cref="Latenza"/> mostres de retard absolut.</summary>
    public void Process(Span<float> x)
    {
        var n = _n;
        for (var i = 0; i < x.Length; i++)
        {
            // New samples fill the last hop of the frame; after each block the frame shifts left
            // by one hop.
            _ingresso[_conta + n - _salto] = x[i];
            if (++_conta == _salto)
            {
                _conta = 0;
                Blocco();
                Array.Copy(_ingresso, _salto, _ingresso, 0, n - _salto);
            }
            x[i] = _coda[_letti % _coda.Length];
            _letti++;
        }
    }

    private void Blocco()
    {
        var n = _n;
        for (var i = 0; i < n; i++)
        {
            _re[i] = _ingresso[i] * _finestra[i];
            _im[i] = 0;
        }

        if (_haProfilo)
        {
            _fft.Trasforma(_re, _im, false);
            var bins = n / 2 + 1;
            for (var k = 0; k < bins; k++)
            {
                var potencia = _re[k] * _re[k] + _im[k] * _im[k];
                var rumore = _rumore[k];
                // A-posteriori SNR of this frame.
                var posteriori = potencia / rumore;
                // Decision-directed a-priori SNR: 98% from the previous frame's cleaned power
                // (gain² · power), 2% from this frame's excess over the noise.
                var priori = Alfa * _guadagno[k] * _guadagno[k] * _potenzaPrima[k] / rumore
                           + (1 - Alfa) * Math.Max(posteriori - 1, 0);
                // Wiener gain ξ/(1+ξ); for example ξ = 1 gives 0.5. The result never goes below
                // _minimo.
                var guadagno = priori / (1 + priori);
                _liscio[k] = Math.Max(_minimo, guadagno);
                // Stores the raw power; the next frame applies its smoothed gain to it.
                _potenzaPrima[k] = potencia;
            }

            // Suavitzat lleu en freqüència (un bin a cada costat).
            for (var k = 0; k < bins; k++)
            {
                var esquerra = _liscio[Math.Max(0, k - 1)];
                var centre = _liscio[k];
                var dreta = _liscio[Math.Min(bins - 1, k + 1)];
                _guadagno[k] = 0.25f * esquerra + 0.5f * centre + 0.25f * dreta;
            }

            var residu = Residuo;
            for (var k = 0; k < bins; k++)
            {
                // In residual mode the complement 1 − g is kept, so only what was removed is
                // heard.
                var factor = residu ? 1 - _guadagno[k] : _guadagno[k];
                _re[k] *= factor;
                _im[k] *= factor;
                // Mirror bins get the same factor so the spectrum stays conjugate-symmetric and
                // the inverse is real. DC and n/2 have no mirror.
                if (k > 0 && k < n / 2)
                {
                    _re[n - k] *= factor;
                    _im[n - k] *= factor;
                }
            }
            _fft.Trasforma(_re, _im, true);
        }
        else if (Residuo)
        {
            // Nothing is removed without a profile, so the residual is silence.
            Array.Clear(_re);
        }

        // OLA: amb solapament del 75% la finestra al quadrat suma 2; d'aquí el 0,5.
        for (var i = 0; i < n; i++)
            _accumulo[i] += _re[i] * _finestra[i] * 0.5f;
        for (var i = 0; i < _salto; i++)
            _coda[(_scritti + i) % _coda.Length] = _accumulo[i];
        _scritti += _salto;

        // Avança la finestra d'OLA i buida la cua que ja ha sortit.
        Array.Copy(_accumulo, _salto, _accumulo, 0, n - _salto);
        // The freed tail must be zero before the next block adds into it.
        Array.Clear(_accumulo, n - _salto, _salto);
    }
}
