/*
 * Picks between Spanish and English for the tools' messages. Resolve maps a stored choice to "es"
 * or "en", falling back to the host's language for "auto", empty or unknown values. Apply then
 * installs that culture for the current thread and as the default for threads started later, which
 * is what switches the resource lookup.
 */
using System.Globalization;
using Microsoft.Win32;

namespace TalleLin.Tools;

/// <summary>Chooses the language a tool's messages are written in.</summary>
/// <remarks>
/// The messages are compiled resources with "es" and "en" translations, and
/// <see cref="CultureInfo.CurrentUICulture" /> selects between them.
/// </remarks>
public static class UiLanguage
{
    /// <summary>Choose automatically from the system's language.</summary>
    public const string Auto = "auto";

    public const string Spanish = "es";
    public const string English = "en";

    /// <summary>Both languages the tools ship, in the order they are documented.</summary>
    public static IReadOnlyList<string> Supported { get; } = [Spanish, English];

    /// <summary>Normalizes the stored choice to a supported language; anything unrecognized follows the system's language.</summary>
    public static string Resolve(string? choice)
    {
        // Null and blank input become an empty value, which, like "auto", falls through to the
        // system language.
        string value = choice?.Trim().ToLowerInvariant() ?? string.Empty;
        if (value == Spanish || value == English)
        {
            return value;
        }
        // A locale id is accepted too ("es", "es-MX", "en-GB").
        if (value.Length >= 2 && (value.StartsWith(Spanish, StringComparison.Ordinal) || value.StartsWith(English, StringComparison.Ordinal)))
        {
            // Any value that starts with the two letters counts, after lowercasing. So "ES-MX"
            // gives "es" and "english" gives "en".
            return value[..2];
        }
        // Only a system language beginning with "es", in any case, picks Spanish. Every other
        // language gives English, including the English fallback used when nothing could be found.
        return SystemLanguage().StartsWith(Spanish, StringComparison.OrdinalIgnoreCase) ? Spanish : English;
    }

    /// <summary>The culture of the host: the installed UI culture, then the locale variables, then the Windows user settings.</summary>
    private static string SystemLanguage()
    {
        string culture = CultureInfo.InstalledUICulture.Name;
        // An empty name means the invariant culture, so the search moves on.
        if (culture.Length > 0)
        {
            return culture;
        }
        foreach (string variable in new[] { "LC_ALL", "LC_MESSAGES", "LANG" })
        {
            string? locale = Environment.GetEnvironmentVariable(variable);
            // Values shorter than two characters carry no language and are skipped. So is the
            // POSIX "C" locale, alone or with an encoding suffix such as "C.UTF-8".
            if (locale is not null && locale.Length >= 2 && locale != "C" && !locale.StartsWith("C.", StringComparison.Ordinal))
            {
                return locale;
            }
        }
        if (OperatingSystem.IsWindows())
        {
            // The first preferred UI language wins. The user's locale name is consulted only when
            // that list is missing or empty.
            if (Registry.GetValue(@"HKEY_CURRENT_USER\Control Panel\Desktop", "PreferredUILanguages", null) is string[] languages && languages.Length > 0)
            {
                return languages[0];
            }
            if (Registry.GetValue(@"HKEY_CURRENT_USER\Control Panel\International", "LocaleName", null) is string locale)
            {
                return locale;
            }
        }
        return English;
    }

    /// <summary>Applies the choice to this thread and to new threads; returns the resolved language.</summary>
    public static string Apply(string? choice)
    {
        string resolved = Resolve(choice);
        var culture = CultureInfo.GetCultureInfo(resolved);
        // Both settings are needed: the default reaches threads created afterwards, and the
        // current property covers the calling thread, which already has its culture.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentUICulture = culture;
        return resolved;
    }

    /// <summary>The language currently in effect: Spanish for every Spanish culture, else English.</summary>
    public static string Current =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == Spanish ? Spanish : English;
}
