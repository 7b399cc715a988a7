/*
 * Picks the decoder for the running system: DecodificatoreWindows on Windows, DecodificatoreLibero
 * on any other.
 */
using SELVIMEX.Core.Audio;

namespace SELVIMEX.Audio;

public static class Decodificatori
{
    public static IDecodificatore DiSistema()
        => OperatingSystem.IsWindows() ? new DecodificatoreWindows() : new DecodificatoreLibero();
}
