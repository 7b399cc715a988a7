/*
 * Parses a RIFF/WAVE header by walking chunks until it has read "fmt " and reached "data", and
 * records where the samples start and how many whole frames they hold. After construction, Leggi
 * reads whole frames from the current position into a float span, turning 8/16/24/32-bit PCM or
 * 32/64-bit float into floats, and Vai moves to a frame. _frame and the stream position advance
 * together, so seeking should go through Vai. The reader disposes the stream both in Dispose and
 * when the constructor fails.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace SELVIMEX.Core.Audio;

/// <summary>
/// Legge un file WAV campione per campione.
/// </summary>
public sealed class LettoreWav : IDisposable
{
    private const ushort FormatoPcm = 1;
    private const ushort FormatoFloat = 3;
    private const ushort FormatoEsteso = 65534;

    private readonly Stream _stream;
    private readonly long _inizioDati;
    private readonly int _bytePerCampione;
    private readonly bool _float;
    private long _frame;
    private byte[] _buffer = Array.Empty<byte>();

    /// <summary>
    /// The path also serves as the name in error messages; other processes may still write, rename
    /// or delete the file while it is open.
    /// </summary>
    public LettoreWav(string percorso)
        : this(new FileStream(percorso, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, 64 * 1024), percorso) { }

    public LettoreWav(Stream stream, string nome = "")
    {
        _stream = stream;
        try
        {
            Span<byte> intestazione = stackalloc byte[12];
            LeggiTutto(intestazione);
            if (!intestazione[..4].SequenceEqual("RIFF"u8)
                || !intestazione.Slice(8, 4).SequenceEqual("WAVE"u8))
                throw new InvalidDataException($"{nome}: non è un file WAV.");

            bool formatoLetto = false;
            ushort formato = 0, bit = 0;

            Span<byte> intestazioneChunk = stackalloc byte[8];
            while (true)
            {
                // A short read here means the stream ended before any "data" chunk was found.
                if (_stream.Read(intestazioneChunk) < 8)
                    throw new InvalidDataException($"{nome}: mancano i dati audio.");
                uint lunghezza = BinaryPrimitives.ReadUInt32LittleEndian(intestazioneChunk[4..]);

                if (intestazioneChunk[..4].SequenceEqual("fmt "u8))
                {
                    if (lunghezza < 16)
                        throw new InvalidDataException($"{nome}: formato rovinato.");
                    // The whole chunk is read so that extra bytes, such as the extensible fields,
                    // are consumed; the fields used sit at offsets 0, 2, 4 and 14.
                    byte[] fmt = new byte[lunghezza];
                    LeggiTutto(fmt);
                    formato = BinaryPrimitives.ReadUInt16LittleEndian(fmt);
                    Canali = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(2));
                    Frequenza = (int)BinaryPrimitives.ReadUInt32LittleEndian(fmt.AsSpan(4));
                    bit = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(14));
                    // For the extensible format, the real format code is the first two bytes of
                    // the subformat at offset 24.
                    if (formato == FormatoEsteso && lunghezza >= 40)
                        formato = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(24));
                    formatoLetto = true;
                    // RIFF chunks are padded to an even length, so an odd fmt chunk is followed by
                    // one pad byte.
                    if ((lunghezza & 1) == 1)
                        _stream.Seek(1, SeekOrigin.Current);
                }
                else if (intestazioneChunk[..4].SequenceEqual("data"u8))
                {
                    if (!formatoLetto)
                        throw new InvalidDataException($"{nome}: i dati audio arrivano prima del formato.");
                    _inizioDati = _stream.Position;
                    long restanti = _stream.Length - _inizioDati;
                    // A length of 0 or 0xFFFFFFFF is taken as unknown and the rest of the stream
                    // is used; otherwise the length is capped by what the stream holds, e.g.
                    // 1,000,000 declared with 600,000 left gives 600,000.
                    long durata = lunghezza == 0 || lunghezza == uint.MaxValue
                        ? restanti : Math.Min(lunghezza, restanti);
                    _bytePerCampione = bit / 8;
                    _float = formato == FormatoFloat;
                    bool ok = (formato == FormatoPcm && bit is 8 or 16 or 24 or 32)
                        || (formato == FormatoFloat && (bit == 32 || bit == 64));
                    if (!ok || Canali == 0 || Frequenza <= 0)
                        throw new NotSupportedException($"{nome}: formato WAV non supportato ({formato}, {bit} bit).");
                    // Integer division drops a trailing partial frame: 600,000 bytes of 16-bit
                    // stereo is 4 bytes per frame, giving 150,000 frames.
                    Frame = durata / (_bytePerCampione * Canali);
                    break;
                }
                else
                {
                    // Unknown chunks are skipped with their pad byte, which needs a seekable
                    // stream.
                    _stream.Seek(lunghezza + (lunghezza & 1), SeekOrigin.Current);
                }
            }
            BitPerCampione = bit;
            InFloat = _float;
        }
        catch
        {
            // Whatever the failure, the stream is closed before rethrowing, including a stream
            // passed in by the caller.
            _stream.Dispose();
            throw;
        }
    }

    public int Canali { get; }
    public int Frequenza { get; }
    public int BitPerCampione { get; }
    public bool InFloat { get; }
    public long Frame { get; }
    public TimeSpan Durata => TimeSpan.FromSeconds((double)Frame / Frequenza);
    public long Posizione => _frame;

    public void Vai(long frame)
    {
        // Clamped to 0..Frame; at Frame the next Leggi returns 0.
        _frame = Math.Clamp(frame, 0, Frame);
        _stream.Position = _inizioDati + (_frame * _bytePerCampione * Canali);
    }

    /// <summary>Riempie il buffer con il prossimo blocco audio. 0 vuol dire fine brano.</summary>
    public int Leggi(Span<float> destinazione)
    {
        // Only whole frames are read and the count returned is in frames: 1025 floats in stereo
        // gives 512 frames, further capped by the frames left.
        int daLeggere = (int)Math.Min(destinazione.Length / Canali, Frame - _frame);
        if (daLeggere <= 0)
            return 0;

        int campioni = daLeggere * Canali;
        int dimensione = campioni * _bytePerCampione;
        if (_buffer.Length < dimensione)
            _buffer = new byte[dimensione];

        var grezzo = _buffer.AsSpan(0, dimensione);
        int letti = 0;
        while (letti < dimensione)
        {
            int n = _stream.Read(grezzo[letti..]);
            if (n == 0)
                break;
            letti += n;
        }
        // If the stream ends early, the rest of the block becomes zeros (silence) and the position
        // still advances by the full count.
        if (letti < dimensione)
            grezzo[letti..].Clear();

        Converti(grezzo, destinazione[..campioni]);
        _frame += daLeggere;
        return daLeggere;
    }

    private void Converti(ReadOnlySpan<byte> b, Span<float> d)
    {
        switch (_bytePerCampione, _float)
        {
            case (1, false):
                // 8-bit WAV is unsigned around 128: 0 maps to -1 and 255 to about 0.992.
                for (int i = 0; i < d.Length; i++) d[i] = (b[i] - 128) / 128f;
                break;
            case (2, false):
                for (int i = 0; i < d.Length; i++) d[i] = BinaryPrimitives.ReadInt16LittleEndian(b[(i * 2)..]) / 32768f;
                break;
            case (3, false):
                int r = 0, l = 0;
                while (r < d.Length)
                {
                    // The three bytes go into the top of an int and the arithmetic shift right by
                    // 8 sign-extends: bytes 00 00 80 become -8388608, which maps to -1.
                    d[r++] = ((b[l] << 8 | b[l + 1] << 16 | b[l + 2] << 24) >> 8) / 8388608f;
                    l += 3;
                }
                break;
            case (4, false):
                for (int i = 0; i < d.Length; i++) d[i] = BinaryPrimitives.ReadInt32LittleEndian(b[(i * 4)..]) / 2147483648f;
                break;
            case (4, true):
                for (int i = 0; i < d.Length; i++) d[i] = BinaryPrimitives.ReadSingleLittleEndian(b[(i * 4)..]);
                break;
            default:
                // The only format left after the constructor's check is 64-bit float.
                for (int i = 0; i < d.Length; i++) d[i] = (float)BinaryPrimitives.ReadDoubleLittleEndian(b[(i * 8)..]);
                break;
        }
    }

    private void LeggiTutto(Span<byte> b)
    {
        int letti = 0;
        while (letti < b.Length)
        {
            int n = _stream.Read(b[letti..]);
            // Header reads throw on truncation, while Leggi fills a short read with silence.
            if (n == 0)
                throw new InvalidDataException("File WAV troncato.");
            letti += n;
        }
    }

    public void Dispose() => _stream.Dispose();
}
