/*
 * Picks the platform output: on Linux the default ALSA device, ignoring nome; elsewhere
 * UscitaAudio opened by nome, returned with a readable description.
 */
namespace SELVIMEX.Audio;

public static class UsciteAudio
{
    public static (IUscitaAudio Uscita, string Descrizione) Apri(string? nome = null)
    {
        if (OperatingSystem.IsLinux())
        {   var alsa = new UscitaAlsa();
            return (alsa, $"ALSA {alsa.NomeDispositivo} ({alsa.SampleRate} Hz)");
        }

        var uscita = new UscitaAudio(nome);
        return (uscita, $"{uscita.NomeDispositivo} ({uscita.Driver}, {uscita.SampleRate} Hz)");
    }
}
