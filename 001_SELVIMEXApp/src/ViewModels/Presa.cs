namespace SELVIMEX.App.ViewModels;

/// <summary>
/// Cosa si sta toccando sulla corda.
/// </summary>
public enum Presa { Nessuna, Cursore, Intervallo, Sposta, Inizio, Fine, DissolvenzaIn, DissolvenzaOut, Marker }
