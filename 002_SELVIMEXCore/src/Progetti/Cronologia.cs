/*
 * Keeps the undo and redo history of a project as JSON snapshots. Inizia sets the starting
 * snapshot and empties both stacks. Each Registra call compares the serialized project with
 * `_attuale`, which holds the snapshot last recorded or restored; when they differ, the old
 * snapshot goes onto the undo stack. Annulla and Ripeti both go through Sposta, which moves
 * snapshots between the two stacks and restores the project.
 */
namespace SELVIMEX.Core.Progetti;

/// <summary>Annulla e rifai del montaggio.</summary>
public sealed class Cronologia
{
    /// <summary>
    /// This caps the undo stack; once it passes this count, the oldest snapshot is dropped.
    /// </summary>
    public const int MaxPassi = 500;
    public static readonly TimeSpan FinestraUnione = TimeSpan.FromSeconds(2);
    readonly List<string> _indietro = [], _avanti = [];
    string _attuale = "", _ultimaUnione = null!;
    DateTime _ultimaModifica;
    /// <summary>
    /// This clock can be replaced, and the merge window is measured against it.
    /// </summary>
    internal Func<DateTime> Ora { get; set; } = () => DateTime.UtcNow;

    public bool PuoAnnullare => _indietro.Count > 0;
    public bool PuoRipetere => _avanti.Count > 0;

    /// <summary>L'ultimo giro è stato un Annulla.</summary>
    public bool UltimoFuAnnulla { get; private set; }
    public bool ProssimoRipristina => UltimoFuAnnulla && PuoRipetere;

    public void Inizia(Progetto p)
    {
      _indietro.Clear(); _avanti.Clear();
      _attuale = p.InJson(); _ultimaUnione = null!; UltimoFuAnnulla = false;
    }

    /// <summary>Registra lo stato corrente come nuovo passo;
    /// le unioni ripetute entro <see cref="FinestraUnione"/> aggiornano l'ultimo passo anziché moltiplicarlo.</summary>
    public bool Registra(Progetto p, string? unione = null)
    {
      var stato = p.InJson();
      if (stato == _attuale) return false;
      var ora = Ora();
      // Edits are merged only when they share a key, come under two seconds apart, have no pending
      // redo, and no undo came last. Example: two "volume" edits 1.5 s apart leave one step, so
      // one undo reverts both.
      bool continuaLaMedesima = unione != null && unione == _ultimaUnione
        && ora - _ultimaModifica < FinestraUnione && _indietro.Count > 0 && _avanti.Count == 0 && !UltimoFuAnnulla;
      if (!continuaLaMedesima)
      {
        _indietro.Add(_attuale);
        if (_indietro.Count > MaxPassi) _indietro.RemoveAt(0);
      }
      _avanti.Clear(); _attuale = stato; _ultimaUnione = unione!; _ultimaModifica = ora; UltimoFuAnnulla = false;
      return true;
    }

    public bool Annulla(Progetto p)
    {
      if (!Sposta(_indietro, _avanti, p)) return false;
      UltimoFuAnnulla = true; return true;
    }

    public bool Ripeti(Progetto p)
    {
      if (!Sposta(_avanti, _indietro, p)) return false;
      UltimoFuAnnulla = false; return true;
    }

    /// <summary>Dopo un Annulla torna avanti, altrimenti annulla.</summary>
    public bool AnnullaORipristina(Progetto p) => ProssimoRipristina ? Ripeti(p) : Annulla(p);

    bool Sposta(List<string> da, List<string> a, Progetto p)
    {
      // If the stored snapshot can't be parsed, nothing moves and the call returns false.
      if (da.Count == 0 || Progetto.Da(da[^1]) is not { } passo) return false;
      // The current snapshot goes onto the opposite stack first, so the move can be reversed.
      a.Add(_attuale); _attuale = da[^1]; da.RemoveAt(da.Count - 1);
      // Clearing the key means the next edit always starts a new step.
      p.Ripristina(passo); _ultimaUnione = null!; return true;
    }
}
