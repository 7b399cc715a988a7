using System.Threading;
using SELVIMEX.Core.Effetti;

namespace SELVIMEX.Core.Audio;

/// <summary>
/// Un canale del mixer: volume, pan, muto, solo, catena di effetti e misura del picco.
/// </summary>
public sealed class CanaleMixer
{
    private CatenaVoce? _catena;

    internal ProfiloRumore? Profilo;

    internal float GuadagnoL, GuadagnoR;
    internal float Mandata;
    internal bool Avviato;
    private float _picco;

    public CanaleMixer(int canali)
    {
        Canali = canali;
        MandataDb = Mixer.SilenzioDb;
    }

    public int Canali { get; }
    public double VolumeDb { get; set; }
    public double Pan { get; set; }
    public bool Muto { get; set; }
    public bool Solo { get; set; }

    public bool Residuo { get; internal set; }

    public double MandataDb { get; set; }

    public CatenaVoce? Catena
    {
        // The effect chain can be swapped from another thread, so it is read and written with
        // volatile semantics.
        get => Volatile.Read(ref _catena);
        internal set => Volatile.Write(ref _catena, value);
    }

    public int Latenza => Catena?.Latenza ?? 0;

    /// <summary>Tiene il valore massimo; <see cref="LeggiPicco"/> lo legge e lo azzera.</summary>
    internal void Picco(float valore)
    {
        if (valore > Volatile.Read(ref _picco))
            Volatile.Write(ref _picco, valore);
    }

    /// <summary>
    /// The atomic exchange returns the maximum so far and clears it in a single step for the next
    /// reading.
    /// </summary>
    public float LeggiPicco() => Interlocked.Exchange(ref _picco, 0);
}
