using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SELVIMEX.Core.Karaoke;
using SELVIMEX.Core.Progetti;

namespace SELVIMEX.App.ViewModels;

/// <summary>Una voce delle prove: una traccia e il nome con cui si mostra.</summary>
public sealed record VoceProve(TracciaProgetto Traccia, string Nome)
{
    /// <summary>
    /// Lists and combo boxes display the Nome text.
    /// </summary>
    public override string ToString() => Nome;
}

/// <summary>
/// Una cella delle prove: la colonna, il voto, se è quella scelta
/// e il comando per sceglierla.
/// </summary>
public sealed record CellaProva(
    string Colonna,
    VotoViewModel Voto,
    bool Scelta,
    IRelayCommand Scegli);

/// <summary>
/// Una riga delle prove: un verso dal testo, con accanto i voti delle
/// versioni di quel verso — uno per colonna.
/// </summary>
public sealed record RigaProve(
    RigaNelTempo Riga,
    IReadOnlyList<CellaProva> Celle)
{
    /// <summary>
    /// The start time of the line from the lyrics, formatted the same way as the transport.
    /// </summary>
    public string Tempo => TrasportoViewModel.Formatta(Riga.Inizio);
    public string Testo => Riga.Testo;
}
