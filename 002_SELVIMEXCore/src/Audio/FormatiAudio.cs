namespace SELVIMEX.Core.Audio;

/// <summary>
/// I formati audio che il programma apre: il WAV lo legge <see cref="LettoreWav"/>, gli altri li
/// decodificano i decodificatori di sistema (WMA solo su Windows).
/// </summary>
public static class FormatiAudio
{
    /// <summary>Le estensioni, col punto e in minuscolo.</summary>
    public static readonly IReadOnlyList<string> Estensioni = [".wav", ".mp3", ".aif", ".aiff", ".aifc", ".wma"];

    /// <summary>Vero se l'estensione del file è fra quelle audio, senza badare a maiuscole.</summary>
    public static bool EAudio(this string file) =>
        Estensioni.Contains(Path.GetExtension(file).ToLowerInvariant());
}
