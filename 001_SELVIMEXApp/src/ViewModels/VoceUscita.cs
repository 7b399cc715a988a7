using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SELVIMEX.App.ViewModels;

/// <summary>Una scelta dell'uscita: il nome, l'etichetta, se è la corrente e il comando che la sceglie.</summary>
public sealed record VoceUscita(string Nome, string Etichetta, bool Scelta, ICommand Scegli);
