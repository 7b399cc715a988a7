using System.Text;
using SELVIMEX.Core.Brani.Lyrics;

namespace SELVIMEX.Core.Brani.Kfn;

/// <summary>File KaraFun (<c>.kfn</c>): un contenitore con musica, immagini, sottotitoli e activeX, eventualmente cifrato con la chiave 128 bit del tag <c>FLID</c>.</summary>
public sealed class KfnFile
{
    /// <summary>Estensione dei file KaraFun.</summary>
    public const string Extension = ".kfn";
    /// <summary>Dimensione massima di un tag, per non cedere a intestazioni corrotte.</summary>
    private const int MaxTagLength = 16 * 1024 * 1024;
    /// <summary>Numero massimo di voci accettato nell'indice.</summary>
    private const int MaxEntries = 10_000;

    private readonly Func<Stream> _open;

    /// <summary>Valori di testo dell'intestazione (<c>NAME</c>, <c>DATE</c>, <c>PVEW</c>, <c>FLID</c>…).</summary>
    public IReadOnlyDictionary<string, byte[]> TextTags { get; private init; } = new Dictionary<string, byte[]>();
    /// <summary>Voci del contenitore nell'ordine dell'indice.</summary>
    public IReadOnlyList<KfnEntry> Entries { get; private init; } = [];

    private KfnFile(Func<Stream> open) { _open = open; }

    /// <summary>True se il percorso ha l'estensione <c>.kfn</c>.</summary>
    public static bool IsKfnPath(string path) => Path.GetExtension(path).Equals(Extension, StringComparison.OrdinalIgnoreCase);

    /// <summary>Condizione SQL che riconosce i file KaraFun senza usare la fingerprint.</summary>
    public static string SqlCondition(string pathColumn) => pathColumn + " LIKE '%.kfn'";

    /// <summary>Apre e analizza il file; i dati restano a disco e si leggono a richiesta.</summary>
    public static KfnFile Open(string path) => Parse(() => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.RandomAccess));

    /// <summary>Analizza il file; ogni voce che serve apre un proprio canale tramite la fabbrica.</summary>
    public static KfnFile Parse(Func<Stream> open)
    {
        // Each caller gets its own stream from the factory; this one only reads the header and
        // index and is closed before returning.
        using var input = open();
        using var r = new BinaryReader(input, Encoding.ASCII, true);
        // Needs at least the four signature bytes plus one tag name; anything shorter or with
        // another signature is rejected before the tag loop.
        if (input.Length < 8 || !r.ReadBytes(4).AsSpan().SequenceEqual("KFNB"u8)) throw new InvalidDataException("Non è un file KaraFun.");

        var tags = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        string tag;
        do
        {
            // Tags are four ASCII bytes followed by a type byte: type 1 carries a 32-bit value
            // that is skipped, type 2 a length-prefixed byte block that is kept.
            tag = Encoding.ASCII.GetString(r.ReadBytes(4));
            var type = r.ReadByte();
            if (type == 1) r.ReadUInt32();
            else if (type == 2)
            {
                var len = r.ReadInt32();
                // The length is checked against the remaining file before ReadBytes, so a corrupt
                // header cannot trigger a 16 MB allocation past the end.
                if (len is < 0 or > MaxTagLength || input.Position + len > input.Length) throw new InvalidDataException("Intestazione KaraFun non valida.");
                // A repeated tag overwrites the earlier value; only the last occurrence survives.
                tags[tag] = r.ReadBytes(len);
            }
            else throw new InvalidDataException("Intestazione KaraFun non valida.");
        } while (tag != "ENDH");

        // The index follows ENDH directly: an entry count, then per entry a name length, the raw
        // name and five 32-bit fields.
        var count = r.ReadInt32();
        if (count is < 0 or > MaxEntries) throw new InvalidDataException("Indice KaraFun non valido.");
        var index = new List<(byte[] Raw, int Type, int Length, int Offset, int Packed, int Encrypted)>(count);
        for (var i = 0; i < count; i++)
        {
            var len = r.ReadInt32();
            // Names longer than 4096 bytes are treated as a damaged index rather than read.
            if (len is < 0 or > 4096) throw new InvalidDataException("Indice KaraFun non valido.");
            var raw = r.ReadBytes(len);
            index.Add((raw, r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32()));
        }
        // Entry offsets are relative to the first byte after the index, so the base is taken only
        // once the whole index has been read.
        var base0 = input.Position;
        var entries = new List<KfnEntry>(count);
        foreach (var e in index)
        {
            // The offset is reinterpreted as unsigned, so a negative value becomes a large one and
            // fails the bounds check below instead of pointing before the data.
            var position = base0 + (uint)e.Offset;
            // Entries that are negative or run past the end of the file are dropped silently, so
            // Entries can be shorter than the declared count.
            if (e.Length >= 0 && e.Packed >= 0 && position + e.Packed <= input.Length)
                entries.Add(new KfnEntry(e.Raw, (KfnEntryType)e.Type, e.Length, position, e.Packed, e.Encrypted != 0));
        }

        var key = tags.GetValueOrDefault("FLID");
        // A FLID that is not exactly 16 bytes counts as missing, so encrypted entries then fail in
        // OpenEntry rather than decrypting with a wrong key.
        return new KfnFile(open) { TextTags = tags, Entries = entries, Key = key is { Length: 16 } ? key : null, Length = input.Length };
    }

    /// <summary>Chiave di cifratura dal tag <c>FLID</c> dell'intestazione, o null se manca o non è di 16 byte.</summary>
    public byte[]? Key { get; private init; }
    /// <summary>Dimensione del file in byte.</summary>
    public long Length { get; private init; }

    /// <summary>Legge la voce applicando eventuale decompressione e decifratura.</summary>
    public Stream OpenEntry(KfnEntry entry)
    {
        // Fails early when the key is missing, before opening a stream that would have to be
        // closed again.
        if (entry.Encrypted && Key is null) throw new InvalidDataException("File KaraFun cifrato senza chiave.");
        var raw = _open();
        // If the entry stream constructor throws, the freshly opened stream is disposed here; on
        // success the entry stream takes ownership of it.
        try { return new KfnEntryStream(raw, entry, entry.Encrypted ? Key : null); }
        catch { raw.Dispose(); throw; }
    }

    /// <summary>Copia la voce in un buffer. Adatta a voci di poche centinaia di KB (i testi dei sottotitoli, i plugin).</summary>
    public byte[] ReadEntry(KfnEntry entry)
    {
        using var s = OpenEntry(entry);
        // Sized to the declared unpacked length; ReadExactly throws if the stream ends sooner.
        var b = new byte[entry.Length];
        s.ReadExactly(b);
        return b;
    }

    /// <summary>La prima voce con il nome grezzo indicato.</summary>
    public KfnEntry? FindEntry(ReadOnlySpan<byte> rawName)
    {
        foreach (var e in Entries) if (e.NameIs(rawName)) return e;
        return null;
    }

    /// <summary>song.ini del file, già decodificato, o null se non c'è.</summary>
    public KfnSongIni? ReadSongIni()
    {
        var e = Entries.FirstOrDefault(e => e.Type == KfnEntryType.SongIni);
        return e is null ? null : KfnSongIni.Parse(ReadEntry(e));
    }

    /// <summary>La voce della musica registrata in song.ini, o la prima voce di tipo musica.</summary>
    public KfnEntry? MusicEntry(KfnSongIni? ini)
    {
        // A Source name that matches no entry falls back to the first music entry, as if song.ini
        // had none.
        if (ini?.SourceName is { } name && FindEntry(name) is { } e) return e;
        return Entries.FirstOrDefault(e => e.Type == KfnEntryType.Music);
    }

    /// <summary>Titolo e artista: intestazione, poi song.ini; stringhe vuote se mancano.</summary>
    public (string Title, string Artist) TitleAndArtist(KfnSongIni? ini, int? codePage = null)
    {
        var decode = KfnSongIni.Decoder(codePage);
        string? Pick(string tag, string key)
        {
            var raw = TextTags.GetValueOrDefault(tag);
            var s = raw is null ? null : decode(raw).Trim();
            // A header tag that is missing, or blank after trimming, falls back to the matching
            // [General] key.
            if (string.IsNullOrEmpty(s)) s = ini?.GeneralValue(key) is { } v ? decode(v).Trim() : null;
            return string.IsNullOrEmpty(s) ? null : s;
        }
        return (Pick("TITL", "Title") ?? "", Pick("ARTS", "Artist") ?? "");
    }

    /// <summary>Immagine di sfondo del video: l'effetto libreria attivo di song.ini, se esiste tra le voci.</summary>
    public KfnEntry? BackgroundEntry(KfnSongIni? ini)
        => ini?.BackgroundImageName is { } n && FindEntry(n) is { Type: KfnEntryType.Image } e ? e : null;
}

/// <summary>song.ini di KaraFun: sorgente della musica, effetti e testi.</summary>
public sealed class KfnSongIni
{
    private readonly List<(string Name, Dictionary<string, byte[]> Values)> _sections = [];

    /// <summary>Analizza il testo; i valori restano grezzi perché il Latin-1 basta a ritrovare i nomi dei file.</summary>
    public static KfnSongIni Parse(byte[] bytes)
    {
        var ini = new KfnSongIni();
        Dictionary<string, byte[]>? current = null;
        // Skips a UTF-8 BOM; otherwise lines are scanned as raw bytes so non-ASCII values survive
        // until decoded.
        var i = bytes.AsSpan().StartsWith("\uFEFF"u8) ? 3 : 0;
        while (i < bytes.Length)
        {
            var nl = bytes.AsSpan(i).IndexOf((byte)0x0A);
            var end = nl < 0 ? bytes.Length : i + nl;
            // Drops the CR of CRLF line endings.
            var line = bytes.AsSpan(i, end - i).TrimEnd((byte)0x0D);
            i = end + 1;
            if (line.Length >= 2 && line[0] == '[' && line[^1] == ']')
                ini._sections.Add((Encoding.ASCII.GetString(line[1..^1]).Trim(), current = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase)));
            else
            {
                var eq = line.IndexOf((byte)'=');
                // Key=value lines before the first section are ignored; keys are case-insensitive
                // and a later duplicate wins.
                if (current is not null && eq > 0)
                    current[Encoding.ASCII.GetString(line[..eq]).Trim()] = line[(eq + 1)..].ToArray();
            }
        }
        return ini;
    }

    /// <summary>
    /// Only the first [General] section counts; with none, the tuple default gives a null
    /// dictionary.
    /// </summary>
    private Dictionary<string, byte[]>? General => _sections.FirstOrDefault(s => s.Name.Equals("General", StringComparison.OrdinalIgnoreCase)).Values;
    /// <summary>
    /// Any section whose name starts with "Eff" is an effect, in file order.
    /// </summary>
    private IEnumerable<Dictionary<string, byte[]>> Effects => _sections.Where(s => s.Name.StartsWith("Eff", StringComparison.OrdinalIgnoreCase)).Select(s => s.Values);

    /// <summary>Valore grezzo di una voce di [General], o null.</summary>
    public byte[]? GeneralValue(string key) => General?.GetValueOrDefault(key);

    /// <summary>Nome del file musicale registrato in Source=numero,nome.</summary>
    public byte[]? SourceName
    {
        get
        {
            if (GeneralValue("Source") is not { } v) return null;
            var comma = Array.IndexOf(v, (byte)',');
            var second = comma < 0 ? -1 : Array.IndexOf(v, (byte)',', comma + 1);
            // Source is "number,number,name": the name is everything after the second comma,
            // commas inside it included. Example: "1,I,song.mp3" gives "song.mp3".
            return second >= 0 && second + 1 < v.Length ? v[(second + 1)..] : null;
        }
    }

    /// <summary>Nome dell'immagine di sfondo: LibImage dell'effetto di libreria abilitato.</summary>
    public byte[]? BackgroundImageName
        => Effects.Where(IsEnabled).Select(e => e.GetValueOrDefault("LibImage")).FirstOrDefault(v => v is { Length: > 0 });

    /// <summary>Segmenti sincronizzati di tutte le pagine abilitate, in millisecondi, una sillaba per istante di sincronia.</summary>
    public List<SyltLyricItem> Lyrics(int? codePage = null)
    {
        var decode = Decoder(codePage);
        var lines = new List<List<SyltLyricItem>>();
        foreach (var eff in Effects)
        {
            var count = Int(eff, "TextCount") ?? 0;
            if (!IsEnabled(eff) || count <= 0) continue;
            var syncs = Syncs(eff);
            var s = 0;
            // Sync points are consumed in order across all of the effect's texts; once they run
            // out, the remaining text lines are skipped.
            for (var c = 0; c < count && s < syncs.Count; c++)
            {
                if (eff.GetValueOrDefault("Text" + c.ToString(System.Globalization.CultureInfo.InvariantCulture)) is not { } raw) continue;
                var syllables = Syllables(decode(raw));
                var page = new List<SyltLyricItem>();
                foreach (var syllable in syllables)
                {
                    if (s >= syncs.Count) break;
                    // Each syllable takes the next sync time; the other fields are fixed
                    // placeholders here, and the Id is assigned after sorting.
                    page.Add(new SyltLyricItem("", syncs[s++], syllable, false, 500, 0));
                }
                if (page.Count == 0) continue;
                // The last syllable of each text line ends a line, for SegmentIntoLines.
                page[^1] = page[^1] with { IsLineBreak = true };
                lines.Add(page);
            }
        }
        // Pages from different effects are merged by the time of their first syllable, then
        // numbered kfn-0, kfn-1… in that order.
        return Id3LyricsParser.SegmentIntoLines(lines.OrderBy(l => l[0].Timestamp).SelectMany(l => l).Select((s, i) => s with { Id = $"kfn-{i}" }).ToList());
    }

    /// <summary>Una sillaba per tratto di voce: '/' separa le sillabe, lo spazio chiude la parola, '_' è uno spazio dentro la sillaba.</summary>
    internal static List<string> Syllables(string text)
    {
        var list = new List<string>();
        var cur = new System.Text.StringBuilder();
        void Flush() { if (cur.Length > 0) list.Add(cur.ToString()); cur.Clear(); }
        foreach (var ch in text)
        {
            switch (ch)
            {
                case '/': Flush(); break;
                case ' ':
                    // A space closes the syllable and stays on its end; repeated spaces, or a
                    // space right after '/', attach at most one space to the previous syllable.
                    if (cur.Length > 0) { cur.Append(' '); Flush(); }
                    else if (list.Count > 0 && !list[^1].EndsWith(' ')) list[^1] += " ";
                    break;
                case '_': cur.Append(' '); break;
                default: cur.Append(ch); break;
            }
        }
        Flush();
        return list;
    }

    private static List<long> Syncs(Dictionary<string, byte[]> eff)
    {
        var list = new List<long>();
        // Reads Sync0, Sync1… and stops at the first missing index, so a gap hides every later
        // group.
        for (var g = 0; ; g++)
        {
            if (eff.GetValueOrDefault("Sync" + g.ToString(System.Globalization.CultureInfo.InvariantCulture)) is not { } raw) break;
            foreach (var part in Encoding.ASCII.GetString(raw).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                if (long.TryParse(part, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var ms) && ms >= 0) list.Add(ms * 10);
        }
        return list;
    }

    /// <summary>
    /// A missing or unreadable Enabled counts as enabled, since null != 0.
    /// </summary>
    private static bool IsEnabled(Dictionary<string, byte[]> eff) => Int(eff, "Enabled") != 0;
    private static int? Int(Dictionary<string, byte[]> values, string key)
        => values.GetValueOrDefault(key) is { } v && int.TryParse(Encoding.ASCII.GetString(v), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null;

    /// <summary>Decodifica UTF-8 se valido; altrimenti pagina di codice indicata, poi Latin-1.</summary>
    public static Func<byte[], string> Decoder(int? codePage)
    {
        var strict = new UTF8Encoding(false, true);
        Encoding? fallback = null;
        // The code-pages provider is registered before GetEncoding, which otherwise knows only the
        // built-in encodings.
        if (codePage is { } p) { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); fallback = Encoding.GetEncoding(p); }
        return b =>
        {
            // The UTF-8 decoder throws on invalid bytes, so only text that is valid UTF-8 is read
            // as UTF-8.
            try { return strict.GetString(b); }
            catch (DecoderFallbackException) { return fallback?.GetString(b) ?? TextDecoding.DecodeLatin1(b, 0, b.Length); }
        };
    }
}
