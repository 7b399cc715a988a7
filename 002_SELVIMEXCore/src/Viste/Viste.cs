using System.Collections.Generic;

namespace SELVIMEX.Core.Viste;

/// <summary>Una vista dell'app: il suo codice, il titolo, che cosa mostra e la fase a cui appartiene.</summary>
public sealed record Vista(string Id, string Titolo, string Descrizione, int Fase);

/// <summary>Le viste del programma, nell'ordine in cui compaiono.</summary>
public static class ElencoViste
{
    /// <summary>
    /// Fase is the fourth record field; views of phase 1 come first, and Tutte keeps the order
    /// listed here.
    /// </summary>
    public static readonly Vista Tracce = new("tracce", "Tracce",
        "Le tracce nel tempo: forme d'onda e clip, con il testo e la melodia del brano sotto.", 1);

    public static readonly Vista Mixer = new("mixer", "Mixer",
        "Volume, pan, muto, solo e misuratori di ogni traccia.", 1);

    public static readonly Vista Effetti = new("effetti", "Effetti",
        "Gli effetti della traccia scelta: quelli usati in registrazione e i preset.", 3);

    public static readonly Vista Righe = new("righe", "Righe del testo",
        "Le righe del testo con la pagella di ogni cantante.", 4);

    public static readonly Vista Prove = new("prove", "Prove",
        "Più registrazioni dello stesso brano: si sceglie la riga migliore di ognuna.", 5);

    public static readonly Vista Master = new("master", "Master",
        "Mastering e loudness del brano finito.", 6);

    /// <summary>Tutte le viste, in ordine.</summary>
    public static IReadOnlyList<Vista> Tutte { get; } = [Tracce, Mixer, Effetti, Righe, Prove, Master];
}
