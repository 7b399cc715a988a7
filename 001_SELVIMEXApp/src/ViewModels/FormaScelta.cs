using Avalonia.Media;

namespace SELVIMEX.App.ViewModels;

/// <summary>Forma selezionabile (nome + geometria).</summary>
public sealed record FormaScelta(string Nome, Geometry Curva);
