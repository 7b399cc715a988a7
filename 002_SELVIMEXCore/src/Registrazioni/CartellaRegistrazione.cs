using SELVIMEX.Core.Audio;

namespace SELVIMEX.Core.Registrazioni;

/// <summary>
/// Un file della registrazione: il <c>Base</c>, una <c>Voce</c>, o la somma (<c>Completo</c>).
/// </summary>
public sealed record TracciaTrovata(string Percorso, string Nome, TipoTraccia Tipo);

/// <summary>
/// Una cartella di registrazione del Player: le tracce staccate, il mix somma, la descrizione.
///
/// Si apre dalla sua cartella, da un qualunque file che le appartiene, o dal mix somma che le
/// sta accanto.
/// </summary>
public sealed class CartellaRegistrazione
{
    public const string NomeBase = "Base";
    public const string NomeDescrizione = "Registrazione.json";
    public const string NomeCartellaUscita = "OutputEKM";

    private CartellaRegistrazione(
        string percorso,
        IReadOnlyList<TracciaTrovata> tracce,
        Descrizione? descrizione)
    {
        Percorso = percorso;
        Tracce = tracce;
        Descrizione = descrizione;
    }

    /// <summary>La cartella della registrazione, normalizzata.</summary>
    public string Percorso { get; }

    public string Nome => Path.GetFileName(Percorso);

    /// <summary>Tutte le tracce, in ordine: Base, voci, mix somma.</summary>
    public IReadOnlyList<TracciaTrovata> Tracce { get; }

    public TracciaTrovata? Base => Tracce.FirstOrDefault(t => t.Tipo == TipoTraccia.Base);
    public TracciaTrovata? Completo => Tracce.FirstOrDefault(t => t.Tipo == TipoTraccia.Completo);
    public IEnumerable<TracciaTrovata> Voci => Tracce.Where(t => t.Tipo == TipoTraccia.Voce);

    /// <summary>Assente per le registrazioni di versioni vecchie del Player.</summary>
    public Descrizione? Descrizione { get; }

    public bool HaDescrizione => Descrizione is not null;

    /// <summary>La cartella in cui si accumulano i mix finiti.</summary>
    public string CartellaUscita => Path.Combine(Percorso, NomeCartellaUscita);

    /// <summary>
    /// Apre una cartella di registrazione.
    /// <para>
    /// Accetta la cartella stessa, un file dentro di essa, o un mix già ottenuto: aprire il
    /// file di uscita torna a lavorare su quella registrazione, e i nuovi mix si accumulano
    /// accanto ai precedenti.
    /// </para>
    /// <para>Una cartella senza tracce non si apre, salvo con <paramref name="ancheVuota"/>.</para>
    /// </summary>
    public static CartellaRegistrazione? Leggi(string percorso, bool ancheVuota = false)
    {
        // A path that neither exists as a folder nor as a file yields null here, so nothing below
        // runs on a missing path.
        var cartella = Cartella(percorso);
        if (cartella is null || !Directory.Exists(cartella)) { return null; }

        // Trimming the trailing separator matters: with "x\OutputEKM\" GetFileName would return an
        // empty string and the output-folder check below would fail.
        cartella = Path.TrimEndingDirectorySeparator(Path.GetFullPath(cartella));
        if (Path.GetFileName(cartella).Equals(NomeCartellaUscita, StringComparison.OrdinalIgnoreCase)
            && Path.GetDirectoryName(cartella) is { } radice)
        {
            // Opening a finished mix inside OutputEKM lands back on the recording itself, so new
            // mixes keep accumulating beside it.
            cartella = radice;
        }

        // A missing or unreadable description comes back as null; tracks are then classified by
        // file name alone.
        var descrizione = Registrazioni.Descrizione.Leggi(Path.Combine(cartella, NomeDescrizione));

        var tracce = new List<TracciaTrovata>();
        // Only the top level is scanned, so files in OutputEKM never count as tracks.
        foreach (var file in Directory.EnumerateFiles(cartella, "*.*"))
        {
            if (!file.EAudio()) { continue; }
            var nome = Path.GetFileNameWithoutExtension(file);

            // La descrizione sa qual è la base da sempre. Il nome, per le registrazioni vecchie.
            var eBase = descrizione?.EBase(Path.GetFileName(file)) == true
                || nome.Equals(NomeBase, StringComparison.OrdinalIgnoreCase);
            tracce.Add(new TracciaTrovata(file, nome, eBase ? TipoTraccia.Base : TipoTraccia.Voce));
        }

        // The check comes before the full mix is added, so a folder holding only a sibling mix
        // file still counts as empty.
        if (tracce.Count == 0 && !ancheVuota) { return null; }

        // Base per prima, poi le voci in ordine numerico, così "Voice 2" viene prima di "Voice 10".
        tracce.Sort((a, b) => a.Tipo == b.Tipo
            ? ConfrontaNomi(a.Nome, b.Nome)
            : a.Tipo.CompareTo(b.Tipo));

        if (FileCompleto(cartella) is { } completo)
        {
            // The full mix is appended after sorting so it always stays last, whatever its name.
            tracce.Add(new TracciaTrovata(completo, Path.GetFileNameWithoutExtension(completo), TipoTraccia.Completo));
        }

        return new CartellaRegistrazione(cartella, tracce, descrizione);
    }

    private static readonly string[] EstensioniCompleto = [".mp3", ".wav"];

    /// <summary>
    /// La cartella di una registrazione, data una qualunque delle vie da cui si apre.
    /// <para>
    /// Una cartella è subito accettata. Il mix somma accanto a una cartella omonima porta a
    /// quella cartella; ogni altro file, alla cartella che lo contiene.
    /// </para>
    /// </summary>
    private static string? Cartella(string percorso)
    {
        if (Directory.Exists(percorso)) { return percorso; }
        if (!File.Exists(percorso)) { return null; }

        var completa = Path.GetFullPath(percorso);
        // For "C:\R\Song.mp3" this yields "C:\R\Song", the folder the full mix sits beside.
        var cartella = Path.Combine(Path.GetDirectoryName(completa)!, Path.GetFileNameWithoutExtension(completa));

        return EstensioniCompleto.Contains(Path.GetExtension(completa), StringComparer.OrdinalIgnoreCase)
            && Directory.Exists(cartella)
                ? cartella
                : Path.GetDirectoryName(completa);
    }

    private const string VietatiSuWindows = "<>:\"/\\|?*";

    /// <summary>
    /// Il percorso di un mix nuovo: tutti si accumulano in <see cref="NomeCartellaUscita"/>, e il
    /// successivo non può sostituire il precedente.
    /// </summary>
    public string NuovoMix(string estensione = ".wav")
    {
        var cartella = CartellaUscita;
        var nome = Nome + " - mix";

        var scelto = nome;
        // Any existing .wav, .mp3 or .mp4 with the same stem blocks the name, so a WAV mix never
        // takes the stem of an earlier MP3 one: "X - mix", then "X - mix (2)", "X - mix (3)".
        for (var n = 2; new[] { ".wav", ".mp3", ".mp4" }.Any(
                e => File.Exists(Path.Combine(cartella, scelto + e))); n++)
        {
            scelto = $"{nome} ({n})";
        }

        return Path.Combine(cartella, scelto + estensione);
    }

    /// <summary>
    /// Crea un progetto vuoto, per aggiungervi tracce: una cartella nuova sotto
    /// <paramref name="radice"/>, con un nome che non ne sostituisce nessun'altra.
    /// </summary>
    public static string NuovaVuota(string radice, string nome)
    {
        var cartella = NomeFile(nome, "Progetto");
        // A file with the candidate name also blocks it, since CreateDirectory on that path would
        // fail.
        for (var n = 2; Directory.Exists(Path.Combine(radice, cartella)) || File.Exists(Path.Combine(radice, cartella));
            n++)
        {
            cartella = $"{NomeFile(nome, "Progetto")} ({n})";
        }

        return Directory.CreateDirectory(Path.Combine(radice, cartella)).FullName;
    }

    /// <summary>
    /// Copia un file dentro la registrazione, sotto un nome libero, e ne restituisce il percorso.
    /// <para>
    /// Il file sorgente entra così com'è, estensione compresa. Il nome non ripete quello di
    /// nessun file già presente, qualunque estensione abbia: altrimenti si aggiunge "(2)", "(3)"…
    /// </para>
    /// <para>
    /// La copia passa per un file provvisorio e va al suo posto solo a copia conclusa, così un
    /// errore a metà non lascia un file troncato fra quelli già buoni.
    /// </para>
    /// </summary>
    public string Aggiungi(string file, string nome)
    {
        // L'estensione resta quella del file sorgente: cambia solo il nome.
        var nomeFile = NomeFile(nome, Path.GetFileNameWithoutExtension(file));
        var estensione = Path.GetExtension(file);

        var scelto = nomeFile;
        // Names are compared without extension and case-insensitively, so "Voce.mp3" blocks "voce"
        // even when the new file is a WAV.
        for (var n = 2; Directory.EnumerateFiles(Percorso).Any(
            f => Path.GetFileNameWithoutExtension(f).Equals(scelto, StringComparison.OrdinalIgnoreCase)); n++)
        {
            scelto = $"{nomeFile} ({n})";
        }

        var destinazione = Path.Combine(Percorso, scelto + estensione);
        var provvisorio = destinazione + ".tmp";
        // overwrite lets a leftover .tmp from an interrupted copy be replaced; Move then fails
        // rather than replace a destination that appeared meanwhile.
        File.Copy(file, provvisorio, overwrite: true);
        File.Move(provvisorio, destinazione);
        return destinazione;
    }

    /// <summary>
    /// Il nome con cui una traccia o una cartella entra in una registrazione: i caratteri di
    /// controllo e quelli che Windows vieta diventano <c>_</c>, spazi e punti finali vanno via.
    /// Se non resta nulla, vale la riserva.
    /// </summary>
    private static string NomeFile(string nome, string riserva)
    {
        // Only characters below space count as control characters here; trailing dots are removed
        // after trimming, so "a. " becomes "a".
        var pulito = new string(nome.Select(c => c < ' ' || VietatiSuWindows.Contains(c) ? '_' : c).ToArray())
            .Trim().TrimEnd('.');
        return pulito.Length > 0 ? pulito : riserva;
    }

    private static string? FileCompleto(string cartella)
    {
        var genitore = Path.GetDirectoryName(cartella);
        if (genitore is null) { return null; }

        return EstensioniCompleto
            .Select(estensione => Path.Combine(genitore, Path.GetFileName(cartella) + estensione))
            .FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Confronto che rispetta i numeri dentro al nome: Voice 2 viene prima di Voice 10.
    /// </summary>
    public static int ConfrontaNomi(string a, string b)
    {
        // i and j advance separately, because numbers of different length, such as "007" and "7",
        // take up different spans in each name.
        var i = 0;
        var j = 0;

        while (i < a.Length && j < b.Length)
        {
            if (char.IsAsciiDigit(a[i]) && char.IsAsciiDigit(b[j]))
            {
                var la = i;
                while (la < a.Length && char.IsAsciiDigit(a[la])) { la++; }
                var lb = j;
                while (lb < b.Length && char.IsAsciiDigit(b[lb])) { lb++; }

                // Zeri a sinistra via: "007" vale "7".
                var na = a.AsSpan(i, la - i).TrimStart('0');
                var nb = b.AsSpan(j, lb - j).TrimStart('0');

                // With leading zeros removed, a longer digit run is the larger number, so "10"
                // sorts after "9"; equal lengths compare digit by digit.
                var confronto = na.Length != nb.Length
                    ? na.Length.CompareTo(nb.Length)
                    : na.CompareTo(nb, StringComparison.Ordinal);
                if (confronto != 0) { return confronto; }

                i = la;
                j = lb;
                continue;
            }

            // Outside digit runs the comparison goes one character at a time, culture-aware and
            // ignoring case.
            var c = string.Compare(a, i, b, j, 1, StringComparison.CurrentCultureIgnoreCase);
            if (c != 0) { return c; }
            i++;
            j++;
        }

        // When one name is a prefix of the other, the one with fewer characters left sorts first.
        return (a.Length - i).CompareTo(b.Length - j);
    }
}
