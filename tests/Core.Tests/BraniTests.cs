/*
 * Tests loading karaoke songs with BranoKaraoke.Carica from the formats it reads: KAR (also
 * wrapped in an RMI RIFF), LRC with line and word tags, an MP3 carrying lyrics written by
 * TagKaraoke, and KFN whose Song.ini is AES-encrypted. It also tests BaseOriginale, which re-times
 * and re-pitches a song against a recording. Every input is built inside the test, binary layouts
 * byte by byte, in a temporary folder removed on Dispose.
 */
using System.Security.Cryptography;
using System.Text;
using SELVIMEX.Core.Audio;
using SELVIMEX.Core.Brani;
using SELVIMEX.Core.Brani.Lyrics;
using SELVIMEX.Core.Karaoke;
using N = NAudio.Midi;

namespace Core.Tests;

public sealed class BraniTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("brani").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string Path_(string name) => Path.Combine(_dir, name);

    /// <summary>A KAR at 480 ticks per quarter: 120 BPM, then 60 BPM from tick 960 (= 1000 ms).
    /// Melody on MIDI channel 1 and drums on channel 10 under every syllable; chords on channel 2
    /// under every syllable and between them too.</summary>
    private string Kar()
    {
        // Two tracks: track 0 holds the tempos and the karaoke marker, track 1 the title, artist,
        // notes and syllables.
        var ev = new N.MidiEventCollection(1, 480);
        ev.AddTrack();
        ev.AddTrack();
        ev[0].Add(new N.TempoEvent(500_000, 0));
        // At 120 BPM a quarter of 480 ticks lasts 500 ms, so tick 960 falls at 1000 ms; after it
        // each quarter lasts 1000 ms.
        ev[0].Add(new N.TempoEvent(1_000_000, 960));
        ev[0].Add(new N.TextEvent("@KMIDI KARAOKE FILE", N.MetaEventType.TextEvent, 0));
        ev[1].Add(new N.TextEvent("@TSong", N.MetaEventType.TextEvent, 0));
        ev[1].Add(new N.TextEvent("@TArtist", N.MetaEventType.TextEvent, 0));
        (string, long)[] syllables = [("Hel", 480), ("lo ", 720), ("world", 960), ("/Se", 1440), ("cond", 1680)];
        // Adds a note-on 100 ticks long at velocity 100, with its matching note-off, to track 1.
        void Note(int channel, long tick, int note)
        {
            var on = new N.NoteOnEvent(tick, channel, note, 100, 100);
            ev[1].Add(on);
            ev[1].Add(on.OffEvent);
        }
        // Drums and chords come first, so a tie would go to them.
        foreach (var tick in syllables.Select(s => s.Item2).Append(1200).Order())
        {
            // Tick 1200 lies between syllables, and there only chords play, no drum.
            if (tick != 1200) Note(10, tick, 36);
            foreach (var note in new[] { 48, 52, 55 }) Note(2, tick, note);
        }
        foreach (var (text, tick) in syllables)
        {
            // The leading "/" of "/Se" starts a new line, which is why the text splits into "Hello
            // world" and "Second".
            ev[1].Add(new N.TextEvent(text, N.MetaEventType.TextEvent, tick));
            Note(1, tick, 64);
        }
        foreach (var track in ev)
            track.Add(new N.MetaEvent(N.MetaEventType.EndTrack, 0, 2000));
        ev.PrepareForExport();
        var path = Path_("song.kar");
        N.MidiFile.Export(path, ev);
        return path;
    }

    [Fact]
    public void KarLoadsLinesTimesAndMelodyChannel()
    {
        var b = BranoKaraoke.Carica(Kar());

        Assert.Equal(LyricsSource.Midi, b.Fonte);
        Assert.Equal(("Song", "Artist"), (b.Titolo, b.Artista));
        Assert.Equal(["Hello world", "Second"], b.Righe.Select(r => r.Testo));
        // Ticks 480, 720 and 960 give 500, 750 and 1000 ms at 120 BPM; the second line at tick
        // 1440 is 1000 ms plus 480 ticks at 60 BPM, so 2000 ms.
        Assert.Equal([500.0, 750, 1000], b.Righe[0].Sillabe.Select(s => s.Ms));
        Assert.Equal(2000, b.Righe[1].InizioMs);
        // The melody is found on MIDI channel 1, reported as index 0, although drums and chords
        // start with every syllable.
        Assert.Equal(0, b.CanaleMelodiaAuto);
        // With null it returns the five melody notes and none from the other channels.
        Assert.Equal(5, b.Melodia(null).Count);
    }

    [Fact]
    public void RmiUnwrapsTheMidiInsideRiff()
    {
        var smf = File.ReadAllBytes(Kar());
        var riff = new MemoryStream();
        var w = new BinaryWriter(riff);
        // The RIFF size counts the form type "RMID" (4), the data chunk header (8) and the SMF
        // bytes.
        w.Write("RIFF"u8); w.Write(4 + 8 + smf.Length); w.Write("RMID"u8);
        w.Write("data"u8); w.Write(smf.Length); w.Write(smf);
        File.WriteAllBytes(Path_("song.rmi"), riff.ToArray());

        Assert.Equal(2, BranoKaraoke.Carica(Path_("song.rmi")).Righe.Count);
    }

    [Fact]
    public void LrcWithLineAndWordTags()
    {
        // "[mm:ss.xx]" starts a line and "<mm:ss.xx>" a word; "[ar:...]" is a tag and yields no
        // line.
        File.WriteAllText(Path_("song.lrc"), "[ar:Someone]\n[00:01.00]<00:01.00>Hel<00:01.50>lo\n[00:02.50]World\n");

        var b = BranoKaraoke.Carica(Path_("song.lrc"));

        Assert.Equal(LyricsSource.LrcFile, b.Fonte);
        Assert.Equal(["Hello", "World"], b.Righe.Select(r => r.Testo));
        Assert.Equal([1000.0, 1500], b.Righe[0].Sillabe.Select(s => s.Ms));
        Assert.Equal(2500, b.Righe[1].InizioMs);
    }

    [Fact]
    public void ExportedMp3ReopensWithItsLyricsAndVoices()
    {
        // 20 silent MPEG-1 Layer III frames, 128 kbit/s at 44.1 kHz: 417 bytes each.
        var mp3 = Path_("mix.mp3");
        var frame = new byte[417];
        frame[0] = 0xFF; frame[1] = 0xFB; frame[2] = 0x90; frame[3] = 0x00;
        File.WriteAllBytes(mp3, [.. Enumerable.Repeat(frame, 20).SelectMany(f => f)]);
        // A timed line with one syllable per given start in seconds: the song syllable gets that
        // time in ms and length 100, the timed syllable lasts 0.3 s, and the line ends 0.4 s after
        // its last start.
        static RigaNelTempo Riga(int voci, params (double Inizio, string Testo)[] s) =>
            new(0, new RigaBrano(0, [.. s.Select(x => new SillabaBrano(x.Inizio * 1000, 100, x.Testo))], voci),
                s[0].Inizio, s[^1].Inizio + 0.4, [.. s.Select(x => new SillabaNelTempo(x.Inizio, x.Inizio + 0.3, x.Testo))]);
        // The export starts at 1 s of the recording: the first line falls before it and stays out.
        RigaNelTempo[] righe = [Riga(1, (0.5, "Gone")), Riga(1, (2.0, "Ciao "), (2.5, "mondo")), Riga(2, (3.0, "Ancòra"))];

        // Written with a 1.0 s start and two voice names.
        TagKaraoke.Scrivi(mp3, "Titolo", "Artista", righe, 1.0, ["Anna", "Bruno"]);
        var b = BranoKaraoke.Carica(mp3);

        Assert.Equal(LyricsSource.Sylt, b.Fonte);
        Assert.Equal(("Titolo", "Artista"), (b.Titolo, b.Artista));
        Assert.Equal(["Ciao mondo", "Ancòra"], b.Righe.Select(r => r.Testo));
        // Times come back relative to the export start: 2.0, 2.5 and 3.0 s become 1000, 1500 and
        // 2000 ms.
        Assert.Equal([1000.0, 1500, 2000], b.Righe.SelectMany(r => r.Sillabe).Select(s => s.Ms));
        // The voice count of each line survives the round trip.
        Assert.Equal([1, 2], b.Righe.Select(r => r.Voci));
        Assert.Equal(["Anna", "Bruno"], b.NomiVoci);
    }

    [Fact]
    public void KfnWithEncryptedSongIni()
    {
        // Syllables are split by "/", and Sync0 holds one time per syllable in hundredths of a
        // second: 100 becomes 1000 ms and 450 becomes 4500 ms.
        var ini = Encoding.UTF8.GetBytes("[General]\r\nArtist=Kfn Artist\r\n[Eff1]\r\nTextCount=2\r\n" +
            "Text0=Hel/lo world\r\nText1=Se/cond\r\nSync0=100,150,200,400,450\r\n");
        var key = RandomNumberGenerator.GetBytes(16);
        using var aes = Aes.Create();
        aes.Key = key;
        // A random 16-byte key, later stored in the FLID tag; the ini is zero-filled up to a
        // 16-byte boundary and encrypted in ECB with no padding, so its plain length must be
        // written separately.
        var packed = aes.EncryptEcb(ini.Concat(new byte[16 - ini.Length % 16]).ToArray(), PaddingMode.None);
        var kfn = new MemoryStream();
        var w = new BinaryWriter(kfn);
        // Each header tag is four ASCII letters, a type byte of 2, a 32-bit length and the value.
        void Tag(string name, byte[] value) { w.Write(Encoding.ASCII.GetBytes(name)); w.Write((byte)2); w.Write(value.Length); w.Write(value); }
        w.Write("KFNB"u8);
        Tag("TITL", "Kfn Song"u8.ToArray());
        Tag("FLID", key);
        // ENDH closes the header; the directory follows with one entry.
        w.Write("ENDH"u8); w.Write((byte)1); w.Write(0);
        // Entry name "Song.ini", preceded by its length of 8.
        w.Write(1); w.Write(8); w.Write("Song.ini"u8);
        // The entry's fields include the ini's plain length and the encrypted length; the
        // encrypted bytes follow at offset 0.
        w.Write(1); w.Write(ini.Length); w.Write(0); w.Write(packed.Length); w.Write(1);
        w.Write(packed);
        File.WriteAllBytes(Path_("song.kfn"), kfn.ToArray());

        var b = BranoKaraoke.Carica(Path_("song.kfn"));

        Assert.Equal(LyricsSource.Kfn, b.Fonte);
        Assert.Equal(("Kfn Song", "Kfn Artist"), (b.Titolo, b.Artista));
        Assert.Equal(["Hello world", "Second"], b.Righe.Select(r => r.Testo));
        Assert.Equal([1000.0, 1500, 2000, 4000, 4500], b.Righe.SelectMany(r => r.Sillabe).Select(s => s.Ms));
    }

    [Fact]
    public void BaseOriginaleChangesTempoAndPitch()
    {
        const int sr = 44100;
        void Wav(string path, double hz)
        {
            using var wav = new ScrittoreWav(path, sr, 1, FormatoWav.Float32);
            wav.Scrivi([.. Enumerable.Range(0, 2 * sr).Select(i => 0.5f * MathF.Sin(2 * MathF.PI * (float)hz * i / sr))]);
        }
        Wav(Path_("song.wav"), 440);
        Wav(Path_("rec.wav"), 300);
        // One segment from 0 to infinity; the assertions below show song time running twice as
        // fast as recording time.
        var mappa = new MappaBrano([new MappaBrano.Tratto(0, double.PositiveInfinity, 0, 2)]);

        // 12 semitones, one octave up, written to out.wav.
        BaseOriginale.Rendi(Path_("song.wav"), mappa, Path_("rec.wav"), Path_("out.wav"), 12);

        using var r = new LettoreWav(Path_("out.wav"));
        var x = new float[r.Frame * r.Canali];
        r.Leggi(x);
        // The output is stereo, so the even samples are the left channel; its 2 s length matches
        // the recording and not the song.
        var left = x.Where((_, i) => i % 2 == 0).ToArray();
        Assert.Equal(2 * sr, left.Length);
        // Twice as fast: the 2 s song lasts 1 s of the recording, then silence.
        var end = Array.FindLastIndex(left, v => Math.Abs(v) > 0.01) / (double)sr;
        // The last sample above 0.01 must fall near 1 s.
        Assert.InRange(end, 0.95, 1.05);
        // An octave up: 880 Hz, counted by rising zero crossings over 0.2-0.8 s.
        var crossings = Enumerable.Range((int)(0.2 * sr), (int)(0.6 * sr)).Count(i => left[i - 1] < 0 && left[i] >= 0);
        // At 880 Hz there are 528 rising crossings in 0.6 s; 870 to 890 Hz is accepted.
        Assert.InRange(crossings / 0.6, 870, 890);
    }
}
