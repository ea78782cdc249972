/*
 * Loads and saves settings objects as indented JSON files under StudioPaths.Root. It falls back to
 * a new T and ignores I/O and permission failures.
 */
using System.Text.Json;

namespace TalleLin.Studio.Services;

/// <summary>Small atomic JSON settings store.</summary>
internal static class JsonStore
{
    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static T Load<T>(string name) where T : new()
    {
        var path = Path.Combine(StudioPaths.Root, name);
        try
        {
            // A missing file, an unreadable file, malformed JSON or a literal null all yield new
            // T().
            if (File.Exists(path))
                return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) ?? new T();
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        { }
        return new T();
    }

    public static void Save<T>(string name, T value)
    {
        var path = Path.Combine(StudioPaths.Root, name);
        try
        {
            // The JSON goes to a .tmp sibling that is then moved over the target, so a failure
            // while writing leaves the previous file intact.
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(value, Options));
            File.Move(temporary, path, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { }
    }
}
