using System.Globalization;

using SELVIMEX.Core.I18n;
using SELVIMEX.Core.Karaoke;
using SELVIMEX.Core.Progetti;

namespace SELVIMEX.App.ViewModels;

/// <summary>Cosa è successo all'allineamento guidato di una traccia.</summary>
/// <param name="Spostata">Quanto la traccia è stata spostata, in secondi: 0 se era già allineata o non si sa misurare.</param>
public sealed record EsitoAllineamento(TracciaProgetto Traccia, MisuraLatenza Misura, double Spostata)
{
    /// <summary>Una riga che spiega cosa è successo: spostata di quanti ms, niente da fare perché già allineata, o non misurabile
    /// perché il microfono non sente la base.</summary>
    public string Testo => Misura is { Sicura: true }
        ? (Spostata != 0 ? L.T("{0}: spostata di {1} ms", Traccia.Nome, (Spostata * 1000).ToString("+0;−0", CultureInfo.CurrentCulture)) : L.T("{0}: già allineata", Traccia.Nome))
        : L.T("{0}: non si misura (il microfono non sente la base)", Traccia.Nome);
}
