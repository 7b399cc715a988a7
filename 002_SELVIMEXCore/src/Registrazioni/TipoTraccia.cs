namespace SELVIMEX.Core.Registrazioni;

/// <summary>
/// Tipo di traccia di una registrazione: la base, la voce o il mix completo.
/// </summary>
public enum TipoTraccia
{
    /// <summary>
    /// Explicit values keep each track type's number fixed even if members are reordered.
    /// </summary>
    Base = 0,
    Voce = 1,
    Completo = 2
}
