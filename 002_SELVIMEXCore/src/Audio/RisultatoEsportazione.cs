namespace SELVIMEX.Core.Audio;

/// <summary>
/// L'esito di <see cref="Esportazione.Esporta"/>: il file scritto, quanti frame, la misura del
/// volume prima (<paramref name="Lufs"/>, null senza normalizzazione) e dopo il guadagno
/// applicato, l'inizio del lavoro in secondi e i picchi dell'uscita.
/// </summary>
public sealed record RisultatoEsportazione(
    string Percorso,
    long Frame,
    int Frequenza,
    double? Lufs,
    double GuadagnoDb,
    double Inizio,
    double? LufsFinale,
    double PiccoDb,
    double TruePeakDb);
