using System.Text.Json;
using System.Text.Json.Serialization;

namespace SELVIMEX.Core.Registrazioni;

/// <summary>
/// La descrizione di una registrazione di <b>Ixletia Karaoke Player</b>.
///
/// <para>
/// È un foglio di <b>JSON</b>: il file è <c>Registrazione.json</c>, leggibile da qualunque
/// cosa e modificabile a mano senza strumenti.
/// </para>
/// </summary>
public sealed class Descrizione
{
    /// <summary>Versione del formato della descrizione.</summary>
    public const int FormatoAttuale = 1;

    /// <summary>
    /// The reader is lenient (comments, trailing commas, any name case, numbers as strings,
    /// NaN/Infinity) because hand-edited files must still load; Normalize then reins in the odd
    /// values.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        NumberHandling = JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    [JsonPropertyName("Format")]
    public int Formato { get; set; } = FormatoAttuale;

    [JsonPropertyName("CreatedAt")]
    public DateTimeOffset? Creata { get; set; }

    /// <summary>Il nome del programma che ha registrato.</summary>
    [JsonPropertyName("Player")]
    public string? Player { get; set; }

    [JsonPropertyName("PlayerVersion")]
    public string? VersionePlayer { get; set; }

    /// <summary>La frequenza di campionamento di <b>tutto</b> il materiale della registrazione.</summary>
    [JsonPropertyName("SampleRate")]
    public int Frequenza { get; set; }

    /// <summary>La lunghezza della registrazione, in frame.</summary>
    [JsonPropertyName("Frames")]
    public long Frame { get; set; }

    /// <summary>
    /// Il file del mix <b>somma</b>.
    /// </summary>
    [JsonPropertyName("MixFile")]
    public string? FileCompleto { get; set; }

    /// <summary>
    /// Il file della traccia <b>Base</b>.
    /// </summary>
    [JsonPropertyName("BaseFile")]
    public string? FileBase { get; set; }

    /// <summary>
    /// Il guadagno del microfono, in dB.
    /// </summary>
    [JsonPropertyName("MicGainDb")]
    public double GuadagnoVociDb { get; set; }

    [JsonPropertyName("Song")]
    public BranoRegistrato? Brano { get; set; }

    [JsonPropertyName("Singers")]
    public List<string> Cantanti { get; set; } = [];

    /// <summary>Le tracce della registrazione.</summary>
    [JsonPropertyName("Tracks")]
    public List<TracciaRegistrata> Tracce { get; set; } = [];

    [JsonPropertyName("VoiceFx")]
    public JsonElement? EffettiVoce { get; set; }

    /// <summary>
    /// La mappa del tempo, <b>opzionale</b>: vuota, la posizione nel brano non si ricava.
    /// </summary>
    [JsonPropertyName("TimeMap")]
    public List<TrattoDelTempo> MappaDelTempo { get; set; } = [];

    /// <summary>
    /// Legge il file <c>Registrazione.json</c>.
    /// <para>
    /// <b>Null se manca o non si legge: la registrazione resta ascoltabile lo stesso.</b>
    /// Una descrizione vecchia o corrotta non deve togliere l'ascolto.
    /// </para>
    /// </summary>
    public static Descrizione? Leggi(string percorso)
    {
        try
        {
            // Parse errors are absorbed inside Da, so only I/O and access errors need catching
            // here.
            return File.Exists(percorso) ? Da(File.ReadAllText(percorso)) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Legge il file Descrizione, <b>null se manca o non si legge</b>: la registrazione resta
    /// ascoltabile lo stesso. Una descrizione vecchia o corrotta non deve togliere l'ascolto.
    /// </summary>
    public static Descrizione? Da(string json)
    {
        try
        {
            // A JSON "null" document deserializes to null and stays null; otherwise every result
            // passes through Normalize.
            return JsonSerializer.Deserialize<Descrizione>(json, Json)?.Normalize();
        }
        catch (Exception e) when (e is JsonException or NotSupportedException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Il JSON da scrivere nella registrazione, indentato per leggersi col testo in mano.
    /// </summary>
    public string InJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// Pareggia il dettaglio, perché la descrizione arriva anche da chi la scrive a mano.
    /// </summary>
    public Descrizione Normalize()
    {
        // Una frequenza fuori dai limiti di un audio reale vale come assente.
        if (Frequenza is < 8000 or > 384000) { Frequenza = 0; }
        // Negative counts become 0, and NaN or infinite gain becomes 0 dB, the values used when a
        // field is absent.
        if (Frame < 0) { Frame = 0; }
        if (!double.IsFinite(GuadagnoVociDb)) { GuadagnoVociDb = 0; }

        // Cantanti e tracce vuoti via; ogni traccia è "base" oppure "voice".
        Cantanti = (Cantanti ?? []).Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
        // The ?? [] guards against explicit JSON nulls, which overwrite the initializers.
        Tracce = (Tracce ?? []).Where(t => t is not null && !string.IsNullOrWhiteSpace(t.File)).ToList();
        foreach (var t in Tracce)
        {
            // Any kind other than "base" (any case) becomes "voice", unless BaseFile names this
            // file.
            t.Tipo = t.Tipo?.ToLowerInvariant() == TracciaRegistrata.TipoBase || EBaseDiNome(t.File)
                ? TracciaRegistrata.TipoBase
                : TracciaRegistrata.TipoVoce;
            if (!double.IsFinite(t.LatenzaMs)) { t.LatenzaMs = 0; }
            // Dropouts are kept sorted by starting frame and only with a positive length.
            t.Buchi = (t.Buchi ?? [])
                .Where(b => b is not null && b.Frame >= 0 && b.Lunghezza > 0)
                .OrderBy(b => b.Frame)
                .ToList();
        }

        var mappa = (MappaDelTempo ?? [])
            .Where(p => p is not null && p.Frame >= 0)
            .ToList();

        foreach (var p in mappa)
        {
            // A tempo that is zero, negative or not finite falls back to 1, normal speed; an
            // unusable SongMs becomes null.
            if (!double.IsFinite(p.Tempo) || p.Tempo <= 0) { p.Tempo = 1; }
            if (p.BranoMs is { } m && !double.IsFinite(m)) { p.BranoMs = null; }
        }

        // GroupBy keeps the input order inside each group, so Last is the point that came latest
        // in the file.
        MappaDelTempo = mappa
            .GroupBy(p => p.Frame)            // due punti sullo stesso frame: vince l'ultimo
            .Select(g => g.Last())
            .OrderBy(p => p.Frame)
            .ToList();

        if (Brano is not null)
        {
            if (!double.IsFinite(Brano.Tempo) || Brano.Tempo <= 0) { Brano.Tempo = 1; }
        }

        return this;
    }

    /// <summary>
    /// Se il file è quello che <c>BaseFile</c> indica come base.
    /// </summary>
    private bool EBaseDiNome(string file) =>
        string.Equals(FileBase, file, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// La posizione <b>nel brano</b>, in millisecondi, di un frame della registrazione;
    /// null senza mappa del tempo.
    /// </summary>
    public double? PosizioneNelBrano(long frame)
    {
        // Without a sample rate frames cannot become milliseconds, so the map is ignored.
        if (MappaDelTempo.Count == 0 || Frequenza <= 0) { return null; }

        // Frames before the first point are extrapolated backward from it.
        var punto = MappaDelTempo[0];
        foreach (var p in MappaDelTempo)
        {
            if (p.Frame > frame) { break; }
            punto = p;
        }

        // Example: at 48000 Hz, point {Frame 48000, SongMs 10000, Tempo 1.5}, frame 96000 gives
        // 10000 + 48000·1000/48000·1.5 = 11500 ms.
        return punto.BranoMs is { } b
            ? b + (frame - punto.Frame) * 1000.0 / Frequenza * punto.Tempo
            : null;
    }

    /// <summary>La traccia di un file, se la descrizione la conosce.</summary>
    public TracciaRegistrata? Traccia(string nomeFile) =>
        Tracce.FirstOrDefault(t => string.Equals(t.File, nomeFile, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Se il file è la traccia base: per il tipo che la descrizione gli dà, oppure perché è
    /// il file indicato da <c>BaseFile</c>.
    /// </summary>
    public bool EBase(string nomeFile) =>
        Traccia(nomeFile)?.Tipo == TracciaRegistrata.TipoBase || EBaseDiNome(nomeFile);
}

/// <summary>
/// Il brano in ascolto al momento della registrazione.
/// </summary>
public sealed class BranoRegistrato
{
    [JsonPropertyName("Path")]
    public string? Percorso { get; set; }

    [JsonPropertyName("Title")]
    public string? Titolo { get; set; }

    [JsonPropertyName("Artist")]
    public string? Artista { get; set; }

    [JsonPropertyName("DurationMs")]
    public long DurataMs { get; set; }

    [JsonPropertyName("Transpose")]
    public int Trasposizione { get; set; }

    [JsonPropertyName("VolumeDb")]
    public double VolumeDb { get; set; }

    [JsonPropertyName("Tempo")]
    public double Tempo { get; set; } = 1;
}

/// <summary>
/// Una traccia della registrazione: il suo file, il suo tipo, e chi e con che cosa l'ha registrata.
/// </summary>
public sealed class TracciaRegistrata
{
    public const string TipoBase = "base";
    public const string TipoVoce = "voice";

    [JsonPropertyName("Name")]
    public string? Nome { get; set; }

    /// <summary>Chi l'ha registrata.</summary>
    [JsonPropertyName("Singer")]
    public string? Cantante { get; set; }

    [JsonPropertyName("Device")]
    public string? Dispositivo { get; set; }

    [JsonPropertyName("DeviceId")]
    public string? IdDispositivo { get; set; }

    [JsonPropertyName("Channel")]
    public string? Canale { get; set; }

    [JsonPropertyName("LatencyMs")]
    public double LatenzaMs { get; set; }

    [JsonPropertyName("VoiceFx")]
    public bool EffettiVoce { get; set; }

    /// <summary>Traccia <b>muta</b>.</summary>
    [JsonPropertyName("Silent")]
    public bool Muta { get; set; }

    /// <summary>Nome del file nella cartella.</summary>
    [JsonPropertyName("File")]
    public string File { get; set; } = "";

    /// <summary>"base" oppure "voice".</summary>
    [JsonPropertyName("Kind")]
    public string Tipo { get; set; } = TipoVoce;

    [JsonPropertyName("Dropouts")]
    public List<BucoRegistrato> Buchi { get; set; } = [];
}

/// <summary>
/// Un buco nella registrazione di una traccia: da quale frame, e per quanti frame.
/// </summary>
public sealed class BucoRegistrato
{
    [JsonPropertyName("Frame")]
    public long Frame { get; set; }

    [JsonPropertyName("Frames")]
    public long Lunghezza { get; set; }
}

/// <summary>
/// Un punto della mappa del tempo: dal suo frame in poi, la posizione nel brano e il tempo
/// con cui il brano scorre.
/// </summary>
public sealed class TrattoDelTempo
{
    [JsonPropertyName("Frame")]
    public long Frame { get; set; }

    [JsonPropertyName("SongMs")]
    public double? BranoMs { get; set; }

    [JsonPropertyName("Tempo")]
    public double Tempo { get; set; } = 1;
}
