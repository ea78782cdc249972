/*
 * Holds a table name with an optional schema, parses it from text and prints it as schema.name.
 */
namespace TalleLin.Studio.Interop;

public sealed record RemoteTable(string? Schema, string Name)
{
    public static RemoteTable Parse(string text)
    {
        var value = text.Trim();
        var dot = value.LastIndexOf('.');
        // Splits at the last dot. A leading or trailing dot, or none, keeps the whole text as the
        // name.
        return dot <= 0 || dot >= value.Length - 1
            ? new RemoteTable(null, value)
            : new RemoteTable(value[..dot], value[(dot + 1)..]);
    }

    public override string ToString() => string.IsNullOrEmpty(Schema) ? Name : $"{Schema}.{Name}";
}
