namespace SELVIMEX.Core.Karaoke;

/// <summary>
/// Una sillaba su una data assoluta della traccia preparata: da dove a dove la si canta.
/// </summary>
/// <param name="Inizio">Inizio, in secondi, nella traccia preparata.</param>
/// <param name="Fine">Fine, in secondi, nella traccia preparata.</param>
/// <param name="Testo">La sillaba così com'è nel file delle parole.</param>
public sealed record SillabaNelTempo(double Inizio, double Fine, string Testo);
