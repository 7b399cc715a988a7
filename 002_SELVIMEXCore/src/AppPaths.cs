namespace SELVIMEX.Core;

/// <summary>
/// Le cartelle dell'app.
///
/// I dati stanno nella cartella locale dell'utente (<c>LocalApplicationData</c>),
/// oppure in quella indicata da <c>SELVIMEX_DATA_DIR</c>.
///
/// La cartella aveva prima un altro nome: il nome vecchio resta per i dati già
/// fatti, e se la cartella nuova non c'è ancora li prende da lì.
/// </summary>
public static class AppPaths
{
    /// <summary>Il nome nuovo della cartella dei dati.</summary>
    public const string AppFolderName = "LanviLix";

    /// <summary>Il nome vecchio, prima del cambio: resta per chi ha già dei dati lì.</summary>
    public const string VecchioNomeCartella = "GarlaNo";

    /// <summary>
    /// SpecialFolderOption.Create makes the base folder exist on first use, so Combine below always
    /// builds on a real directory.
    /// </summary>
    private static string DatiUtente =>
        System.Environment.GetFolderPath(
            System.Environment.SpecialFolder.LocalApplicationData,
            System.Environment.SpecialFolderOption.Create);

    /// <summary>
    /// Sposta i dati dalla cartella col nome vecchio a quella nuova, se la nuova
    /// non c'è ancora e se la cartella dei dati non è indicata da <c>SELVIMEX_DATA_DIR</c>.
    /// </summary>
    public static void SpostaDatiVecchi()
    {
        // With SELVIMEX_DATA_DIR set, data lives where the user chose, so the old local folder is left
        // as it is.
        if (!string.IsNullOrWhiteSpace(System.Environment.GetEnvironmentVariable("SELVIMEX_DATA_DIR")))
            return; // la cartella dei dati è già indicata a mano
        SpostaDati(System.IO.Path.Combine(DatiUtente, VecchioNomeCartella),
                   System.IO.Path.Combine(DatiUtente, AppFolderName));
    }

    /// <summary>Il lavoro interno.</summary>
    public static void SpostaDati(string vecchia, string nuova)
    {
        // The move runs only once: if the new folder already exists, the old one is never merged
        // into it.
        if (!System.IO.Directory.Exists(vecchia) || System.IO.Directory.Exists(nuova))
            return;
        try
        {
            // Directory.Move on one volume is a rename, so the whole old tree arrives together
            // before any project file is touched.
            System.IO.Directory.Move(vecchia, nuova);
            // I progetti hanno cambiato estensione: a chi aveva già dei progetti
            // i file restavano .selvimex.
            var progetti = System.IO.Path.Combine(nuova, "progetti");
            // A missing progetti folder means no old projects to rename, and the move is already
            // done.
            if (!System.IO.Directory.Exists(progetti)) return;
            // Only the top level of progetti is scanned; files in subfolders keep .selvimex.
            foreach (var vecchio in System.IO.Directory.EnumerateFiles(progetti, "*.selvimex"))
                System.IO.File.Move(vecchio, System.IO.Path.ChangeExtension(vecchio, ".ekm"));
        }
        catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException)
        {
            // niente spostamento, resta la cartella vecchia
        }
    }

    public static string DataDir
    {
        get
        {
            // Whitespace-only SELVIMEX_DATA_DIR counts as unset, matching the check in
            // SpostaDatiVecchi.
            var env = System.Environment.GetEnvironmentVariable("SELVIMEX_DATA_DIR");
            var path = !string.IsNullOrWhiteSpace(env)
                ? env
                : System.IO.Path.Combine(DatiUtente, AppFolderName);
            // Every read of DataDir creates the folder if needed, so callers can write into the
            // returned path directly.
            System.IO.Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>
    /// The subfolders below are only paths; unlike DataDir, they are not created here.
    /// </summary>
    public static string SettingsPath => System.IO.Path.Combine(DataDir, "settings.json");
    public static string LogDir       => System.IO.Path.Combine(DataDir, "logs");
    public static string ProgettiDir  => System.IO.Path.Combine(DataDir, "progetti");
    public static string PicchiDir    => System.IO.Path.Combine(DataDir, "picchi");
    public static string AudioDir     => System.IO.Path.Combine(DataDir, "audio");
    public static string AnalisiDir   => System.IO.Path.Combine(DataDir, "analisi");
    public static string ElaboratiDir => System.IO.Path.Combine(DataDir, "elaborati");
}
