using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace SELVIMEX.Core.Aggiornamenti;

/// <summary>
/// L’annuncio di una nuova versione del Mixer. Indica dove sta l’installer, come è firmato e quale pagina mostrare. È un file di testo con una coppia <c>chiave=valore</c> per riga:
///   version=1.2.3
///   url=https://mixer-updates.example/downloads/SELVIMEXMixer-1.2.3.exe
///   sig=&lt;firma RSA SHA-256, base64, del file installer&gt;
///   page=https://mixer-updates.example/mixer.html
/// L’installer si accetta solo se `sig` combacia con la chiave pubblica contenuta nel programma. Valgono solo gli indirizzi https del sito ufficiale. Senza `page` si usa <see cref="PaginaMixer"/>.
/// </summary>
public sealed record Annuncio(Version Versione, Uri Indirizzo, byte[] Firma, Uri Pagina)
{
    /// <summary>Il sito ufficiale: annuncio, installer e pagina devono stare qui.</summary>
    public const string Sito = "mixer-updates.example";

    public const string IndirizzoAnnuncio =
        "https://" + Sito + "/downloads/mixer-version.txt";

    public const string PaginaMixer = "https://" + Sito + "/mixer.html";

    /// <summary>La chiave pubblica (<c>&lt;RSAKeyValue&gt;</c> .NET) con cui si verifica l’installer.</summary>
    public const string ChiavePubblica =
        "<RSAKeyValue><Modulus>ve7D9lGKelGaF4FI2w2pS/tRere5zt0LS/9qpLOA5aVuc2Th1LCy9V0x1HQGUBVsGDUKjpaMlJdEhjE0PmZtpO/jq3PwcLctQaCL9hUEVc7bptk+ffJMhx0/PIBl6Rsi5xF6A+6WMHHhUgR5AenO8tmWxHiAQfkAuht+M7q/2zF1MXdZE2xd8W0LWdvjN14FRIkUr+glePYsZ1AiJiwQhczbMUA+1jywbPsNlHpkKmdehrQ4kdwiZv8ENYT7u4IWYtIQe7bWn2z5u68MW0iIl7Pmm004qxI/X4i9XlQoLMaVHMXAd12fEinrvaEQnjoNyzESFbxslrFpugvUjdDHpkL6A3vslhQjy7k0YC/DcS2Za4uY+szOVI2AHFBKKZKENZq+bEyF0K/7Aois3kjt1feuhkDO8p2BJ5VJrUq4nC4JaXbw0qi2IKMTkA4lHCzvqGYelRZejv6J9C8q24k3qh1ZEGI039xrfGDIUmpYO50xnZz0joY8xjgO6k32QgnJ</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    /// <summary>Legge il tracciato (una coppia <c>chiave=valore</c> per riga): versione, indirizzo, firma e — se c’è — la pagina. <c>null</c> se manca una delle tre chiavi obbligatorie.</summary>
    public static Annuncio? Leggi(string testo)
    {
        Version? versione = null; string? url = null, pagina = null;
        byte[]? firma = null;
        foreach (string riga in testo.Split('\n'))
        {
            int eq = riga.IndexOf('=');
            // Skips lines with no '=' and lines starting with '=' (an empty key). If a key
            // repeats, the last occurrence wins.
            if (eq <= 0) continue;
            // Keys are matched case-insensitively. Lines split only on '\n' still end in '\r' on
            // CRLF files, and Trim removes it.
            string chiave = riga[..eq].Trim().ToLowerInvariant();
            string valore = riga[(eq + 1)..].Trim();
            try
            {
                switch (chiave)
                {
                    case "version": versione = Normalizza(Version.Parse(valore)); break;
                    case "url": url = valore; break;
                    case "page": pagina = valore; break;
                    case "sig": firma = Convert.FromBase64String(valore); break;
                }
            }
            catch (Exception e) when (e is FormatException or ArgumentException or OverflowException) { return null; }
        }
        if (versione is null || firma is null) return null;
        // A missing url key leaves url null, and TryCreate fails on it. So a notice without an
        // https link on Sito is rejected, just like one with a foreign link.
        Uri? installer = Ufficiale(url); if (installer is null) return null;  // un annuncio non ufficiale non si legge
        // Unlike the installer link, a missing or foreign page does not reject the notice. It
        // silently falls back to PaginaMixer.
        return new Annuncio(versione, installer, firma, Ufficiale(pagina) ?? new Uri(PaginaMixer));
    }

    private static Uri? Ufficiale(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps && string.Equals(u.Host, Sito, StringComparison.OrdinalIgnoreCase) ? u : null;

    /// <summary>Verifica che <see cref="Firma"/> sia la firma RSA (SHA-256, PKCS#1) di <paramref name="installer"/> con la chiave pubblica <paramref name="chiave"/>.</summary>
    public bool Firmato(byte[] installer, string chiave = ChiavePubblica)
    {
        using RSA rsa = RSA.Create();
        rsa.FromXmlString(chiave);
        return rsa.VerifyData(installer, Firma, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    /// <summary>Porta a zero le componenti mancanti della versione, così i confronti sono coerenti.</summary>
    public static Version Normalizza(Version v) => new(Math.Max(0, v.Major), Math.Max(0, v.Minor), Math.Max(0, v.Build), Math.Max(0, v.Revision));

    /// <summary>«1.8.4», o «1.8.4.5» se la revisione è maggiore di zero.</summary>
    public static string Testo(Version v) => v.ToString(v.Revision > 0 ? 4 : 3);

    /// <summary>Al massimo un controllo al giorno: annota la data nella cartella indicata; <c>false</c> se il controllo di oggi è già stato fatto.</summary>
    public static bool ÈOra(string cartella)
    {
        try
        {
            string bollo = Path.Combine(cartella, "update-check.txt");
            // Uses the local date in a culture-independent format, e.g. "2024-03-09", so the stamp
            // compares the same in every language.
            string oggi = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // The stamp is read and then rewritten. Only a stamp holding exactly today's date
            // suppresses the check, so any other content counts as not yet checked.
            if (File.Exists(bollo) && File.ReadAllText(bollo).Trim() == oggi) return false;
            File.WriteAllText(bollo, oggi);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        // If the stamp cannot be read or written, the check still runs. In that case the
        // once-a-day limit does not hold.
        return true;
    }
}
