namespace SELVIMEX.App.ViewModels;

/// <summary>
/// La schermata mostrata.
///
/// - Benvenuto: il primo avvio.
/// - Semplice: un solo brano, con i valori già pronti.
/// - Avanzata: la stessa scheda, con tutti i controlli.
/// </summary>
public enum Schermata { Benvenuto, Semplice, Avanzata }
