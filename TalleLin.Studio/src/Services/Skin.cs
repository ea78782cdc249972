/*
 * Defines the fixed set of colour skins and resolves a stored key to one of them, falling back to
 * the first entry when the key is unknown.
 */
namespace TalleLin.Studio.Services;

/// <summary>
/// A visual skin: one atmosphere applied to the whole window.
///
/// Each skin swaps the shared colour resources wholesale.
/// </summary>
public sealed record Skin(
    string Key, bool IsDark,
    string Window, string Panel, string Header, string Toolbar, string Border,
    string Status, string StatusText, string Accent)
{
    public const string DefaultKey = "Light";

    /// <summary>
    /// Order matters here: For falls back to the first entry, Light, which is the same key as
    /// DefaultKey.
    /// </summary>
    public static IReadOnlyList<Skin> All { get; } =
    [
        new("Light",    false, "#D6DFEA", "#F7F9FC", "#E4EAF2", "#EAF0F6", "#B4C0CF", "#3D5A80", "#FFFFFF", "#1E6FD9"),
        new("Dark",     true,  "#1E1E1E", "#252526", "#2D2D30", "#2D2D30", "#3F3F46", "#007ACC", "#FFFFFF", "#3794FF"),
        new("Dravonix",    true,  "#0B1A33", "#0F2242", "#16305A", "#132A4F", "#26487D", "#1B4F8F", "#FFFFFF", "#4FC3F7"),
        new("Graphite", true,  "#2B2F33", "#32373C", "#3B4147", "#363B40", "#4A5158", "#00796B", "#FFFFFF", "#26A69A"),
        new("Emerald",  false, "#DCEBE2", "#F6FBF8", "#E4F1E9", "#EBF5EF", "#B3CFBF", "#1E6B47", "#FFFFFF", "#1E8E5A"),
    ];

    /// <summary>
    /// Gives the localised display name, and any key outside the list gets the Light string.
    /// </summary>
    public string Name => Key switch
    {
        "Dark"     => Resources.Strings.ThemeDark,
        "Dravonix"    => Resources.Strings.ThemeDravonix,
        "Graphite" => Resources.Strings.ThemeGraphite,
        "Emerald"  => Resources.Strings.ThemeEmerald,
        _ => Resources.Strings.ThemeLight,
    };

    /// <summary>
    /// Matching ignores case, so a saved "dark" resolves to Dark, while a null or unmatched key
    /// returns Light.
    /// </summary>
    public static Skin For(string key)
    {
        foreach (var skin in All)
            if (string.Equals(skin.Key, key, StringComparison.OrdinalIgnoreCase))
                return skin;
        return All[0];
    }
}
