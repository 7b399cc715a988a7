using System.Text.Json;

namespace SELVIMEX.Core.Registrazioni;

/// <summary>
/// La <i>Recording folder</i> del Player, letta dalle sue impostazioni, e le registrazioni
/// che contiene.
/// </summary>
public static class RegistrazioniDelPlayer
{
    /// <summary>
    /// La <i>Recording folder</i> del Player, esattamente come lui la cerca: la stessa
    /// cartella di dati del Player (<c>EKP_DATA_DIR</c>,
    /// o <c>%APPDATA%\ElioKaraokePlayer</c>), <c>settings.json</c> dentro, chiave
    /// <c>RecordingFolder</c>. Senza quel file, o chiave assente, <i>My Music\IxletiaKaraokePlayer</i>.
    /// </summary>
    public static string Cartella()
    {
        // An environment variable takes priority; blank counts as unset.
        var dati = Environment.GetEnvironmentVariable("EKP_DATA_DIR");
        if (string.IsNullOrWhiteSpace(dati))
        {
            dati = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "IxletiaKaraokePlayer");
        }

        return CartellaDa(Path.Combine(dati, "settings.json"));
    }

    /// <summary>
    /// La <i>Recording folder</i> dal file impostazioni indicato.
    /// </summary>
    public static string CartellaDa(string impostazioni)
    {
        try
        {
            if (File.Exists(impostazioni))
            {
                // Any non-object root, missing key, non-string or blank value falls through to the
                // default below.
                using var doc = JsonDocument.Parse(File.ReadAllText(impostazioni));
                if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                    doc.RootElement.TryGetProperty("RecordingFolder", out var v) &&
                    v.ValueKind == JsonValueKind.String &&
                    !string.IsNullOrWhiteSpace(v.GetString()))
                {
                    return v.GetString()!;
                }
            }
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            // Settings non disponibili: vince il default.
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
            "IxletiaKaraokePlayer");
    }

    /// <summary>
    /// Le registrazioni del Player, <i>più recenti per prime</i>, al più <c>massimo</c>.
    ///
    /// <para>
    /// La <i>Recording folder</i> è suddivisa in cartelle dal nome ordinabile per data, e
    /// dentro ciascuna stanno le registrazioni: l'ordine decrescente dei nomi dà le più recenti.
    /// </para>
    ///
    /// <para>
    /// <c>salta</c>: le registrazioni da non proporre, ad esempio quelle già <i>mixate</i>.
    /// </para>
    /// </summary>
    public static IReadOnlyList<string> Recenti(string radice, int massimo, Func<string, bool> salta)
    {
        var trovate = new List<string>();

        try
        {
            if (!Directory.Exists(radice)) { return trovate; }

            // Ordinal descending order gives newest first only for names that sort by date, such
            // as zero-padded year-month-day.
            foreach (var anno in Directory.EnumerateDirectories(radice).OrderByDescending(Path.GetFileName, StringComparer.Ordinal))
            {
                foreach (var giorno in Directory.EnumerateDirectories(anno).OrderByDescending(Path.GetFileName, StringComparer.Ordinal))
                {
                    // Folders that fail the check, or that the caller excludes, do not count
                    // toward massimo.
                    if (!ERegistrazione(giorno) || salta(giorno)) { continue; }

                    trovate.Add(giorno);
                    // Stops at the first massimo matches, with no scan of older folders; massimo
                    // of 0 or less still returns one.
                    if (trovate.Count >= massimo) { return trovate; }
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }

        return trovate;
    }

    /// <summary>
    /// Una cartella di registrazione ha la Base o il file descrittivo.
    /// </summary>
    private static bool ERegistrazione(string cartella) =>
        File.Exists(Path.Combine(cartella, CartellaRegistrazione.NomeBase + ".wav")) ||
        File.Exists(Path.Combine(cartella, CartellaRegistrazione.NomeDescrizione));
}
