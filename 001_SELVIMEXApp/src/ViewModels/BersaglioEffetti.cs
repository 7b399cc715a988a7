using Avalonia.Media;
using SELVIMEX.Core.Progetti;

namespace SELVIMEX.App.ViewModels;

/// <param name="Nome">L'intera base o una traccia di lavoro.</param>
/// <param name="Traccia">Null quando è l'intera base.</param>
/// <param name="Colore">Il colore con cui si mostra.</param>
public sealed record BersaglioEffetti(string Nome, TracciaProgetto? Traccia, IBrush? Colore)
{
	/// <summary>
	/// Returns the name so that controls showing the item as text display its label.
	/// </summary>
	public override string ToString() => Nome;
}
