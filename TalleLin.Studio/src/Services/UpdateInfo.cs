/*
 * Describes the update manifest as it is read from JSON. VersionInfo holds the served version,
 * portal link, publication value, release notes per language and a list of UpdatePackage entries.
 * NotesFor is the only logic: it picks which notes to show for a culture.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace TalleLin.Studio.Services;

/// <summary>
/// The update manifest: the version served, its release notes, the portal page and one package
/// per platform.
/// </summary>
public sealed class VersionInfo
{
    /// <summary>Version served, like <c>1.2.0</c>.</summary>
    [JsonPropertyName("version")] public string Version { get; set; } = string.Empty;

    /// <summary>Portal page.</summary>
    [JsonPropertyName("ficha")] public string? Url { get; set; }

    /// <summary>
    /// Kept as the raw string from the manifest, and nothing here parses it.
    /// </summary>
    [JsonPropertyName("publicada")] public string? Published { get; set; }

    /// <summary>
    /// Release notes per language code, like <c>{"es":["..."],"en":["..."]}</c>.
    /// <see cref="NotesFor"/> picks the two-letter language, then Spanish.
    /// </summary>
    [JsonPropertyName("novedades")]
    public Dictionary<string, List<string>>? Notes { get; set; }

    /// <summary>One entry per platform/architecture/format.</summary>
    [JsonPropertyName("paquetes")] public List<UpdatePackage>? Packages { get; set; }

    /// <summary>
    /// Release notes for <paramref name="culture"/>: its two-letter language when it has notes,
    /// then Spanish, then an empty list.
    /// </summary>
    public IReadOnlyList<string> NotesFor(CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);
        // For example, "fr" notes are used for a French culture when that list is non-empty. An
        // empty "fr" list or a missing one falls back to "es", and the "es" list is returned even
        // if it is empty. With no "es" entry the result is an empty list.
        if (Notes is null) return [];
        if (Notes.TryGetValue(culture.TwoLetterISOLanguageName, out var lines) && lines.Count > 0) return lines;
        return Notes.TryGetValue("es", out var spanish) ? spanish : [];
    }
}

/// <summary>One downloadable package: platform, architecture, format, size, hash and URL.</summary>
public sealed class UpdatePackage
{
    [JsonPropertyName("so")] public string Os { get; set; } = string.Empty;
    [JsonPropertyName("arq")] public string Architecture { get; set; } = string.Empty;
    [JsonPropertyName("formato")] public string Format { get; set; } = string.Empty;
    [JsonPropertyName("archivo")] public string FileName { get; set; } = string.Empty;
    /// <summary>
    /// The package size in bytes, held as a long so that sizes beyond the range of int still fit.
    /// </summary>
    [JsonPropertyName("bytes")] public long Bytes { get; set; }
    /// <summary>
    /// Stored as given in the manifest. Nothing in this class checks a downloaded file against it.
    /// </summary>
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = string.Empty;
    [JsonPropertyName("url")] public string Url { get; set; } = string.Empty;
}
