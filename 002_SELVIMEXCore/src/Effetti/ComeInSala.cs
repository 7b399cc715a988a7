/*
 * Reads the singer's voice effects for one track of a recording. Effetti returns normalized
 * settings only when the description holds an EffettiVoce JSON object and that file's track has
 * its EffettiVoce flag set, and Disponibile tests that same result.
 */
using System.Text.Json;
using SELVIMEX.Core.Registrazioni;

namespace SELVIMEX.Core.Effetti;

/// <summary>
/// Come «in sala»: gli effetti del cantante per ogni traccia della registrazione.
/// </summary>
public static class ComeInSala
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public static VoiceFxSettings? Effetti(Descrizione? d, string file)
    {
        if (d?.EffettiVoce is not { ValueKind: JsonValueKind.Object } raw) return null;
        var traccia = d.Traccia(file);
        if (traccia is not { EffettiVoce: true }) return null;
        try
        {
            // Malformed JSON gives null instead of an exception.
            return JsonSerializer.Deserialize<VoiceFxSettings>(raw, Json)?.Normalize();
        }
        catch (JsonException) { return null; }
    }

    public static bool Disponibile(Descrizione? d, string file)
        => Effetti(d, file) is not null;
}
