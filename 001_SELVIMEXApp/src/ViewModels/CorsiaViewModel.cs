using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using SELVIMEX.Core.Audio;
using SELVIMEX.Core.Progetti;

namespace SELVIMEX.App.ViewModels;

/// <summary>La corsia di una traccia, con i suoi picchi.</summary>
public sealed class CorsiaViewModel
{
	public CorsiaViewModel(TracciaProgetto traccia, Task<Picchi> calcolo, double durataFile)
	{
		Traccia = traccia;
		DurataFile = durataFile;
		Calcolo = calcolo;
	}

	public TracciaProgetto Traccia { get; }
	public string Nome => Traccia.Nome;

	/// <summary>Il colore della traccia; grigio se malformato.</summary>
	public Color Colore =>
		Color.TryParse(Traccia.Colore, out var c) ? c : Colors.Gray;

	/// <summary>
	/// A track with no clip list shows as empty rather than null, so ClipA and Dissolvenze need no
	/// null check.
	/// </summary>
	public IReadOnlyList<Clip> Clip => Traccia.Clip ?? new List<Clip>();
	public double DurataFile { get; }
	public bool Spenta { get; internal set; }

	/// <summary>Il calcolo dei picchi; se non riesce la corsia si segna illeggibile.</summary>
	public Task<Picchi> Calcolo { get; }

	/// <summary>Su cosa si disegna: nullo finché il calcolo non è finito.</summary>
	public Picchi? Picchi { get; private set; }
	public bool Illeggibile { get; private set; }

	/// <summary>Il clip in cui cade il tempo; se più clip si sovrappongono vince l'ultimo.</summary>
	public Clip? ClipA(double secondi) =>
		Clip.LastOrDefault(c => secondi >= c.Inizio && secondi < c.Fine);

	/// <summary>La dissolvenza di entrata e di uscita, allungate fin dove il clip accanto si sovrappone.</summary>
	public (double In, double Out) Dissolvenze(Clip c)
	{
		double entrata = c.DissolvenzaIn, uscita = c.DissolvenzaOut;
		foreach (var altro in Clip)
		{
			if (altro == c)
				continue;
			// Example: this clip spans 10–20 and another spans 8–13, so the fade-in grows to at
			// least 3 s. A clip lying wholly inside this one changes neither fade.
			if (altro.Inizio <= c.Inizio && altro.Fine > c.Inizio && altro.Fine < c.Fine)
				entrata = Math.Max(entrata, altro.Fine - c.Inizio);
			if (altro.Inizio > c.Inizio && altro.Inizio < c.Fine && altro.Fine > c.Fine)
				uscita = Math.Max(uscita, c.Fine - altro.Inizio);
		}
		return (entrata, uscita);
	}

	/// <summary>A calcolo finito prende i picchi, o segna la corsia illeggibile se non è riuscito.
	/// Vero se lo stato è cambiato; una corsia già aggiornata non si rilegge.</summary>
	internal bool Aggiorna()
	{
		// Once peaks are taken or the lane is marked unreadable the state is final, so repeated
		// polling returns false and never reads the task again.
		if (Picchi is not null || Illeggibile || !Calcolo.IsCompleted)
			return false;
		// A faulted or cancelled task lands here too; Result is read only on success, so it never
		// rethrows.
		if (Calcolo.IsCompletedSuccessfully)
			Picchi = Calcolo.Result;
		else
			Illeggibile = true;
		return true;
	}
}
