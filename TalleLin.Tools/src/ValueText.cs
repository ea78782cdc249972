/*
 * Converts database values into four text forms: display text, SQL literals, JSON and CSV fields.
 * Plain is the shared base: Literal and WriteJson fall back to it for types they have no case of
 * their own for. DBNull becomes null, NULL or null depending on the target. All numbers and dates
 * use the invariant culture, so output does not change with the machine's locale.
 */
using System.Globalization;
using System.Text;

namespace TalleLin.Tools;

public static class ValueText
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Returns null only for DBNull, so callers can tell a missing value from an empty string. The
    /// specific types are matched before the IFormattable fallback, which would otherwise format
    /// double and DateTime differently. Any other type uses its own ToString.
    /// </summary>
    public static string? Plain(object value) => value switch
    {
        DBNull => null,
        string text => text,
        long number => number.ToString(Invariant),
        decimal number => number.ToString(Invariant),
        double number => Real(number),
        bool flag => flag ? "TRUE" : "FALSE",
        DateTime moment => DateTimeText(moment),
        DateOnly day => day.ToString("yyyy-MM-dd", Invariant),
        Guid unique => unique.ToString("D"),
        byte[] bytes => Convert.ToHexString(bytes),
        IFormattable formattable => formattable.ToString(null, Invariant),
        _ => value.ToString(),
    };

    /// <summary>
    /// Only long, decimal and double count as numbers here; an int or a float does not.
    /// </summary>
    public static bool IsNumber(object value) => value is long or decimal or double;

    /// <summary>
    /// Typed values other than numbers and booleans are wrapped in CAST so the target gets the
    /// intended type. Types without a case become a quoted string of their Plain text, so an int 5
    /// is written as '5'.
    /// </summary>
    public static string Literal(object value) => value switch
    {
        DBNull => "NULL",
        string text => Quote(text),
        long number => number.ToString(Invariant),
        decimal number => number.ToString(Invariant),
        double number => RealLiteral(number),
        bool flag => flag ? "TRUE" : "FALSE",
        DateTime moment => "CAST(" + Quote(moment.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", Invariant)) + " AS DATETIME)",
        DateOnly day => "CAST(" + Quote(day.ToString("yyyy-MM-dd", Invariant)) + " AS DATE)",
        Guid unique => "CAST(" + Quote(unique.ToString("D")) + " AS GUID)",
        byte[] bytes => "X'" + Convert.ToHexString(bytes) + "'",
        _ => Quote(Plain(value) ?? string.Empty),
    };

    /// <summary>
    /// Doubles every single quote, so O'Brien becomes 'O''Brien'.
    /// </summary>
    public static string Quote(string text) => "'" + text.Replace("'", "''", StringComparison.Ordinal) + "'";

    /// <summary>
    /// Applies the same doubling to double quotes, so a"b becomes "a""b".
    /// </summary>
    public static string Identifier(string name) => "\"" + name.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    // Writes one value as JSON. Byte streams are base64 and text is escaped for control characters.
    public static void WriteJson(TextWriter writer, object value)
    {
        switch (value)
        {
            case DBNull: writer.Write("null"); break;
            case long number: writer.Write(number.ToString(Invariant)); break;
            case decimal number: writer.Write(number.ToString(Invariant)); break;
            // JSON has no NaN or Infinity, so those values are written as null.
            case double number: writer.Write(double.IsFinite(number) ? Real(number) : "null"); break;
            case bool flag: writer.Write(flag ? "true" : "false"); break;
            case byte[] bytes: WriteJsonString(writer, Convert.ToBase64String(bytes)); break;
            // Uses the T separator and Z suffix, unlike the space-separated form Plain gives.
            case DateTime moment: WriteJsonString(writer, moment.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", Invariant)); break;
            // DateOnly, Guid, string and any other type are written as a JSON string of their
            // Plain text.
            default: WriteJsonString(writer, Plain(value) ?? string.Empty); break;
        }
    }

    public static void WriteJsonString(TextWriter writer, string text)
    {
        writer.Write('"');
        foreach (var character in text)
        {
            switch (character)
            {
                case '"': writer.Write("\\\""); break;
                case '\\': writer.Write("\\\\"); break;
                case '\n': writer.Write("\\n"); break;
                case '\r': writer.Write("\\r"); break;
                case '\t': writer.Write("\\t"); break;
                default:
                    if (character < 0x20) { writer.Write("\\u"); writer.Write(((int)character).ToString("x4", Invariant)); }
                    else writer.Write(character);
                    break;
            }
        }
        writer.Write('"');
    }

    private static string DateTimeText(DateTime moment)
    {
        var text = moment.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", Invariant);
        // Drops a trailing dot if the fraction wrote no digits, so a whole-second time ends in the
        // seconds.
        return text.EndsWith('.') ? text[..^1] : text;
    }

    /// <summary>
    /// The R format gives text that parses back to the same double.
    /// </summary>
    private static string Real(double number) => number.ToString("R", Invariant);

    private static string RealLiteral(double number)
    {
        // Non-finite values have no numeric literal, so they are cast from their text, such as
        // 'NaN'.
        if (double.IsNaN(number) || double.IsInfinity(number))
            return "CAST(" + Quote(Real(number)) + " AS REAL)";
        // Forces an exponent so the literal always reads as a floating value: 1.5 becomes 1.5E0
        // and 1E+20 becomes 1E20.
        var text = Real(number).Replace("E+", "E", StringComparison.Ordinal);
        return text.Contains('E', StringComparison.Ordinal) ? text : text + "E0";
    }

    // Writes one field with RFC 4180 quoting.
    public static void WriteCsvField(StringBuilder line, string? text)
    {
        // Null writes no characters, while an empty string fails the length test and is written as
        // two quotes, so the two stay distinct.
        if (text is null) return;
        // Text is written bare only when it has no comma, quote or line break and no leading or
        // trailing space.
        if (text.AsSpan().IndexOfAny(",\"\r\n") < 0 && text.Length > 0 && text[0] != ' ' && text[^1] != ' ') { line.Append(text); return; }
        line.Append('"').Append(text.Replace("\"", "\"\"", StringComparison.Ordinal)).Append('"');
    }
}
