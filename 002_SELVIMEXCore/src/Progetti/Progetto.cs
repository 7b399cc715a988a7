using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SELVIMEX.Core.Audio;
using SELVIMEX.Core.Effetti;
using SELVIMEX.Core.I18n;
using SELVIMEX.Core.Registrazioni;

namespace SELVIMEX.Core.Progetti;

/// <summary>Il mix di una registrazione.</summary>
public sealed class Progetto
{
    /// <summary>
    /// Bumped whenever the saved shape of the project changes; a loaded file keeps the value it was
    /// written with, new projects get this one.
    /// </summary>
    public const int FormatoAttuale = 6;
    public int Formato { get; set; } = FormatoAttuale;
    public string Cartella { get; set; } = "";   // la cartella della registrazione
    public List<TracciaProgetto> Tracce { get; set; } = new();
    /// <summary>Riporta l'esportazione al livello standard.</summary>
    public bool NormalizzaEsportazione { get; set; } = true;
    public Mastering Mastering { get; set; } = new();
    public string FormatoEsportazione { get; set; } = FormatoWav;

    public List<Marker> Marker { get; set; } = new();
    public RiverberoComune Riverbero { get; set; } = new();

    public static Progetto Nuovo(CartellaRegistrazione r)
    {
        var p = new Progetto { Cartella = r.Percorso };
        p.Allinea(r);
        return p;
    }

    /// <summary>Porta le tracce del progetto a quelle trovate nella cartella: le già note restano con il
    /// loro mix, le nuove si aggiungono con nome, colore e i buchi dell'audio come marker.</summary>
    public void Allinea(CartellaRegistrazione r)
    {
        Cartella = r.Percorso;
        TonalitaBrano = r.Descrizione?.Brano?.Trasposizione ?? 0;
        // Existing tracks keyed by relative path, case-insensitive; with duplicate paths only the
        // first keeps its mix, the others are dropped when the list is rebuilt.
        var note = Tracce.GroupBy(t => t.File, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var tracce = new List<TracciaProgetto>();
        var voci = 0;
        foreach (var f in r.Tracce)
        {
            // Paths are stored relative to the recording folder, so the project still matches if
            // the folder is moved.
            var file = Path.GetRelativePath(r.Percorso, f.Percorso);
            var tipo = f.Tipo switch
            {
                TipoTraccia.Base => TracciaProgetto.TipoBase,
                TipoTraccia.Completo => TracciaProgetto.TipoCompleto,
                _ => TracciaProgetto.TipoVoce,
            };
            // The colour is picked before the known-track check so voices keep advancing through
            // the palette in folder order; the ninth voice wraps back to the first colour.
            var colore = tipo switch
            {
                TracciaProgetto.TipoBase => ColoreBase,
                TracciaProgetto.TipoCompleto => ColoreCompleto,
                _ => ColoriVoci[voci++ % ColoriVoci.Count],
            };
            // A track already in the project keeps name, colour, mix and clips; only its type
            // follows the file found on disk.
            if (note.TryGetValue(file, out var nota))
            {
                nota.Tipo = tipo;
                tracce.Add(nota);
                continue;
            }
            // A "completo" file gets a fixed translated name; other tracks use the description if
            // present, otherwise the file name.
            var nome = tipo == TracciaProgetto.TipoCompleto
                ? L.T("File completo")
                : r.Descrizione?.Traccia(file) is { } registrata ? NomeDescritto(registrata, f.Nome) : null;
            tracce.Add(new TracciaProgetto
            {
                File = file,
                Nome = nome ?? f.Nome,
                Tipo = tipo,
                Colore = colore,
                Muto = tipo == TracciaProgetto.TipoCompleto,
            });
            var d = r.Descrizione;
            // Gap markers are added only for new tracks, so reopening a project never duplicates
            // them; Frequenza must be positive to turn frames into seconds.
            if (d is not null && d.Frequenza > 0 && d.Traccia(file) is { } descritta)
            {
                foreach (var b in descritta.Buchi)
                    Marker.Add(new Marker
                    {
                        Posizione = (double)b.Frame / d.Frequenza,
                        Nome = L.T("Buco nell'audio: {0} ({1} ms)", nome ?? f.Nome, Math.Round(b.Lunghezza * 1000.0 / d.Frequenza)),
                    });
            }
        }
        // Tracks no longer in the folder are dropped here, together with their mix.
        Tracce = tracce;
        Normalize();
    }

    private static string NomeDescritto(TracciaRegistrata d, string nomeFile)
    {
        var nome = string.IsNullOrWhiteSpace(d.Nome) ? nomeFile : d.Nome.Trim();
        // The singer is appended only when the name does not already contain it, e.g. "Strofa"
        // with singer "Anna" becomes "Strofa (Anna)".
        if (!string.IsNullOrWhiteSpace(d.Cantante) && !nome.Contains(d.Cantante.Trim(), StringComparison.OrdinalIgnoreCase))
            return $"{nome} ({d.Cantante.Trim()})";
        return nome;
    }

    /// <summary>Valori fuori intervallo si aggiustano: un mix rotto non deve impedire di aprirlo.</summary>
    public Progetto Normalize()
    {
        Cartella ??= "";
        // Le voci senza file si scartano.
        Tracce = (Tracce ?? []).Where(t => t is not null && !string.IsNullOrWhiteSpace(t.File)).ToList();
        foreach (var t in Tracce)
        {
            t.Nome = string.IsNullOrWhiteSpace(t.Nome) ? Path.GetFileNameWithoutExtension(t.File) : t.Nome;
            t.Tipo = t.Tipo is TracciaProgetto.TipoBase or TracciaProgetto.TipoCompleto ? t.Tipo : TracciaProgetto.TipoVoce;
            t.VolumeDb = Limita(t.VolumeDb, Mixer.SilenzioDb, Mixer.MassimoDb, 0);
            t.Pan = Limita(t.Pan, -1, +1, 0);
            // Anything other than "#" plus six hex digits falls back to a default colour by type.
            if (t.Colore is not { Length: 7 } || t.Colore[0] != '#' || !t.Colore.Skip(1).All(char.IsAsciiHexDigit))
                t.Colore = t.Tipo == TracciaProgetto.TipoBase ? ColoreBase : t.Tipo == TracciaProgetto.TipoCompleto ? ColoreCompleto : ColoriVoci[0];
            // Colori dello schema precedente: si portano a quelli attuali.
            t.Colore = t.Colore.ToUpperInvariant() switch
            {
                "#7D8BA6" => ColoreBase,
                "#5A6580" => ColoreCompleto,
                _ => t.Colore,
            };
            t.MandataDb = Limita(t.MandataDb, Mixer.SilenzioDb, Mixer.MassimoDb, 0);
            // Only voice tracks carry effects; base and full tracks always lose them.
            t.Effetti = t.Tipo == TracciaProgetto.TipoVoce ? t.Effetti?.Normalize() : null;
            if (t.Clip is not null)
            {
                // Clips with a non-finite position or a length of zero or less are dropped; the
                // rest are sorted by timeline start.
                t.Clip = t.Clip
                    .Where(c => c is not null && double.IsFinite(c.Inizio) && double.IsFinite(c.Sorgente)
                        && double.IsFinite(c.Durata) && c.Durata > 0)
                    .OrderBy(c => c.Inizio).ToList();
                foreach (var c in t.Clip) c.Normalize();
            }
        }
        MasterDb = Limita(MasterDb, Mixer.SilenzioDb, Mixer.MassimoDb, 0);
        Riverbero = (Riverbero ?? new()).Normalize();
        Mastering = (Mastering ?? new()).Normalize();
        // Any format other than mp3, including null or different casing, becomes wav.
        if (FormatoEsportazione != FormatoMp3) FormatoEsportazione = FormatoWav;
        TonalitaBrano = Math.Clamp(TonalitaBrano, -24, 24);
        if (string.IsNullOrWhiteSpace(Brano)) Brano = null;
        // -1 means no melody channel; valid channels are 0 to 15.
        if (CanaleMelodia is < SenzaMelodia or > 15) CanaleMelodia = null;
        foreach (var t in Tracce)
        {
            t.Spostamento = Limita(t.Spostamento, -10, +10, 0);
            if (t.VociTesto is < 0 or > Karaoke.Duetto.Tutte) t.VociTesto = null;
            // Le prove valgono solo per le voci.
            if (t.Tipo != TracciaProgetto.TipoVoce) t.Prove = null;
            t.Prove = t.Prove?.Where(p => p is not null && !string.IsNullOrWhiteSpace(p.Cartella)
                && !string.IsNullOrWhiteSpace(p.File)).ToList();
            if (t.Prove is { Count: 0 }) t.Prove = null;
            var prove = t.Prove?.Count ?? 0;
            // Choices must point to an existing take, numbered from 1: with 3 takes, values 1 to 3
            // survive and 0 or 4 are dropped.
            t.Scelte = t.Scelte?.Where(s => s.Key >= 0 && s.Value >= 1 && s.Value <= prove)
                .ToDictionary(s => s.Key, s => s.Value);
            if (t.Scelte is { Count: 0 }) t.Scelte = null;
        }
        // Markers with non-finite positions are dropped; negative ones are moved to 0 after
        // sorting, so the order still holds.
        Marker = (Marker ?? new()).Where(m => m is not null && double.IsFinite(m.Posizione))
            .OrderBy(m => m.Posizione).ToList();
        foreach (var m in Marker)
        {
            m.Posizione = Math.Max(0, m.Posizione);
            m.Nome ??= "";
        }
        return this;
    }

    /// <summary>Rimette il mix di ogni traccia — i clip copiati, non condivisi — i marker e il mix
    /// generale dello stato dato. Abbinato per file, non per indice: l'ordine delle tracce può non
    /// coincidere.</summary>
    public void Ripristina(Progetto stato)
    {
        // File doppi nello stato: il primo vince.
        var perFile = stato.Tracce.GroupBy(t => t.File, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Tracks of this project that are missing from the state keep their current mix.
        foreach (var t in Tracce)
        {
            if (!perFile.TryGetValue(t.File, out var o)) continue;
            t.Nome = o.Nome;
            t.VolumeDb = o.VolumeDb;
            t.Pan = o.Pan;
            t.Muto = o.Muto;
            t.Solo = o.Solo;
            t.Colore = o.Colore;
            // Copies, not shared references, so later edits leave the saved state untouched.
            t.Clip = o.Clip?.Select(c => c.Copia()).ToList(); // il copiato lascia intero lo stato intanto
            t.MandataDb = o.MandataDb;
            t.Effetti = o.Effetti?.Copia();
            t.Spostamento = o.Spostamento;
            t.VociTesto = o.VociTesto;
            t.Prove = o.Prove?.Select(p => p.Copia()).ToList();
            t.Scelte = o.Scelte is null ? null : new Dictionary<int, int>(o.Scelte);
        }
        Brano = stato.Brano;
        BaseDallOriginale = stato.BaseDallOriginale;
        CanaleMelodia = stato.CanaleMelodia;
        // Riverbero, Mastering and Marker are read unguarded, so the state is expected to be
        // normalized already.
        Riverbero = stato.Riverbero.Copia();
        MasterDb = stato.MasterDb;
        NormalizzaEsportazione = stato.NormalizzaEsportazione;
        Mastering = stato.Mastering.Copia();
        FormatoEsportazione = stato.FormatoEsportazione;
        // TonalitaBrano is not restored; it follows the folder description through Allinea.
        Marker = stato.Marker.Select(m => new Marker { Posizione = m.Posizione, Nome = m.Nome }).ToList();
    }

    /// <summary>
    /// NaN and infinity take the default value rather than a bound; finite values are clamped.
    /// </summary>
    internal static double Limita(double v, double min, double max, double serie) =>
        !double.IsFinite(v) ? serie : Math.Clamp(v, min, max);

    /// <summary>Applica il progetto a un mixer (abbinati per ordine delle corsie).</summary>
    public void ApplicaA(Mixer mixer)
    {
        // Tracks and channels are matched by position; extra items on either side are ignored.
        for (var i = 0; i < Math.Min(Tracce.Count, mixer.Canali.Count); i++)
        {
            var t = Tracce[i];
            var c = mixer.Canali[i];
            c.VolumeDb = t.VolumeDb;
            c.Pan = t.Pan;
            c.Muto = t.Muto;
            c.Solo = t.Solo;
            // Non-voice tracks always get a -60 dB send to the shared reverb, whatever they store.
            c.MandataDb = t.Tipo == TracciaProgetto.TipoVoce ? t.MandataDb : Mixer.SilenzioDb;
        }
        mixer.MasterDb = MasterDb;
        mixer.TonalitaBrano = TonalitaBrano;
        mixer.ImpostaRiverbero(Riverbero);
        mixer.ImpostaMastering(Mastering);
    }

    public string PercorsoTraccia(TracciaProgetto t) => Path.Combine(Cartella, t.File);

    public static readonly IReadOnlyList<string> ColoriVoci =
        ["#FF8A65", "#A99BFF", "#5ED1B4", "#FFC36B", "#6FB3FF", "#F07FB5", "#B5E07A", "#E8A07A"];
    public const string ColoreBase = "#9A9184";
    public const string ColoreCompleto = "#6E675C";
    public const string FormatoWav = "wav";

    public const string FormatoMp3 = "mp3";

    public double MasterDb { get; set; }
    public int TonalitaBrano { get; set; }
    public string? Brano { get; set; }
    public bool BaseDallOriginale { get; set; }
    /// <summary>Corsia dello strumento che suona la melodia.</summary>
    public int? CanaleMelodia { get; set; }
    public const int SenzaMelodia = -1;

    /// <summary>
    /// Reading is lenient, with any name case, trailing commas and numbers as strings or
    /// NaN/Infinity, and Normalize then repairs the values; nulls are left out on write.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    public string InJson() => JsonSerializer.Serialize(this, Json);

    public static Progetto? Da(string json)
    {
        // Only malformed JSON gives null; a literal "null" document also returns null through the
        // ?. chain.
        try { return JsonSerializer.Deserialize<Progetto>(json, Json)?.Normalize(); }
        catch (JsonException) { return null; }
    }
}

/// <summary>Lo stato di una traccia nel mix.</summary>
public sealed class TracciaProgetto
{
    public string File { get; set; } = "";
    public string Nome { get; set; } = "";
    public string Tipo { get; set; } = TipoVoce;
    public const string TipoBase = "base";
    public const string TipoVoce = "voce";
    public const string TipoCompleto = "completo";
    public string Colore { get; set; } = "";
    public double VolumeDb { get; set; }
    public double Pan { get; set; }
    public bool Muto { get; set; }
    public bool Solo { get; set; }

    /// <summary>I blocchi campionati della traccia. null in un progetto prima del taglio per blocchi:
    /// una traccia senza blocchi si ricava intera dal file, come quella nuova.</summary>
    public List<Clip>? Clip { get; set; }

    public double MandataDb { get; set; }
    public EffettiTraccia? Effetti { get; set; }

    /// <summary>Lo spostamento della traccia nel tempo, in secondi (−10...+10).</summary>
    public double Spostamento { get; set; }

    public int? VociTesto { get; set; }

    /// <summary>Le prove della voce. null quando la voce non ne ha.</summary>
    public List<Prova>? Prove { get; set; }

    /// <summary>La prova che il mix usa per ogni segmento — null quando nessuna prova è stata
    /// scelta.</summary>
    public Dictionary<int, int>? Scelte { get; set; }
}

/// <summary>Una prova della voce, con la sua cartella e il suo file.</summary>
public sealed class Prova
{
    public string Cartella { get; set; } = "";
    public string File { get; set; } = "";
    public string Nome { get; set; } = "";
    public Prova Copia() => (Prova)MemberwiseClone();
}

/// <summary>Un blocco della traccia nel montaggio: un pezzo di audio con la sua posizione sulla
/// timeline. Posizione e durata in secondi del mix; guadagno in dB. Le dissolvenze sono dentro al
/// blocco, in secondi.</summary>
public sealed class Clip
{
    public const double MassimoDb = 24;
    public double Inizio { get; set; }
    public double Sorgente { get; set; }
    public double Durata { get; set; }
    public double GuadagnoDb { get; set; }
    public double DissolvenzaIn { get; set; }
    public double DissolvenzaOut { get; set; }
    public FormaDissolvenza FormaIn { get; set; }
    public FormaDissolvenza FormaOut { get; set; }

    [JsonIgnore] public double Fine => Inizio + Durata;
    [JsonIgnore] public double FineSorgente => Sorgente + Durata;

    public Clip Copia() => (Clip)MemberwiseClone();

    internal void Normalize()
    {
        Inizio = Math.Max(0, Inizio);
        Sorgente = Math.Max(0, Sorgente);
        GuadagnoDb = Progetto.Limita(GuadagnoDb, -60, +MassimoDb, 0);
        // Each fade is first capped at the clip length, then the pair is scaled if together they
        // still exceed it.
        DissolvenzaIn = Progetto.Limita(DissolvenzaIn, 0, Durata, 0);
        DissolvenzaOut = Progetto.Limita(DissolvenzaOut, 0, Durata, 0);
        if (!Enum.IsDefined(FormaIn)) FormaIn = FormaDissolvenza.PotenzaCostante;
        if (!Enum.IsDefined(FormaOut)) FormaOut = FormaDissolvenza.PotenzaCostante;
        // Le dissolvenze non possono scavalcarsi.
        if (DissolvenzaIn + DissolvenzaOut > Durata)
        {
            // Example: length 2, fades 1.5 and 1.5, f = 2/3, giving 1 and 1.
            var f = Durata / (DissolvenzaIn + DissolvenzaOut);
            DissolvenzaIn *= f;
            DissolvenzaOut *= f;
        }
    }
}

/// <summary>Un marker sulla timeline del mix.</summary>
public sealed class Marker
{
    public double Posizione { get; set; }
    public string Nome { get; set; } = "";
}

/// <summary>I progetti delle registrazioni, in una cartella di servizio.</summary>
public sealed class ArchivioProgetti(string cartella)
{
    public const string Estensione = ".ekm";

    public string Cartella { get; } = cartella;

    public string PercorsoPer(string cartellaRegistrazione)
    {
        var origine = Path.TrimEndingDirectorySeparator(Path.GetFullPath(cartellaRegistrazione));
        // On Linux paths are case-sensitive, so the key keeps its case; elsewhere case differences
        // map to the same file.
        var chiave = OperatingSystem.IsLinux() ? origine : origine.ToUpperInvariant();
        // The first 10 hex digits of the SHA-256 keep folders with the same name apart.
        var codice = Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(chiave)))[..10];
        // Il nome leggibile aiuta a ritrovare il file a mano.
        var nome = string.Concat(Path.GetFileName(origine).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        // Capped at 80 characters so the file name stays within path limits.
        if (nome.Length > 80) nome = nome[..80];
        return Path.Combine(Cartella, $"{nome}-{codice}{Estensione}");
    }

    public Progetto Apri(CartellaRegistrazione r)
    {
        var percorso = PercorsoPer(r.Percorso);
        // A saved project that can't be read now (locked, no access) is not replaced by a new one:
        // the error goes to the caller, so no later save overwrites the mix.
        var testo = File.Exists(percorso) ? File.ReadAllText(percorso) : null;
        try
        {
            if (testo is not null)
            {
                var p = Progetto.Da(testo);
                if (p is not null)
                {
                    // A loaded project is always realigned, since files in the folder may have
                    // changed since it was saved.
                    p.Allinea(r);
                    return p;
                }
                // Un progetto che non si riesce a leggere non ferma l'apertura: si tiene da parte, si riparte da zero.
                File.Copy(percorso, percorso + ".bad", true);
                Registro.Scrivi($"Progetto rovinato, messo da parte: {percorso}.bad");
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return Progetto.Nuovo(r);
    }

    public void Salva(Progetto p)
    {
        Directory.CreateDirectory(Cartella);
        var percorso = PercorsoPer(p.Cartella);
        var tmp = percorso + ".tmp";
        // Written to a temporary file first and then moved over the target, so an interrupted save
        // does not cut the previous project short.
        File.WriteAllText(tmp, p.InJson());
        File.Move(tmp, percorso, true);
    }
}
