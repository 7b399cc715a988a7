using System.Runtime.CompilerServices;
using SELVIMEX.Audio;
using SELVIMEX.Core;

namespace SELVIMEX.App.ViewModels;

/// <summary>Voce del ComboBox preset: titolo come riga non selezionabile o
/// configurazione vera.</summary>
public sealed record SceltaPreset(string Id, string Nome)
{
    /// <summary>Riga titolo (non selezionabile perche il ComboBox la lascia
    /// visualizzare come intestazione).</summary>
    public bool Riga => Id == "";

    /// <summary>
    /// Empty Id makes Riga true, so the separator is treated as a header row and shows empty text.
    /// </summary>
    public static readonly SceltaPreset Separatore = new("", "");
    /// <summary>
    /// The ComboBox shows the text from ToString, so each entry appears by its Nome.
    /// </summary>
    public override string ToString() => Nome;
}
