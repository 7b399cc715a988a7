namespace SELVIMEX.Audio;

// Su Windows MF, che c'era già; ovunque altrove LAME, che va installato.
public static class Codificatori
{
    public static bool Mp3Disponibile => OperatingSystem.IsWindows() || CodificatoreLame.Disponibile;

    /// <summary>
    /// On Windows the token is not passed on, so that encode cannot be cancelled.
    /// </summary>
    public static void Mp3(string wav, string mp3, CancellationToken annulla = default)
    {
        if (OperatingSystem.IsWindows())
        {
            CodificatoreWindows.Mp3(wav, mp3);
            return;
        }

        CodificatoreLame.Mp3(wav, mp3, annulla);
    }
}
