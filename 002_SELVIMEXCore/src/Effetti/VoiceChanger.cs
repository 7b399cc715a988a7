namespace SELVIMEX.Core.Effetti;

/// <summary>
/// Cambio voce: la voce va più in alto o più in basso di semitoni e cent con uno spostatore a
/// finestra di 30 ms (la latenza che <see cref="CatenaVoce.LatenzaDi"/> mette in conto), poi prende
/// un carattere. Robot: modulazione ad anello a <see cref="ChangerSettings.RobotHz"/>; radio,
/// telefono, megafono, alieno e distorsione: banda stretta dai filtri e saturazione. L'intensità è
/// la parte del carattere nel segnale; senza spostamento lo spostatore non lavora.
/// </summary>
public sealed class VoiceChanger
{
    private readonly int _rate;
    private readonly PitchShifter _shifter;
    private readonly Audio.Biquad _passaAlto = new(), _campana = new(), _passaBasso = new();
    private double _ratio = 1;
    private bool _sposta, _anello, _filtra;
    private double _fase, _passo;
    private double _spinta = 1;
    private float _parte;

    public VoiceChanger(int sampleRate)
    {
        _rate = sampleRate;
        _shifter = new PitchShifter(sampleRate, 30);
    }

    public void Set(ChangerSettings s)
    {
        _sposta = s.Semitones != 0 || s.Cents != 0;
        _ratio = Math.Pow(2, (s.Semitones + s.Cents / 100.0) / 12);
        _passo = 2 * Math.PI * s.RobotHz / _rate;
        _parte = (float)(s.Intensity / 100);
        _anello = s.Character == "robot";
        // Banda (taglio basso, campana, taglio alto in Hz) e spinta della saturazione per carattere.
        (double basso, double centro, double q, double db, double alto, double spinta)? banda = s.Character switch
        {
            "radio" => (300, 1500, 1, 4, 5000, 2),
            "telephone" => (400, 1800, 1, 3, 3400, 2.5),
            "megaphone" => (600, 2000, 2, 8, 3000, 3),
            "alien" => (200, 3000, 6, 10, 8000, 2),
            "distortion" => (120, 1000, 0.7, 3, 6000, 8),
            _ => null
        };
        _filtra = banda is not null;
        if (banda is { } b)
        {
            _passaAlto.HighPass(_rate, b.basso, 0.7071);
            _campana.Peak(_rate, b.centro, b.q, b.db);
            _passaBasso.LowPass(_rate, b.alto, 0.7071);
            _spinta = b.spinta;
        }
    }

    public void Reset()
    {
        _shifter.Reset();
        _passaAlto.Reset();
        _campana.Reset();
        _passaBasso.Reset();
        _fase = 0;
    }

    public void Process(Span<float> mono)
    {
        // La saturazione tanh è divisa per la spinta: i segnali piccoli passano a guadagno uno, i
        // forti si schiacciano, e il volume resta vicino a quello della voce asciutta.
        double norma = 1 / _spinta;
        for (int i = 0; i < mono.Length; i++)
        {
            float x = _sposta ? _shifter.Process(mono[i], _ratio) : mono[i];
            float y = x;
            if (_anello)
            {
                y = x * (float)Math.Sin(_fase);
                _fase += _passo;
                if (_fase > 2 * Math.PI) _fase -= 2 * Math.PI;
            }
            else if (_filtra)
            {
                y = _passaBasso.Process(_campana.Process(_passaAlto.Process(x)));
                y = (float)(Math.Tanh(_spinta * y) * norma);
            }
            mono[i] = x + (y - x) * _parte;
        }
    }
}
