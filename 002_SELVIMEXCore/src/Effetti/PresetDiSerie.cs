/*
 * A preset entry with its settings factory; Titolo adds «(leggero)» below intensity 1 and
 * «(forte)» above it.
 */
using SELVIMEX.Core.I18n;

namespace SELVIMEX.Core.Effetti;

public sealed record PresetDiSerie(
    string Id,
    string Nome,
    Func<VoiceFxSettings> Crea,
    bool Studio = false,
    double Intensita = 1.0)
{
    public string Titolo => Intensita < 1
        ? L.T("{0} (leggero)", L.T(Nome))
        : Intensita > 1
            ? L.T("{0} (forte)", L.T(Nome))
            : L.T(Nome);
}
