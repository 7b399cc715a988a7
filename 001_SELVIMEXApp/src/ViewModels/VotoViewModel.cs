using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Media;
using SELVIMEX.Core.I18n;
using SELVIMEX.Core.Karaoke;

namespace SELVIMEX.App.ViewModels;

/// <summary>
/// Il voto di una riga o di un cantante: chi, con che colore, il numero e
/// su che cosa si regge.
/// </summary>
public sealed class VotoViewModel
{
    public VotoViewModel(string nome, IBrush colore, int? voto, string descrizione)
    {
        Nome = nome;
        Colore = colore;
        Voto = voto;
        Descrizione = descrizione;
    }

    public string Nome { get; }
    public IBrush Colore { get; }
    public int? Voto { get; }
    public string Descrizione { get; }

    /// <summary>Il voto, o un trattino se non c'è.</summary>
    public string Testo => Voto?.ToString(CultureInfo.CurrentCulture) ?? "–";

    /// <summary>Le fasce che danno il colore al riquadro: senza voto nessuna.</summary>
    public bool Alto => Voto >= 80;
    public bool Medio => Voto is >= 60 and < 80;
    public bool Basso => Voto < 60;

    /// <summary>
    /// Una riga che dice su che cosa si regge il voto: quanto si è cantato,
    /// l'intonazione (sulla melodia o, senza, sulle note ferme) e il tempo degli attacchi.
    /// </summary>
    public static string Spiega(VotoRiga? v)
    {
        if (v is null) return L.T("Nessun voto per questa riga.");
        var cantato = (int)Math.Round(v.Cantato * 100);
        if (!v.CantataAbbastanza) return L.T("Non cantata ({0}% delle sillabe)", cantato);
        var parti = new List<string> { L.T("Cantato {0}%", cantato) };
        if (v.Intonazione is { } i)
        {
            var testo = v.ConMelodia ? L.T("Intonazione {0}", Math.Round(i)) : L.T("Note ferme {0}", Math.Round(i));
            // Cent è la mediana degli scarti: sopra zero si canta crescente.
            if (v.Cent is { } c && Math.Round(c) != 0)
                testo += " (" + (c > 0 ? L.T("crescente di {0} cent", Math.Round(c)) : L.T("calante di {0} cent", Math.Round(-c))) + ")";
            parti.Add(testo);
        }
        if (v.Tempo is { } t)
        {
            var testo = L.T("Tempo {0}", Math.Round(t));
            // AnticipoMs è positivo quando l'attacco arriva dopo la sillaba.
            if (v.AnticipoMs is { } ms && Math.Round(ms) != 0)
                testo += " (" + (ms > 0 ? L.T("in ritardo di {0} ms", Math.Round(ms)) : L.T("in anticipo di {0} ms", Math.Round(-ms))) + ")";
            parti.Add(testo);
        }
        return string.Join(" · ", parti);
    }
}
