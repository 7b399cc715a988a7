using SELVIMEX.Core.Progetti;

namespace SELVIMEX.Core.Karaoke;

/// <summary>
/// Decisione del progetto su chi canta una traccia. Null per i
/// progetti vecchi: la scelta si ricava dal nome del cantante.
/// </summary>
public static class Duetto
{
    /// <summary>Tutte le voci (0xff).</summary>
    public const int Tutte = 0xff;

    /// <summary>
    /// Le voci di una traccia. Il selettore del progetto scrive lo
    /// scelto; senza scelta (progetti vecchi) cade su
    /// <see cref="Automatiche"/>. In entrambi i casi il valore è una
    /// bitmask.
    /// </summary>
    public static int Voci(TracciaProgetto t, int indice, string? cantante, BranoKaraoke brano)
        => t.VociTesto ?? Automatiche(indice, cantante, brano);

    /// <summary>
    /// Le voci di una traccia: il nome del cantante cerca tra le voci
    /// del brano. Retrocompatibilità per progetti che
    /// non hanno il selettore nel salvataggio.
    /// </summary>
    public static int Automatiche(int indice, string? cantante, BranoKaraoke? brano)
    {
        // With a single voice or no song, the track takes every voice.
        if (brano is null || brano.NumeroVoci <= 1) return Tutte;
        if (!string.IsNullOrWhiteSpace(cantante))
        {
            // Prima voce il cui nome sta nel nome del cantante o viceversa.
            string c = cantante.Trim();
            // Only the first 8 names are tried.
            for (int v = 0; v < Math.Min(brano.NomiVoci.Count, 8); v++)
            {
                string nome = brano.NomiVoci[v].Trim();
                if (nome.Length > 0 && (c.Contains(nome, StringComparison.CurrentCultureIgnoreCase)
                    || nome.Contains(c, StringComparison.CurrentCultureIgnoreCase)))
                    return 1 << v;
            }
        }
        // Otherwise tracks share out the voices by index: with 2 voices, index 3 gets bit 1.
        return 1 << (indice % brano.NumeroVoci);
    }

    public static string Nome(BranoKaraoke brano, int numero)
        => numero - 1 < brano.NomiVoci.Count && brano.NomiVoci[numero - 1] is { Length: > 0 } n
            ? n
            : I18n.L.T("Voce {0}", numero);
}
