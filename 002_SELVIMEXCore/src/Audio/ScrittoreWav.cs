using System.Buffers.Binary;
using SELVIMEX.Core.Effetti;

namespace SELVIMEX.Core.Audio;

/// <summary>
/// Scrittore WAV per le esportazioni: PCM 24 bit o float 32 bit, campioni
/// interleaved.
/// </summary>
public sealed class ScrittoreWav : IDisposable
{
    private readonly Stream _stream;
    private readonly FormatoWav _formato;
    private readonly int _bytePerCampione;
    private long _byteDati;
    private bool _chiuso;

    /// <summary>Apre il file e scrive un header di dati in attesa: il <c>data</c>
    /// si aggiorna a <see cref="Dispose"/>, com'è da WAV in streaming.</summary>
    public ScrittoreWav(string percorso, int frequenza, int canali, FormatoWav formato = FormatoWav.Pcm24)
        : this(new FileStream(percorso, FileMode.Create, FileAccess.Write, FileShare.Read, 64 * 1024),
               frequenza, canali, formato) { }

    /// <summary>Scrive su uno stream posizionato all'inizio; a <see cref="Dispose"/>
    /// aggiorna l'header e chiude lo stream.</summary>
    public ScrittoreWav(Stream stream, int frequenza, int canali, FormatoWav formato = FormatoWav.Pcm24)
    {
        if (canali <= 0) throw new ArgumentOutOfRangeException(nameof(canali));
        _stream = stream;
        _formato = formato;
        Frequenza = frequenza;
        Canali = canali;
        // 3 bytes per sample for PCM 24, 4 for 32-bit float; format tag 1 is PCM, 3 is IEEE float.
        _bytePerCampione = formato == FormatoWav.Pcm24 ? 3 : 4;
        Span<byte> h = stackalloc byte[44];
        "RIFF"u8.CopyTo(h); "WAVE"u8.CopyTo(h[8..]); "fmt "u8.CopyTo(h[12..]);
        BinaryPrimitives.WriteUInt32LittleEndian(h[16..], 16);
        BinaryPrimitives.WriteUInt16LittleEndian(h[20..], (ushort)(formato == FormatoWav.Pcm24 ? 1 : 3));
        BinaryPrimitives.WriteUInt16LittleEndian(h[22..], (ushort)canali);
        BinaryPrimitives.WriteUInt32LittleEndian(h[24..], (uint)frequenza);
        BinaryPrimitives.WriteUInt32LittleEndian(h[28..], (uint)(frequenza * canali * _bytePerCampione));
        BinaryPrimitives.WriteUInt16LittleEndian(h[32..], (ushort)(canali * _bytePerCampione));
        BinaryPrimitives.WriteUInt16LittleEndian(h[34..], (ushort)(_bytePerCampione * 8));
        "data"u8.CopyTo(h[36..]);
        _stream.Write(h);
    }

    public int Frequenza { get; }
    public int Canali { get; }
    public long FrameScritti => _byteDati / (_bytePerCampione * Canali);

    // Si riusa e cresce solo: il buffer di byte interleaved dell'export.
    private byte[] _buffer = [];

    /// <summary>Campioni interleaved float in [-1,1]; in PCM 24 bit i valori
    /// fuori intervallo si limitano.</summary>
    public void Scrivi(ReadOnlySpan<float> campioni)
    {
        int dimensione = campioni.Length * _bytePerCampione;
        if (_buffer.Length < dimensione) _buffer = new byte[dimensione];
        var b = _buffer.AsSpan(0, dimensione);
        if (_formato == FormatoWav.Pcm24)
        {
            int o = 0;
            for (int i = 0; i < campioni.Length; i++, o += 3)
            {
                // Un NaN non passa per Math.Round e il cast: diventa silenzio.
                float v = campioni[i];
                // Clamped first so full scale maps to ±8388607, the largest 24-bit value; writing
                // the low three bytes of the int gives two's complement.
                int q = float.IsNaN(v) ? 0 : (int)Math.Round(Math.Clamp(v, -1f, 1f) * 8_388_607);
                b[o] = (byte)q; b[o + 1] = (byte)(q >> 8); b[o + 2] = (byte)(q >> 16);
            }
        }
        else
            for (int i = 0; i < campioni.Length; i++)
                BinaryPrimitives.WriteSingleLittleEndian(b[(4 * i)..], campioni[i]);
        _stream.Write(b);
        _byteDati += dimensione;
    }

    public void Dispose()
    {
        if (_chiuso) return;
        _chiuso = true;
        try
        {
            // RIFF chunks are padded to an even length; the pad byte counts in the RIFF size but
            // not in the data size.
            if ((_byteDati & 1) == 1) _stream.WriteByte(0);
            Span<byte> q = stackalloc byte[4];
            // Seeking back requires a seekable stream.
            _stream.Position = 4;
            // 36 is the header after the first 8 bytes. Sizes beyond 4 GiB are capped at
            // uint.MaxValue, which WAV cannot exceed.
            BinaryPrimitives.WriteUInt32LittleEndian(q, (uint)Math.Min(uint.MaxValue, 36 + _byteDati + (_byteDati & 1)));
            _stream.Write(q);
            _stream.Position = 40;
            BinaryPrimitives.WriteUInt32LittleEndian(q, (uint)Math.Min(uint.MaxValue, _byteDati));
            _stream.Write(q);
        }
        finally { _stream.Dispose(); }
    }
}
