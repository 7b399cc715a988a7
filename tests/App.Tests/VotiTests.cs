using Avalonia.Headless.XUnit;
using Avalonia.Media;
using SELVIMEX.App.ViewModels;
using SELVIMEX.Core.I18n;
using SELVIMEX.Core.Karaoke;

namespace SELVIMEX.Tests;

/// <summary>Il voto di una riga come lo mostrano le viste Righe e Prove. Sul thread
/// dell'interfaccia, come gli altri test che cambiano la lingua.</summary>
public class VotiTests
{
    [AvaloniaFact]
    public void LaSpiegazioneDiceSuCosaSiReggeIlVoto()
    {
        var prima = L.Current;
        L.Switch(Lng.It);
        try
        {
            var v = new VotoRiga(Intonazione: 72, Cent: 12.4, Tempo: 65, AnticipoMs: -40, Cantato: 0.8, ConMelodia: true);
            Assert.Equal("Cantato 80% · Intonazione 72 (crescente di 12 cent) · Tempo 65 (in anticipo di 40 ms)", VotoViewModel.Spiega(v));
            // Senza melodia l'intonazione si misura sulle note ferme; niente tempo, niente voce del tempo.
            Assert.Equal("Cantato 50% · Note ferme 72", VotoViewModel.Spiega(v with { Cent = 0, Tempo = null, Cantato = 0.5, ConMelodia = false }));
            // Una riga cantata troppo poco non ha voto, e lo dice.
            var poco = v with { Cantato = 0.1 };
            Assert.Equal("Non cantata (10% delle sillabe)", VotoViewModel.Spiega(poco));
            Assert.Equal("–", new VotoViewModel("Anna", Brushes.Red, poco.Voto, VotoViewModel.Spiega(poco)).Testo);
        }
        finally { L.Switch(prima); }
    }

    [AvaloniaFact]
    public void LaFasciaSegueIlVoto()
    {
        static string Fascia(int? voto)
        {
            var v = new VotoViewModel("", Brushes.Red, voto, "");
            return (v.Alto ? "A" : "") + (v.Medio ? "M" : "") + (v.Basso ? "B" : "");
        }
        Assert.Equal(["A", "A", "M", "M", "B", ""], new int?[] { 100, 80, 79, 60, 59, null }.Select(Fascia));
    }
}
