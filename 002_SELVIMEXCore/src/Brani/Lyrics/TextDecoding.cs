using System.Text;

namespace SELVIMEX.Core.Brani.Lyrics;

/// <summary>Decodifica dei testi nelle codifiche dei tag ID3.</summary>
public static class TextDecoding
{
    /// <summary>Un byte per carattere (ISO-8859-1).</summary>
    public static string DecodeLatin1(byte[] bytes, int offset, int count) => Encoding.Latin1.GetString(bytes, offset, count);

    /// <summary>
    /// Codifica ID3: 0 Latin-1, 1 UTF-16 con BOM, 2 UTF-16 big-endian, 3 UTF-8; ogni altro valore
    /// è letto come Latin-1.
    /// </summary>
    public static string Decode(byte[] bytes, int offset, int count, int encoding)
    {
        switch (encoding)
        {
            case 1:
                // The BOM picks the byte order and is not part of the text; without one the
                // text is taken as little-endian.
                if (count >= 2 && bytes[offset] == 0xFE && bytes[offset + 1] == 0xFF)
                    return Encoding.BigEndianUnicode.GetString(bytes, offset + 2, count - 2);
                if (count >= 2 && bytes[offset] == 0xFF && bytes[offset + 1] == 0xFE)
                    return Encoding.Unicode.GetString(bytes, offset + 2, count - 2);
                return Encoding.Unicode.GetString(bytes, offset, count);
            case 2:
                return Encoding.BigEndianUnicode.GetString(bytes, offset, count);
            case 3:
                return Encoding.UTF8.GetString(bytes, offset, count);
            default:
                return DecodeLatin1(bytes, offset, count);
        }
    }
}
