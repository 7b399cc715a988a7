namespace SELVIMEX.Core.Settings;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Preferenze dell'app, persistite in <c>settings.json</c>.</summary>
public sealed class AppSettings
{
    /// <summary>
    /// These strings are written to settings.json; changing one makes files already saved fall back
    /// to the default.
    /// </summary>
    public const string ThemeDark = "dark";
    public const string ThemeLight = "light";
    public const string ThemeSystem = "system";
    public const string ModalitaSemplice = "semplice";
    public const string ModalitaAvanzata = "avanzata";
    /// <summary>
    /// Also caps the list read from file in Normalize, not only AggiungiRecente.
    /// </summary>
    public const int MaxRecenti = 8;

    public string Language { get; set; } = "";
    public string Theme { get; set; } = ThemeDark;   // default: tema scuro
    public string Modalita { get; set; } = ModalitaAvanzata;
    public List<string> Recenti { get; set; } = new();

    /// <summary>Preset della voce salvati dall'utente.</summary>
    public List<SELVIMEX.Core.Effetti.PresetUtente> PresetVoce { get; set; } = new();

    /// <summary>Il dispositivo audio scelto nelle impostazioni; vuoto vuol dire nessuna scelta.</summary>
    public string UscitaAudio { get; set; } = "";

    /// <summary>
    /// Le cartelle dei progetti conclusi, che non compaiono fra quelle in corso.
    /// Non è una cancellazione: il progetto resta dov'è.
    /// </summary>
    public List<string> Archiviati { get; set; } = new();

    /// <summary>
    /// Riporta ai valori ammessi quel che arriva dal file: tema e modalità sconosciuti
    /// tornano ai predefiniti, gli elenchi perdono le voci vuote, i recenti si fermano a
    /// <see cref="MaxRecenti"/>, i preset senza nome spariscono e di quelli con lo stesso
    /// nome resta l'ultimo.
    /// </summary>
    public AppSettings Normalize()
    {
        // The JSON can set Theme or Modalita to null; the is-pattern then fails and the default
        // applies.
        var theme     = Theme;
        var modalita  = Modalita;
        Theme    = theme    is ThemeDark or ThemeLight or ThemeSystem ? theme     : ThemeDark;
        Modalita = modalita is ModalitaSemplice or ModalitaAvanzata   ? modalita : ModalitaAvanzata;
        Language ??= "";
        UscitaAudio ??= "";

        // Take keeps the first eight entries, the most recent ones, since new entries go in at the
        // head.
        Recenti = (Recenti ?? new()).Where(r => !string.IsNullOrWhiteSpace(r))
                                    .Take(MaxRecenti).ToList();
        Archiviati = (Archiviati ?? new()).Where(r => !string.IsNullOrWhiteSpace(r)).ToList();

        PresetVoce = (PresetVoce ?? new())
            .Where(p => p is not null && !string.IsNullOrWhiteSpace(p.Nome))
            .GroupBy(p => p.Nome.Trim(), System.StringComparer.CurrentCultureIgnoreCase)
            .Select(g => g.Last()).ToList();
        foreach (var p in PresetVoce)
        {
            // Trimmed only after grouping, so the stored name matches the key the duplicates were
            // merged on.
            p.Nome = p.Nome.Trim();
            p.Voce = (p.Voce ?? new()).Normalize();
        }
        return this;
    }

    /// <summary>
    /// Aggiunge una voce recente: in testa, deduplicata, e al massimo <see cref="MaxRecenti"/>.
    ///
    /// Senza separatore finale, perché due come <c>brano</c> e <c>brano/</c> sono la
    /// stessa cartella; fuori da Linux la si confronta senza distinguere maiuscole e
    /// minuscole.
    /// </summary>
    public static void AggiungiRecente(List<string> recenti, string percorso)
    {
        Togli(recenti, percorso);
        // Togli already removed any variant with or without the trailing separator, so the list
        // holds one entry per folder.
        recenti.Insert(0, Path.TrimEndingDirectorySeparator(percorso));
        if (recenti.Count > MaxRecenti)
            recenti.RemoveRange(MaxRecenti, recenti.Count - MaxRecenti);
    }

    /// <summary>
    /// Il progetto si è concluso: esce dai recenti e va in testa agli archiviati,
    /// una volta sola.
    /// </summary>
    public void Archivia(string percorso)
    {
        Togli(Recenti, percorso);
        // Removing first keeps one copy even when the project was archived before.
        Togli(Archiviati, percorso);
        Archiviati.Insert(0, Path.TrimEndingDirectorySeparator(percorso));
    }

    /// <summary>Riporta un progetto archiviato fra i recenti.</summary>
    public void RimettiInLavorazione(string percorso)
    {
        AggiungiRecente(Recenti, percorso);
        Togli(Archiviati, percorso);
    }

    /// <summary>
    /// Toglie la cartella dall'elenco, senza guardare ai separatori in coda; fuori da
    /// Linux senza riguardo alle maiuscole.
    /// </summary>
    public static void Togli(List<string> elenco, string percorso)
    {
        // Linux paths are case-sensitive, so there "Brano" and "brano" are two different folders.
        var confronto = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var normale = Path.TrimEndingDirectorySeparator(percorso);
        elenco.RemoveAll(r => string.Equals(Path.TrimEndingDirectorySeparator(r), normale, confronto));
    }
}

/// <summary>Lettura/scrittura atomica di <c>settings.json</c>.</summary>
public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public SettingsStore(string path) => Path = path;

    public string Path { get; }

    public AppSettings Load()
    {
        try
        {
            if (File.Exists(Path))
            {
                // A file containing just null deserializes to null, handled below as defaults.
                var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(Path), Json);
                return (loaded ?? new AppSettings()).Normalize();
            }
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            // Si tiene una copia del file rovinato e si riparte dai valori predefiniti.
            try { File.Copy(Path, Path + ".bad", overwrite: true); } catch { }
        }
        return new AppSettings().Normalize();
    }

    public void Save(AppSettings settings)
    {
        // Writing to a side file and then replacing means a crash mid-write leaves the old
        // settings.json whole.
        var tmp = Path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(settings, Json));
        File.Move(tmp, Path, overwrite: true);
    }
}
