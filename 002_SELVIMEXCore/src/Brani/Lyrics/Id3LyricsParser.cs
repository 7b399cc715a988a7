using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SELVIMEX.Core.Brani.Lyrics
{
    public static partial class Id3LyricsParser
    {
        public const long FallbackDurationMs = 180_000;

        private const long LineBreakPauseMs = 2_500;
        private const int MaxLineChars = 52;

        private const int TimeFormatMpegFrames = 1;
        private const double MpegFrameMs = 26.122;

        private const double DurationTolerance = 1.5;
        private const double OutlierShare = 0.9;

        private const int ProbeOverscan = 64 * 1024;
        private const int TailSize = 64 * 1024;

        // SYLT content type for chords
        private const byte ChordContentType = 5;

        public const string VoicesDescription = "IxletiaVoices";

        [GeneratedRegex(@"^[/\\@\r\n]+")]
        private static partial Regex LineMarkerPrefix();

        [GeneratedRegex(@"[/\\@\r\n]+$")]
        private static partial Regex LineMarkerSuffix();

        [GeneratedRegex(@"[\r\n]+")]
        private static partial Regex InnerNewlines();

        /// <summary>`[mm:ss.xx]`; the fraction may use `.`, `:` or `,` and have 1–3 digits</summary>
        [GeneratedRegex(@"\[([0-9]{1,3}):([0-9]{2})(?:[.:,]([0-9]{1,3}))?\]")]
        private static partial Regex LrcTimeTag();

        [GeneratedRegex(@"<([0-9]{1,3}):([0-9]{2})(?:[.:,]([0-9]{1,3}))?>")]
        private static partial Regex LrcWordTag();

        [GeneratedRegex(@"^\[offset:\s*([+-]?[0-9]+)\s*\]", RegexOptions.IgnoreCase)]
        private static partial Regex LrcOffsetLine();

        [GeneratedRegex(@"^\[(ti|ar|al|by|offset|length|re|ve|kr):", RegexOptions.IgnoreCase)]
        private static partial Regex LrcMetadataLine();

        [GeneratedRegex(@"\r\n|\r|\n")]
        private static partial Regex NewLine();

        [GeneratedRegex(@"[/\\]+")]
        private static partial Regex SlashSeparators();

        public static ParsedLyricsResult ParseFile(string path, long durationMs = FallbackDurationMs)
            => ParseBytes(File.ReadAllBytes(path), durationMs);

        public static ParsedLyricsResult ParseStream(
            Stream input, long durationMs = FallbackDurationMs)
        {
            using var ms = new MemoryStream();
            input.CopyTo(ms);
            return ParseBytes(ms.ToArray(), durationMs);
        }

        public static ParsedLyricsResult ParseBytes(
            byte[] bytes, long durationMs = FallbackDurationMs)
        {
            var result = ParseId3v2(bytes, durationMs);
            if (result.Items.Count > 0)
                return result;

            var l3 = Lyrics3v2Text(bytes);
            if (l3 == null)
                return result;

            var items = SegmentIntoLines(NormalizeTimestamps(
                ParseLrcText(l3, durationMs), durationMs));
            return result with { Lyrics = items, Source = LyricsSource.Lyrics3 };
        }

        /// <summary>
        /// Reads only the tag regions: the ID3v2 head (up to the audio, with some
        /// overscan) and the Lyrics3v2 block at the end, so that a local file does
        /// not have to be read whole. Returns the same <see cref="ParsedLyricsResult"/>
        /// as ParseBytes.
        /// </summary>
        public static ParsedLyricsResult ProbeFile(string path)
        {
            var (head, tail) = ReadHeadAndTail(path);
            return ProbeBuffers(head, tail);
        }

        public static ParsedLyricsResult ProbeBuffers(
            byte[] head, byte[] tail, long durationMs = FallbackDurationMs)
        {
            var result = ParseId3v2(head, durationMs);
            if (result.Items.Count > 0)
                return result;

            var l3 = Lyrics3v2Text(tail);
            if (l3 == null)
                return result;

            var items = SegmentIntoLines(NormalizeTimestamps(
                ParseLrcText(l3, durationMs), durationMs));
            return result with { Lyrics = items, Source = LyricsSource.Lyrics3 };
        }

        /// <summary>ID3v2 head + tail holding the Lyrics3v2 block, without reading the audio if possible.</summary>
        public static (byte[] Head, byte[] Tail) ReadHeadAndTail(string path)
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read, 4096, FileOptions.RandomAccess);
            return ReadHeadAndTail(fs);
        }

        public static (byte[] Head, byte[] Tail) ReadHeadAndTail(Stream fs)
        {
            long length = fs.Length;

            // ID3v2 head: header + the entire declared body, plus overscan in
            // case the tag runs on past its declared size (see FindAudioStart).
            var h = new byte[10];
            int id3Body = fs.ReadAtLeast(h, 10, false) == 10
                          && h[0] == 'I' && h[1] == 'D' && h[2] == '3'
                ? DecodeSynchSafe(h, 6) : 0;
            // Clamped to the file length so that a short file or an oversized declared body never
            // reads past the end.
            var head = new byte[Math.Min(length, 10L + id3Body + ProbeOverscan)];
            fs.Position = 0;
            fs.ReadExactly(head);

            // The Lyrics3v2 tag sits immediately before the ID3v1.
            var tail = new byte[Math.Min(length, TailSize)];
            // For files shorter than TailSize the tail is the whole file.
            fs.Position = length - tail.Length;
            fs.ReadExactly(tail);
            int l3 = Lyrics3v2BlockSize(tail);
            // A size no larger than the tail already read needs nothing more, and one larger than
            // the file cannot be a real block.
            if (l3 > tail.Length && l3 <= length)
            {
                // The block is larger than the tail read: read it again whole.
                // If the tag still does not match, Lyrics3v2Text says so.
                tail = new byte[l3];
                fs.Position = length - l3;
                fs.ReadExactly(tail);
            }
            return (head, tail);
        }

        private static int Lyrics3v2BlockSize(byte[] tail)
        {
            int end = tail.Length;
            if (end >= 128 && TextDecoding.DecodeLatin1(tail, end - 128, 3) == "TAG")
                end -= 128;
            if (end < 15 || TextDecoding.DecodeLatin1(tail, end - 9, 9) != "LYRICS200")
                return 0;
            return int.TryParse(TextDecoding.DecodeLatin1(tail, end - 15, 6),
                       NumberStyles.None, CultureInfo.InvariantCulture, out int size)
                ? size + 15 + (tail.Length - end) : 0;
        }

        // =================================================================
        // ID3v2 (2.2 / 2.3 / 2.4): SYLT / USLT / TIT2 / TPE1
        // =================================================================

        private static ParsedLyricsResult ParseId3v2(byte[] bytes, long durationMs)
        {
            if (bytes.Length < 10 || bytes[0] != 'I' || bytes[1] != 'D' || bytes[2] != '3')
                return new ParsedLyricsResult(null, null, null, LyricsSource.None);

            int version = bytes[3];
            byte flags = bytes[5];
            bool unsync = (flags & 0x80) != 0;
            bool exthdr = (flags & 0x40) != 0;
            int size = DecodeSynchSafe(bytes, 6);
            if (size <= 0)
                return new ParsedLyricsResult(null, null, null, LyricsSource.None);

            // A declared size larger than the buffer is cut to what was actually read.
            int tagEnd = Math.Min(bytes.Length, 10 + size);
            // Extend the tag up to the first audio frame sync after its declared
            // end, in case the declared size is too small.
            int tagScanEnd = Math.Max(tagEnd, FindAudioStart(bytes, tagEnd));
            var tag = bytes[10..tagScanEnd];
            if (unsync)
                tag = RemoveUnsynchronisation(tag);

            // The extended header is skipped after unsynchronisation has been removed, so its size
            // is read from the restored bytes.
            int pos = exthdr ? SkipExtendedHeader(tag, version) : 0;

            string? title = null, artist = null;
            var sylt = new List<SyltLyricItem>();
            var uslt = new List<SyltLyricItem>();
            List<(long Timestamp, int Voices)>? voiceSegments = null;
            IReadOnlyList<string>? voiceNames = null;
            List<(long Start, string Text)>? chordLine = null;

            int idLen = version <= 2 ? 3 : 4;
            int hdrLen = version <= 2 ? 6 : 10;

            while (pos + hdrLen <= tag.Length)
            {
                // Frame ids are uppercase letters and digits only; a zero byte of padding ends the
                // frame list.
                if (!IsValidFrameId(tag, pos, idLen))
                    break; // padding (0x00) or garbage

                string id = TextDecoding.DecodeLatin1(tag, pos, idLen);
                int fsize = version <= 2
                    ? DecodeInt24(tag, pos + 3)
                    : (version >= 4 ? DecodeSynchSafe(tag, pos + 4) : DecodeInt32(tag, pos + 4));
                // Only v2.3 and later frame headers carry a second flags byte; v2.2 has none.
                int flags2 = version >= 3 && pos + 9 < tag.Length ? tag[pos + 9] : 0;

                int dataStart = pos + hdrLen;
                // A frame claiming more data than remains is cut to the tag end; a size of zero or
                // less stops the scan.
                fsize = Math.Min(fsize, tag.Length - dataStart);
                if (fsize <= 0) break;

                // In v2.4 the data-length-indicator flag puts a 4-byte length before the data; it
                // is skipped, and a frame of 4 bytes or less keeps it.
                if (version >= 4 && (flags2 & 0x01) != 0 && fsize > 4)
                {
                    dataStart += 4; fsize -= 4; // data length indicator
                }

                var data = tag[dataStart..(dataStart + fsize)];
                // v2.4 can unsynchronise single frames through a flag; earlier versions only do it
                // for the whole tag.
                if (version >= 4 && (flags2 & 0x02) != 0)
                    data = RemoveUnsynchronisation(data);

                pos = dataStart + fsize;

                switch (id)
                {
                    case "TIT2" or "TT2":
                        title = NullIfBlank(DecodeTextFrame(data));
                        break;
                    case "TPE1" or "TP1":
                        artist = NullIfBlank(DecodeTextFrame(data));
                        break;
                    case "SYLT" or "SLT":
                        // Byte 5 is the content type; a frame of 5 bytes or fewer has none and is
                        // treated as lyrics.
                        if (data.Length > 5 && data[5] == ChordContentType)
                        {
                            // A chord frame becomes the chord line, not lyrics.
                            chordLine = ParseSyltFrame(data, durationMs)
                                .Select(i => (i.Timestamp, i.Text.Trim())).ToList();
                        }
                        else
                        {
                            var parsed = ParseSyltFrame(data, durationMs);
                            // A later frame replaces an earlier one only if it yields entries, so
                            // an empty frame cannot wipe out lyrics already read.
                            if (parsed.Count > 0) sylt = parsed;
                        }
                        break;
                    case "USLT" or "ULT":
                        var text = ParseUsltFrame(data, durationMs);
                        if (text.Count > 0) uslt = text;
                        break;
                    case "TXXX" or "TXX":
                        var segments = ParseVoicesFrame(data, out var names);
                        if (segments != null)
                        {
                            voiceSegments = segments;
                            voiceNames = names;
                        }
                        break;
                }
            }

            // Voice counts are applied only to SYLT items; USLT and LRC lines keep their default.
            if (voiceSegments != null)
                sylt = ApplyVoices(sylt, voiceSegments);

            // Synchronised lyrics take precedence over USLT whenever both are present.
            var items = sylt.Count > 0 ? sylt : uslt;
            var source = sylt.Count > 0 ? LyricsSource.Sylt
                : (uslt.Count == 0 ? LyricsSource.None
                : (uslt[0].Id.StartsWith("lrc-", StringComparison.Ordinal) ? LyricsSource.UsltLrc
                   : LyricsSource.UsltPlain));

            items = SegmentIntoLines(NormalizeTimestamps(items, durationMs));
            return new ParsedLyricsResult(title, artist, items, source, chordLine, voiceNames);
        }

        /// <summary>
        /// Layout of the <b>SYLT</b> frame: byte 0 = text encoding,
        /// bytes 1–3 = ISO 639-2 language, byte 4 = timestamp format
        /// (1 = MPEG frames, 2 = ms), byte 5 = content type, then a
        /// terminated content descriptor and the entries: terminated text +
        /// 32-bit timestamp.
        /// </summary>
        private static List<SyltLyricItem> ParseSyltFrame(byte[] frame, long durationMs)
        {
            if (frame.Length < 7) return new List<SyltLyricItem>();

            int encoding = (sbyte)frame[0];
            bool wide = encoding == 1 || encoding == 2;
            int timeFormat = frame[4];

            int pos = SkipTerminatedString(frame, 6, wide); // description

            // In some frames a chord block follows the entries inside the same
            // frame; with single-byte text the entries stop where it starts.
            int end = wide ? frame.Length : ChordBlockStart(frame, pos);

            var words = new List<string>();
            var stamps = new List<long>();
            while (pos < end)
            {
                int tStart = pos;
                int tEnd = FindTerminator(frame, pos, end, wide);
                string text = tEnd > tStart
                    ? TextDecoding.Decode(frame, tStart, tEnd - tStart, encoding) : "";
                pos = tEnd + (wide ? 2 : 1);
                // An entry whose 4-byte timestamp would run past the end is dropped together with
                // its text.
                if (pos + 4 > end) break;

                words.Add(text);
                // The 32-bit timestamp is unsigned; the uint cast keeps values at or above 2^31
                // from turning negative.
                stamps.Add(unchecked((uint)DecodeInt32(frame, pos)));
                pos += 4;
            }

            bool mpegFrames = TimestampsAreMpegFrames(timeFormat, stamps, durationMs);
            var items = new List<SyltLyricItem>(words.Count);
            for (int i = 0; i < words.Count; i++)
            {
                // One MPEG frame is taken as 26.122 ms, so 1 000 frames become 26 122 ms; the cast
                // truncates the fraction.
                long ts = mpegFrames ? (long)(stamps[i] * MpegFrameMs) : stamps[i];
                items.Add(new SyltLyricItem($"sylt-{i}", ts, words[i]));
            }
            return items;
        }

        /// <summary>
        /// Start of a chord block embedded in a SYLT frame: a null byte followed by
        /// three letters [A–Za–z] (language), an encoding of 1 or 2 and the chord
        /// content type. Returns the data length if there is none.
        /// </summary>
        private static int ChordBlockStart(byte[] data, int from)
        {
            bool IsLetter(byte c) => (c is >= 0x41 and <= 0x5A) || (c is >= 0x61 and <= 0x7A);
            for (int i = from; i <= data.Length - 6; i++)
            {
                // The null byte is the terminator of the previous entry; it is taken as a block
                // start only when three ASCII letters, an encoding of 1 or 2 and the chord content
                // type follow.
                if (data[i] != 0 || !IsLetter(data[i + 1]) || !IsLetter(data[i + 2])
                    || !IsLetter(data[i + 3])) continue;
                byte type = data[i + 4];
                if ((type is 1 or 2) && data[i + 5] == ChordContentType) return i;
            }
            return data.Length;
        }

        /// <summary>
        /// The frame may claim MPEG frames while the timestamps are really in ms.
        /// Converts only if the converted maximum stays within the duration and
        /// either the raw maximum exceeds the duration tolerance or the converted
        /// value is closer to the duration.
        /// </summary>
        private static bool TimestampsAreMpegFrames(int timeFormat,
            List<long> rawTimestamps, long durationMs)
        {
            if (timeFormat != TimeFormatMpegFrames) return false;
            if (rawTimestamps.Count == 0) return false;

            long maxRaw = rawTimestamps.Max();
            if (maxRaw <= 0 || durationMs <= 0) return false;

            double labeled = maxRaw;
            double converted = maxRaw * MpegFrameMs;
            // Frames that would convert to a time past the end of the track are taken to be
            // milliseconds already.
            if (converted > durationMs) return false;
            // A raw maximum beyond 1.5 × duration cannot be milliseconds, so it is read as frames;
            // e.g. 6 000 frames × 26.122 = 156 732 ms fits a 180 000 ms track, while 6 000 ms
            // would only be 6 s.
            if (labeled > durationMs * DurationTolerance) return true;
            return Math.Abs(durationMs - converted) < Math.Abs(durationMs - labeled);
        }

        // --- TXXX voices frame (JSON) -> voice counts -----------------------

        /// <summary>
        /// Reads a <b>TXXX</b> frame if its description is <see cref="VoicesDescription"/> and
        /// returns its segmentation: list of (start in ms, voices) + optional names.
        /// Returns the segments sorted by start; null if the frame is not ours
        /// or if the <c>segments</c> array could not be parsed.
        /// </summary>
        private static List<(long Timestamp, int Voices)>? ParseVoicesFrame(byte[] data,
            out IReadOnlyList<string>? names)
        {
            names = null;
            if (data.Length < 2) return null;

            int encoding = (sbyte)data[0];
            bool wide = encoding == 1 || encoding == 2;

            int descEnd = FindTerminator(data, 1, data.Length, wide);
            string description = TextDecoding.Decode(data, 1, descEnd - 1, encoding);
            // A byte-order mark decoded into the description would otherwise stop it from
            // matching.
            if (description.Trim('\uFEFF') != VoicesDescription) return null;

            int pos = SkipTerminatedString(data, 1, wide);
            string json = TextDecoding.Decode(data, pos, data.Length - pos, encoding)
                .Trim('\0', '\uFEFF');

            try
            {
                using var doc = JsonDocument.Parse(json);
                var segments = new List<(long Timestamp, int Voices)>();
                foreach (var s in doc.RootElement.GetProperty("segments").EnumerateArray())
                    segments.Add((s[0].GetInt64(), s[1].GetInt32()));

                if (doc.RootElement.TryGetProperty("names", out var namesEl)
                    && namesEl.ValueKind == JsonValueKind.Array)
                    names = [.. namesEl.EnumerateArray().Select(
                        v => v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "")];

                // ApplyVoices relies on this ascending order to stop at the first later segment.
                return segments.OrderBy(s => s.Timestamp).ToList();
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException
                                       or KeyNotFoundException or IndexOutOfRangeException
                                       or FormatException)
            {
                return null; // malformed frame: ignore it
            }
        }

        /// <summary>
        /// Gives each line the voice count in force at its timestamp
        /// (1 before the first segment).
        /// </summary>
        private static List<SyltLyricItem> ApplyVoices(List<SyltLyricItem> items,
            List<(long Timestamp, int Voices)> segments) =>
            items.ConvertAll(item =>
            {
                int v = 1;
                foreach (var (ts, sv) in segments)
                {
                    // Segments are sorted by start, so the loop stops at the first one after the
                    // item and keeps the last that began at or before it.
                    if (ts > item.Timestamp) break;
                    v = sv;
                }
                // Counts below 1 from the JSON are raised to 1.
                return item with { Voices = Math.Max(1, v) };
            });

        private static List<SyltLyricItem> ParseUsltFrame(byte[] data, long durationMs)
        {
            if (data.Length < 5) return new List<SyltLyricItem>();
            int encoding = (sbyte)data[0];
            bool wide = encoding == 1 || encoding == 2;

            int pos = SkipTerminatedString(data, 4, wide); // description
            if (pos >= data.Length) return new List<SyltLyricItem>();
            string lrc = TextDecoding.Decode(data, pos, data.Length - pos, encoding);
            return ParseLrcText(lrc, durationMs);
        }

        // =================================================================
        // LRC / free text (as embedded in USLT or Lyrics3)
        // =================================================================

        /// <summary>
        /// Lines: <code>[mm:ss{.|:|,}xx] text</code> with optional
        /// <c>&lt;mm:ss.xx&gt;</c> word tags. Untimed text is spread evenly
        /// over the duration.
        /// </summary>
        public static List<SyltLyricItem> ParseLrcText(string rawText, long durationMs)
        {
            var items = new List<SyltLyricItem>();
            var plainLines = new List<string>();
            int counter = 0;
            long offset = 0;

            foreach (var l in NewLine().Split(rawText))
            {
                var line = l.Trim();
                if (line.Length == 0) continue;

                // Extension [offset:±ms]: subtracted from every timestamp
                // (a positive offset shows the lyrics earlier).
                var offsetMatch = LrcOffsetLine().Match(line);
                if (offsetMatch.Success)
                {
                    offset = long.Parse(offsetMatch.Groups[1].Value,
                        NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
                    continue;
                }
                if (LrcMetadataLine().IsMatch(line)) continue;

                // A line may carry several leading time tags; the same text is then repeated at
                // each of those times.
                var tags = LrcTimeTag().Matches(line);
                if (tags.Count == 0)
                {
                    // Untimed text: each "/" or "\" starts a new verse,
                    // a leading "@" is dropped.
                    foreach (var s in SlashSeparators().Split(line))
                    {
                        string verse = (s.StartsWith('@') ? s[1..] : s).Trim();
                        if (verse.Length > 0) plainLines.Add(verse);
                    }
                    continue;
                }

                // The text begins after the last tag, so tags that repeat at the start of the line
                // stay out of the text.
                var lastTag = tags[^1];
                string text = line[(lastTag.Index + lastTag.Length)..].Trim();
                var words = WordSegments(text);

                long baseMs = TagMs(tags[0]);
                foreach (Match tag in tags)
                {
                    long lineMs = TagMs(tag);
                    if (words.Count == 0)
                    {
                        items.Add(new SyltLyricItem($"lrc-{counter++}", lineMs,
                            text.Length == 0 ? "♪" : text, IsLineBreak: true));
                        continue;
                    }
                    for (int k = 0; k < words.Count; k++)
                    {
                        var (wordMs, chunk) = words[k];
                        bool last = k == words.Count - 1;
                        items.Add(new SyltLyricItem(
                            $"lrc-{counter++}",
                            (wordMs ?? baseMs) + lineMs - baseMs,
                            last ? chunk.TrimEnd() : chunk,
                            IsLineBreak: last));
                    }
                }
            }

            if (offset != 0)
                items = items.ConvertAll(i => i with { Timestamp = Math.Max(0, i.Timestamp - offset) });

            // Plain lines are used only when no line has a time tag; when timed lines are present,
            // untimed text is dropped.
            if (items.Count == 0 && plainLines.Count > 0)
            {
                // No timed lines: spread the plain lines evenly over the duration
                long step = Math.Max(3000, (durationMs - 6000L) / plainLines.Count);
                long ms = 3000;
                foreach (var plain in plainLines)
                {
                    items.Add(new SyltLyricItem($"gen-{counter++}", ms, plain,
                        IsLineBreak: true, Duration: step));
                    ms += step;
                }
            }
            return items.OrderBy(i => i.Timestamp).ToList();
        }

        /// <summary>
        /// Splits the line at its <c>&lt;mm:ss.xx&gt;</c> word tags. Without word tags
        /// the result is empty; text before the first tag becomes a chunk without
        /// a time (null).
        /// </summary>
        private static List<(long? Ms, string Text)> WordSegments(string text)
        {
            var words = new List<(long? Ms, string Text)>();
            var matches = LrcWordTag().Matches(text);
            if (matches.Count == 0) return words;

            // Text before the first word tag has no time of its own and later takes the line time.
            AddWord(null, text[..matches[0].Index]);
            for (int i = 0; i < matches.Count; i++)
            {
                int from = matches[i].Index + matches[i].Length;
                int to = i + 1 < matches.Count ? matches[i + 1].Index : text.Length;
                AddWord(TagMs(matches[i]), text[from..to]);
            }
            return words;

            void AddWord(long? ms, string segment)
            {
                if (segment.Length == 0) return;
                // Whitespace only between tags is added to the previous chunk; with no previous
                // chunk it is dropped.
                if (segment.Trim().Length == 0)
                {
                    // Separator between two word tags ("<a> <b>"): it belongs to the previous chunk.
                    if (words.Count > 0)
                        words[^1] = (words[^1].Ms, words[^1].Text + segment);
                    return;
                }
                words.Add((ms, segment));
            }
        }

        /// <summary>fractions: 1 digit ×100, 2 digits ×10, 3 digits = ms</summary>
        private static long TagMs(System.Text.RegularExpressions.Match match)
        {
            long minutes = long.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            long seconds = long.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            string frac = match.Groups[3].Value;
            long ms = frac.Length switch
            {
                0 => 0,
                1 => long.Parse(frac, CultureInfo.InvariantCulture) * 100,
                2 => long.Parse(frac, CultureInfo.InvariantCulture) * 10,
                _ => long.Parse(frac, CultureInfo.InvariantCulture)
            };
            // Example: [01:02.5] gives (60 + 2) × 1000 + 500 = 62 500 ms.
            return (minutes * 60 + seconds) * 1000 + ms;
        }

        // =================================================================
        // Normalization of timestamps
        // =================================================================

        public static List<SyltLyricItem> NormalizeTimestamps(
            IReadOnlyList<SyltLyricItem> items, long durationMs)
        {
            if (items.Count == 0) return new List<SyltLyricItem>();

            var ordered = items.OrderBy(i => i.Timestamp).ToList();
            long maxTs = ordered[^1].Timestamp;
            // Short or unknown durations (10 s or less) and all-zero timestamps give no reliable
            // reference, so the items are only sorted.
            if (maxTs <= 0 || durationMs <= 10_000) return ordered;

            double tolerance = durationMs * DurationTolerance;

            // All within tolerance of the duration: nothing to fix.
            if (maxTs <= tolerance) return ordered;

            // Mostly within tolerance: drop the trailing outliers.
            int inTolerance = ordered.FindLastIndex(i => i.Timestamp <= tolerance) + 1;
            // With OutlierShare 0.9, ten items of which nine sit within tolerance count as mostly
            // in range: the tenth is dropped and nothing is rescaled.
            if (inTolerance >= ordered.Count * OutlierShare)
                return ordered[..inTolerance];

            double scale;
            // Tries dividing by 10, 100 and 1000 in turn and keeps the first that brings the
            // largest timestamp within tolerance; e.g. duration 200 000 ms gives a tolerance of
            // 300 000, so a maximum of 2 500 000 is scaled by 0.1 to 250 000.
            if (maxTs / 10.0 <= tolerance) scale = 0.1;
            else if (maxTs / 100.0 <= tolerance) scale = 0.01;
            else if (maxTs / 1000.0 <= tolerance) scale = 0.001;
            else return ordered; // no power of ten fits

            return ordered.ConvertAll(i => i with { Timestamp = (long)(i.Timestamp * scale) });
        }

        // =================================================================
        // Segmentation into lines
        // =================================================================

        /// <summary>
        /// Calculates the duration of each item (to the next one, clamped to
        /// 100 ms–8 s, 3 s for the last) and sets <c>IsLineBreak</c> at line ends
        /// (marked item, long pause or line character budget reached).
        /// </summary>
        public static List<SyltLyricItem> SegmentIntoLines(IReadOnlyList<SyltLyricItem> items)
        {
            if (items.Count == 0) return new List<SyltLyricItem>();

            var cleaned = new List<SyltLyricItem>(items.Count);
            var markerBefore = new bool[items.Count];
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                string raw = item.Text;
                // The markers are recorded before stripping; a leading one ends the previous line
                // and a trailing one ends this line.
                markerBefore[i] = LineMarkerPrefix().IsMatch(raw);
                bool markerAfter = LineMarkerSuffix().IsMatch(raw);
                string stripped = LineMarkerPrefix().Replace(raw, "");
                stripped = LineMarkerSuffix().Replace(stripped, "");
                stripped = InnerNewlines().Replace(stripped, " ");
                cleaned.Add(item with { Text = stripped, IsLineBreak = markerAfter || item.IsLineBreak });
            }

            // A marker at the start of an item ends the PREVIOUS line.
            for (int i = 1; i < cleaned.Count; i++)
                if (markerBefore[i]) cleaned[i - 1] = cleaned[i - 1] with { IsLineBreak = true };

            int charBudget = 0;
            for (int i = 0; i < cleaned.Count; i++)
            {
                var current = cleaned[i];
                var next = i + 1 < cleaned.Count ? cleaned[i + 1] : null;

                long duration = next != null
                    ? Math.Clamp(next.Timestamp - current.Timestamp, 100, 8000)
                    : 3000;
                // Characters are counted from the start of the current line; reaching 52 ends the
                // line at this item and resets the count.
                charBudget += current.Text.Trim().Length;

                long gap = next != null ? next.Timestamp - current.Timestamp : 0;
                bool newLine = current.IsLineBreak
                               || next == null
                               || gap >= LineBreakPauseMs
                               || charBudget >= MaxLineChars;
                if (newLine) charBudget = 0;

                cleaned[i] = current with { Duration = duration, IsLineBreak = newLine };
            }

            // Blank items are removed only after durations are set, so the item before one still
            // holds its time up to the blank.
            return cleaned.FindAll(i => !string.IsNullOrWhiteSpace(i.Text));
        }

        // =================================================================
        // Auxiliary functions
        // =================================================================

        /// <summary>
        /// Lyrics3 v2: the tag is at the end (just before a 128-byte ID3v1 tag,
        /// if any) and ends with a 6-digit size followed by "LYRICS200".
        /// Fields (3-char id + 5-digit size + content) follow "LYRICSBEGIN";
        /// the text is in the LYR field. Returns the content of the first LYR
        /// field decoded as Latin-1, or null.
        /// </summary>
        private static string? Lyrics3v2Text(byte[] bytes)
        {
            static int? ToInt(string s) => int.TryParse(s, NumberStyles.None,
                CultureInfo.InvariantCulture, out int v) ? v : null;
            string Ascii(int from, int length) => TextDecoding.DecodeLatin1(bytes, from, length);

            int end = bytes.Length;
            if (end >= 128 && Ascii(end - 128, 3) == "TAG")
                end -= 128; // trailing ID3v1 tag

            if (end < 15 || Ascii(end - 9, 9) != "LYRICS200")
                return null;

            int cursor = end - 15;
            if (ToInt(Ascii(cursor, 6)) is not { } size)
                return null;

            int listEnd = cursor; // "LYRICSBEGIN" + fields, before the size
            int listBegin = listEnd - size;
            // The size counts from "LYRICSBEGIN" up to the size digits, so it points back to the
            // start of the block.
            if (listBegin < 0 || Ascii(listBegin, 11) != "LYRICSBEGIN")
                return null;

            int pos = listBegin + 11;
            while (pos + 8 <= listEnd)
            {
                string kind = Ascii(pos, 3);
                if (ToInt(Ascii(pos + 3, 5)) is not { } len)
                    return null;
                pos += 8;
                // A field running past the list end makes the whole block invalid rather than
                // reading into the size digits.
                if (len < 0 || pos + len > listEnd)
                    return null;
                if (kind == "LYR")
                    return Ascii(pos, len);
                pos += len;
            }
            return null;
        }

        private static bool IsValidFrameId(byte[] data, int offset, int length)
        {
            for (int i = 0; i < length; i++)
            {
                byte b = data[offset + i];
                bool ok = (b >= 'A' && b <= 'Z') || (b >= '0' && b <= '9');
                if (!ok) return false;
            }
            return true;
        }

        private static string? NullIfBlank(string s)
            => string.IsNullOrWhiteSpace(s) ? null : s;

        private static int FindTerminator(byte[] data, int from, int end, bool wideChars)
        {
            if (wideChars)
            {
                // UTF-16 terminators are searched on even steps from the start, so a zero byte
                // that belongs to a character is not taken as the end.
                for (int i = from; i + 1 < end; i += 2)
                    if (data[i] == 0 && data[i + 1] == 0) return i;
                return end;
            }
            for (int i = from; i < end; i++)
                if (data[i] == 0) return i;
            return end;
        }

        private static int SkipTerminatedString(byte[] data, int from, bool wideChars)
        {
            int terminator = FindTerminator(data, from, data.Length, wideChars);
            // Clamped, so that a missing terminator gives the data length and callers find nothing
            // after it.
            return Math.Min(data.Length, terminator + (wideChars ? 2 : 1));
        }

        private static string DecodeTextFrame(byte[] data)
        {
            if (data.Length < 2) return "";
            int encoding = (sbyte)data[0];
            return TextDecoding.Decode(data, 1, data.Length - 1, encoding).Trim('\0', ' ');
        }

        /// <summary>
        /// Undoes the unsynchronisation scheme: 0xFF 0x00 → 0xFF.
        /// Returns the input itself if nothing was removed.
        /// </summary>
        private static byte[] RemoveUnsynchronisation(byte[] data)
        {
            var output = new byte[data.Length];
            int writePos = 0;
            int readPos = 0;
            while (readPos < data.Length)
            {
                byte value = data[readPos];
                output[writePos++] = value;
                readPos++;
                if (value == 0xFF && readPos < data.Length && data[readPos] == 0x00)
                    readPos++;
            }
            // When no byte was removed the input array is returned as it is, with no copy.
            return writePos == data.Length ? data : output[..writePos];
        }

        /// <summary>
        /// Skips the optional ID3v2.3/2.4 extended header; returns the position
        /// of the first frame, clamped to the body length.
        /// </summary>
        private static int SkipExtendedHeader(byte[] body, int majorVersion)
        {
            if (body.Length < 4) return body.Length;

            int size = majorVersion < 4
                ? 4 + DecodeInt32(body, 0)                    // v2.3: 4 + size (no synchsafe)
                : DecodeSynchSafe(body, 0);                   // v2.4: size includes itself
            return Math.Clamp(size, 0, body.Length);
        }

        private static int DecodeSynchSafe(byte[] bytes, int offset)
        {
            // Too few bytes left decodes as 0; ParseId3v2 then treats a size of 0 as no tag.
            if (offset + 3 >= bytes.Length) return 0;
            return ((bytes[offset] & 0x7F) << 21)
                 | ((bytes[offset + 1] & 0x7F) << 14)
                 | ((bytes[offset + 2] & 0x7F) << 7)
                 | (bytes[offset + 3] & 0x7F);
        }

        private static int DecodeInt32(byte[] bytes, int offset)
        {
            if (offset + 3 >= bytes.Length) return 0;
            return ((bytes[offset] & 0xFF) << 24)
                 | ((bytes[offset + 1] & 0xFF) << 16)
                 | ((bytes[offset + 2] & 0xFF) << 8)
                 | (bytes[offset + 3] & 0xFF);
        }

        private static int DecodeInt24(byte[] bytes, int offset)
        {
            if (offset + 2 >= bytes.Length) return 0;
            return ((bytes[offset] & 0xFF) << 16)
                 | ((bytes[offset + 1] & 0xFF) << 8)
                 | (bytes[offset + 2] & 0xFF);
        }

        /// <summary>
        /// MPEG Layer III frame sync: 0xFF followed by 0xFA/0xFB (MPEG-1)
        /// or 0xF2/0xF3 (MPEG-2). Returns -1 if none is found.
        /// </summary>
        private static int FindAudioStart(byte[] bytes, int from)
        {
            // Begins at the declared tag end so that 0xFF bytes inside the tag body are not
            // matched.
            for (int i = from; i < bytes.Length - 1; i++)
            {
                if (bytes[i] != 0xFF) continue;
                byte next = bytes[i + 1];
                if (next is 0xF2 or 0xF3 or 0xFA or 0xFB)
                    return i;
            }
            return -1;
        }
    }
}
