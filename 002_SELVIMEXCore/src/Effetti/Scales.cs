namespace SELVIMEX.Core.Effetti;

/// <summary>
/// Escales musicals com a màscares de notes, per a la correcció d'afinació
/// i l'harmonia.
/// </summary>
public static class Scales
{
    public const string Chromatic = "chromatic";
    public const string Major = "major";
    public const string Minor = "minor";
    public const string HarmonicMinor = "harmonic-minor";
    public const string PentatonicMajor = "pentatonic-major";
    public const string PentatonicMinor = "pentatonic-minor";
    public const string Blues = "blues";
    public const string Dorian = "dorian";
    public const string Mixolydian = "mixolydian";
    public const string Custom = "custom";

    /// <summary>Màscara amb les dotze notes cromàtiques activades.</summary>
    public const int AllNotes = 0xFFF;

    private static readonly Dictionary<string, int[]> Intervals = new()
    {
        [Chromatic] = new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 },
        [Major] = new[] { 0, 2, 4, 5, 7, 9, 11 },
        [Minor] = new[] { 0, 2, 3, 5, 7, 8, 10 },
        [HarmonicMinor] = new[] { 0, 2, 3, 5, 7, 8, 11 },
        [PentatonicMajor] = new[] { 0, 2, 4, 7, 9 },
        [PentatonicMinor] = new[] { 0, 3, 5, 7, 10 },
        [Blues] = new[] { 0, 3, 5, 6, 7, 10 },
        [Dorian] = new[] { 0, 2, 3, 5, 7, 9, 10 },
        [Mixolydian] = new[] { 0, 2, 4, 5, 7, 9, 10 },
    };

    public static readonly IReadOnlyList<string> All =
    [
        Chromatic, Major, Minor, HarmonicMinor, PentatonicMajor, PentatonicMinor,
        Blues, Dorian, Mixolydian, Custom,
    ];

    /// <summary>
    /// Màscara de l'escala donada la tònica (0-11) i un bitmask personalitzable per a l'escala <i>custom</i>.
    /// </summary>
    public static int Mask(string scale, int key, int customNotes)
    {
        // Bits above the twelve pitch classes are dropped.
        if (scale == Custom) return customNotes & AllNotes;
        // Unknown scale names fall back to chromatic.
        if (!Intervals.TryGetValue(scale, out var intervals))
            intervals = Intervals[Chromatic];
        var mask = 0;
        foreach (var interval in intervals)
            mask |= 1 << Mod12(key + interval);
        return mask;
    }

    /// <summary>Gira la màscara <paramref name="semitones"/> semitons.</summary>
    public static int Rotate(int mask, int semitones)
    {
        var result = 0;
        // Bits above 11 in the input are ignored.
        for (var note = 0; note < 12; note++)
            if ((mask & (1 << note)) != 0)
                result |= 1 << Mod12(note + semitones);
        return result;
    }

    public static bool Contains(int mask, int note) => (mask & (1 << Mod12(note))) != 0;

    /// <summary>La nota de l'escala més propera (en semitons) a <paramref name="midi"/>.</summary>
    public static int Nearest(double midi, int mask)
    {
        // An empty mask means no correction beyond rounding.
        if ((mask & AllNotes) == 0)
            return (int)Math.Round(midi);

        // By radius 6 the candidates span 13 consecutive notes, so every pitch class has been
        // tried. For an integer midi, radius 0 tests the note itself.
        for (var radius = 0; radius <= 6; radius++)
        {
            var below = (int)Math.Floor(midi) - radius;
            var above = (int)Math.Ceiling(midi) + radius;
            var inBelow = Contains(mask, below);
            var inAbove = Contains(mask, above);
            if (inBelow && inAbove)
                return midi - below <= above - midi ? below : above;
            if (inBelow) return below;
            if (inAbove) return above;
        }

        return (int)Math.Round(midi);
    }

    /// <summary>
    /// En <i>harmony mode</i>, porta una nota de fora de l'escala a la nota de l'escala més propera,
    /// cercant primer en direcció a la veu principal (cap amunt si està per davall, cap avall si està per damunt).
    /// </summary>
    public static int Harmony(int note, int voice, int mask)
    {
        if ((mask & AllNotes) == 0 || Contains(mask, note))
            return note;

        var direction = Math.Sign(voice - note);
        // A note equal to the voice searches downward first.
        if (direction == 0) direction = -1;
        // Offsets ±1..±6 cover all other pitch classes, so a non-empty mask is always matched
        // within the loop.
        for (var step = 1; step <= 6; step++)
        {
            if (Contains(mask, note + direction * step))
                return note + direction * step;
            if (Contains(mask, note - direction * step))
                return note - direction * step;
        }

        return note;
    }


    /// <summary>
    /// C# % keeps the sign of the dividend; this maps −1 to 11.
    /// </summary>
    public static int Mod12(int n) => ((n % 12) + 12) % 12;
}
