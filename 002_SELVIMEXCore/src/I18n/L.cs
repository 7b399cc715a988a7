using System.Collections.Generic;
using System.Text.Json;

namespace SELVIMEX.Core.I18n;

/// <summary>
/// Localizer. The Italian string is the master: other languages come from the
/// per-string table, and a missing or empty translation falls back to Italian.
/// </summary>

public static class L
{
    public static Lng Current { get; private set; }

    /// <summary>
    /// Enum values are indexes into Codes, so Lng and Codes must stay in the same order.
    /// </summary>
    public static string CurrentCode => Codes[(int)Current];

    public static IReadOnlyList<string> AllCodes => Codes;

    public static event System.Action? Changed;

    /// <summary>Translates an Italian master in the current language.</summary>
    public static string T(string it) => In(Current, it);

    public static string In(Lng lang, string it)
    {
        // Italian is the master text, so it is returned unchanged and never looked up.
        if (lang == Lng.It || string.IsNullOrEmpty(it)) return it;
        if (!LinguaTesti.M.TryGetValue(it, out var riga)) return it;
        // Translation rows have no Italian column: language index 1 (en) is column 0.
        var t = riga[(int)lang - 1];
        // A translation that is missing or empty falls back to the Italian text.
        return string.IsNullOrEmpty(t) ? it : t;
    }

    /// <summary>String.Format over the translated string. Arguments are not
    /// translated.</summary>
    public static string T(string it, params object[] args) => string.Format(System.Globalization.CultureInfo.CurrentCulture, T(it), args);

    /// <summary>Initializes the language from its code or from the system culture.</summary>
    public static void Init(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
            code = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // An unknown system language falls back to Italian.
        Current = Parse(code);
    }

    public static void Switch(Lng lang)
    {
        // Changed fires only on a real change, so handlers do not redraw for nothing.
        if (lang == Current) return;
        Current = lang;
        Changed?.Invoke();
    }

    public static Lng Parse(string? code)
    {
        if (!string.IsNullOrWhiteSpace(code))
            for (int i = 0; i < Codes.Length; i++)
                if (string.Equals(Codes[i], code, System.StringComparison.OrdinalIgnoreCase))
                    return (Lng)i;
        return Lng.It;
    }

    static readonly string[] Codes = { "it", "en", "de", "es", "zh", "hr", "sl", "fr" };
    /// <summary>
    /// Same order as Codes, so a name and its code share an index.
    /// </summary>
    public static readonly string[] Names = { "Italiano", "English", "Deutsch", "Español", "简体中文", "Hrvatski", "Slovenščina", "Français" };
}
