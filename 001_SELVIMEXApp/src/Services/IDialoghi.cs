using System.Collections.Generic;
using System.Threading.Tasks;

namespace SELVIMEX.App.Services;

/// <summary>
/// La comunicazione con chi sta davanti: finestre di scelta, domande, avvisi e
/// programmi del computer.
///
/// Le finestre del sistema (scelta della cartella, del brano, avviso) vivono
/// nell'interfaccia e si toccano solo da lì.
/// </summary>
public interface IDialoghi
{
    /// <summary>La cartella dove mettere i brani estratti.</summary>
    Task<string?> ScegliCartella();

    /// <summary>Un singolo brano.</summary>
    Task<string?> ScegliBrano();

    /// <summary>Il file di riferimento.</summary>
    Task<string?> ScegliRiferimento();

    /// <summary>Più brani audio insieme.</summary>
    Task<IReadOnlyList<string>?> ScegliAudio();

    /// <summary>Apre la cartella nell'esploratore del sistema.</summary>
    Task ApriCartella(string cartella);

    /// <summary>Apre il file nel programma indicato.</summary>
    Task ApriCon(ProgrammaSuite programma, string file);

    /// <summary>Manda il file nel cestino.</summary>
    Task Cestina(string percorso);

    /// <summary>Una domanda con risposta tra: Annulla, Sì, No.</summary>
    Task<Risposta> Chiedi(string testo, string si, string? no = null);

    /// <summary>
    /// A warning with only a text. Unlike Chiedi, the task carries no choice back, so callers can
    /// only await it and cannot branch on what the user did.
    /// </summary>
    Task Avvisa(string testo);

    /// <summary>Apre l'indirizzo nel browser.</summary>
    Task ApriIndirizzo(System.Uri indirizzo);

    /// <summary>Chiede un numero o una frase con il valore che c'è già.</summary>
    Task<string?> ChiediTesto(string domanda, string valore);
}

/// <summary>
/// Annulla comes first, so it is the value 0 and default(Risposta). An unset answer therefore reads
/// as a cancel, never as Si or No. Keep it first if members are added or reordered.
/// </summary>
public enum Risposta { Annulla, Si, No }
