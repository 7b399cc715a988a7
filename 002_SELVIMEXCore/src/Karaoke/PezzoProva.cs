namespace SELVIMEX.Core.Karaoke;

/// <summary>Un pezzo della traccia composta: da dove a dove, quale prova (-1 per la
/// principale) e con quale scarto in secondi.</summary>
public sealed record PezzoProva(double Da, double A, int Prova, double Scarto);
