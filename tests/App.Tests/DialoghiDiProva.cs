using System.Collections.Generic;
using System.Threading.Tasks;
using SELVIMEX.App.Services;

namespace SELVIMEX.Tests;

/// <summary>
/// IDialoghi per i test: non mostra finestre. Registra avvisi e richieste,
/// risponde alle domande con i valori impostati dal test.
/// </summary>
public sealed class DialoghiDiProva : IDialoghi
{
    /// <summary>Gli avvisi mostrati (Avvisa), in ordine.</summary>
    public List<string> Avvisi { get; } = new();

    /// <summary>Le domande fatte (Chiedi, ChiediTesto), in ordine.</summary>
    public List<string> Domande { get; } = new();

    /// <summary>Cosa è stato aperto o cestinato (cartelle, file, indirizzi), in ordine.</summary>
    public List<string> Aperti { get; } = new();

    /// <summary>Le risposte che il test imposta.</summary>
    public string? Cartella { get; set; }
    public string? Brano { get; set; }
    public string? Riferimento { get; set; }
    public IReadOnlyList<string>? Audio { get; set; }
    public Risposta Risposta { get; set; } = Risposta.Si;
    /// <summary>La risposta a ChiediTesto; null lascia il valore che c'è già.</summary>
    public string? Testo { get; set; }

    public Task<string?> ScegliCartella() => Task.FromResult(Cartella);
    public Task<string?> ScegliBrano() => Task.FromResult(Brano);
    public Task<string?> ScegliRiferimento() => Task.FromResult(Riferimento);
    public Task<IReadOnlyList<string>?> ScegliAudio() => Task.FromResult(Audio);

    public Task ApriCartella(string cartella) { Aperti.Add(cartella); return Task.CompletedTask; }
    public Task ApriCon(ProgrammaSuite programma, string file) { Aperti.Add(programma.Nome + ": " + file); return Task.CompletedTask; }
    public Task Cestina(string percorso) { Aperti.Add("cestino: " + percorso); return Task.CompletedTask; }
    public Task ApriIndirizzo(System.Uri indirizzo) { Aperti.Add(indirizzo.ToString()); return Task.CompletedTask; }

    public Task<Risposta> Chiedi(string testo, string si, string? no = null)
    {
        Domande.Add(testo);
        return Task.FromResult(Risposta);
    }

    public Task Avvisa(string testo) { Avvisi.Add(testo); return Task.CompletedTask; }

    public Task<string?> ChiediTesto(string domanda, string valore)
    {
        Domande.Add(domanda);
        return Task.FromResult<string?>(Testo ?? valore);
    }
}
