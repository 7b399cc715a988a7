namespace SELVIMEX.Core.Brani.Kfn;

/// <summary>Una voce dell'indice di un file KaraFun: nome grezzo, tipo e dove stanno i suoi byte.</summary>
/// <param name="rawName">Il nome come sta nell'indice, senza decodifica.</param>
/// <param name="length">Byte della voce in chiaro.</param>
/// <param name="offset">Posizione assoluta nel file del primo byte memorizzato.</param>
/// <param name="packed">Byte memorizzati nel file (cifrati: arrotondati al blocco AES).</param>
public sealed class KfnEntry(byte[] rawName, KfnEntryType type, int length, long offset, int packed, bool encrypted)
{
    public KfnEntryType Type { get; } = type;
    public int Length { get; } = length;
    public long Offset { get; } = offset;
    public int Packed { get; } = packed;
    public bool Encrypted { get; } = encrypted;

    /// <summary>True se il nome grezzo è esattamente quello indicato.</summary>
    public bool NameIs(ReadOnlySpan<byte> name) => rawName.AsSpan().SequenceEqual(name);
}
