/*
 * Builds the archive card for one recording folder. Any read error gives null. The title comes
 * from the description's song and singers, or else from the folder name with its leading date-time
 * prefix removed. The date comes from the description's creation time, or else from that prefix.
 * The duration is computed from frames divided by sample rate. Two flags come from the file
 * system: Esportata is set when the output folder holds files, and Salvata is the write time of
 * the saved edit.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using SELVIMEX.Core.Progetti;

namespace SELVIMEX.Core.Registrazioni;

/// <summary>Una scheda dell'archivio, come la mostra il TUI.</summary>
public sealed record SchedaRegistrazione(
    string Percorso, string Titolo, DateTime? Serata, bool HaBase,
    int Voci, TimeSpan? Durata, bool Esportata, DateTime? Salvata)
{
    /// <summary>
    /// Matches a leading "yyyy-MM-dd" part, then a space or underscore, then hour and minute
    /// separated by a dot or dash, then optional seconds and whitespace.
    /// </summary>
    static readonly Regex Data = new(@"^(\d{4}-\d{2}-\d{2})[ _](\d{2})[.-](\d{2})(?:[.-]\d{2})?\s*", RegexOptions.CultureInvariant);

    /// <summary>La scheda di una cartella registrata; null se non si può leggere.</summary>
    public static SchedaRegistrazione? Leggi(string percorso, ArchivioProgetti progetti)
    {
      CartellaRegistrazione? c;
      try { c = CartellaRegistrazione.Leggi(percorso, File.Exists(progetti.PercorsoPer(percorso))); }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
      if (c == null) return null;
      var d = c.Descrizione;
      var m = Data.Match(c.Nome);
      var brano = d?.Brano?.Titolo;
      string titolo = (brano is { Length: > 0 }) ? d!.Cantanti.Count > 0 ? brano + " – " + string.Join(", ", d.Cantanti) : brano
                     : (m.Success && m.Length < c.Nome.Length) ? c.Nome[m.Length..] : c.Nome;
      DateTime? serata = d?.Creata?.LocalDateTime;
      // Only the date, hour and minute groups are parsed; any seconds are ignored.
      if (serata == null && m.Success && DateTime.TryParseExact($"{m.Groups[1].Value} {m.Groups[2].Value}:{m.Groups[3].Value}",
            "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t))
          serata = t;
      // Example: 441000 frames at 44100 Hz gives 10 seconds.
      TimeSpan? durata = d is { Frequenza: > 0, Frame: > 0 } ? TimeSpan.FromSeconds((double)d.Frame / d.Frequenza) : null;
      var montaggio = progetti.PercorsoPer(c.Percorso);
      return new SchedaRegistrazione(c.Percorso, titolo, serata, c.Base != null, c.Voci.Count(), durata, HaMix(c.CartellaUscita),
        File.Exists(montaggio) ? File.GetLastWriteTime(montaggio) : null);
    }

    static bool HaMix(string cartella)
    {
      // Access errors count as "not exported" rather than failing the card.
      try { return Directory.Exists(cartella) && Directory.EnumerateFiles(cartella).Any(); }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}
