using SELVIMEX.Core.Audio;
using SELVIMEX.Core.Karaoke;
using SELVIMEX.Core.Registrazioni;

namespace SELVIMEX.App.ViewModels;

/// <summary>
/// Cosa serve per giudicare una prova: il <c>.wav</c>, la sua <see cref="AnalisiVoce"/>, la <see cref="CurvaIntonazione"/>
/// cantata, lo <see cref="Spostamento"/> applicato (cents, +su/−giù) e la <see cref="Descrizione"/> del librone in uso
/// (null = nessuno, conservatore). La <see cref="CurvaIntonazione"/> non viene toccata: lo spostamento si applica a
/// tempo di giudizio, così "provare" una sistemazione non riscrive la prova originale.
/// </summary>
public sealed record FonteProva(string Wav, AnalisiVoce Analisi, CurvaIntonazione Curva,
    double Spostamento, Descrizione? Descrizione);
