/*
 * Converts one imported text field to a CLR value chosen from the column's declared SQL type,
 * matched by prefix after uppercasing, so INTEGER counts as INT and VARCHAR(20) as text. Text
 * types, an empty type and unknown types get the field back untouched. Every other type parses the
 * trimmed field with the invariant culture and returns null when parsing fails.
 */
using System.Globalization;

namespace TalleLin.Tools;

/// <summary>Turns a text field into a value of an SQL type.</summary>
/// <remarks>An empty field never parses as text: the caller stores <see cref="DBNull" /> for it.</remarks>
public static class ValueParser
{
    public static object? Parse(string text, string sqlType)
    {
        string type = sqlType.ToUpperInvariant();
        string trimmed = text.Trim();
        var invariant = CultureInfo.InvariantCulture;
        // Checked first so that text columns keep the leading and trailing spaces the other
        // branches trim away.
        if (IsText(type))
        {
            return text;
        }
        if (type.StartsWith("INT", StringComparison.Ordinal) || type.StartsWith("BIGINT", StringComparison.Ordinal))
        {
            return long.TryParse(trimmed, NumberStyles.Integer, invariant, out long value) ? value : null;
        }
        if (type.StartsWith("REAL", StringComparison.Ordinal) || type.StartsWith("DOUBLE", StringComparison.Ordinal)
            || type.StartsWith("FLOAT", StringComparison.Ordinal))
        {
            // Float style allows a decimal point and an exponent but no thousands separator, so
            // "1,5" fails and returns null.
            return double.TryParse(trimmed, NumberStyles.Float, invariant, out double value) ? value : null;
        }
        if (type.StartsWith("DECIMAL", StringComparison.Ordinal) || type.StartsWith("NUMERIC", StringComparison.Ordinal))
        {
            // Thousands separators and exponents are both accepted: "1,234.5" gives 1234.5 and
            // "1.5e3" gives 1500.
            return decimal.TryParse(trimmed, NumberStyles.Number | NumberStyles.AllowExponent, invariant, out decimal value) ? value : null;
        }
        if (type.StartsWith("BOOL", StringComparison.Ordinal))
        {
            return ParseBoolean(trimmed);
        }
        // DATETIME must be tested before DATE, which is its prefix. A time without an offset is
        // taken as UTC, and one with an offset is converted to UTC.
        if (type.StartsWith("DATETIME", StringComparison.Ordinal))
        {
            return DateTime.TryParse(trimmed, invariant, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var value)
                ? value : null;
        }
        if (type.StartsWith("DATE", StringComparison.Ordinal))
        {
            return DateOnly.TryParse(trimmed, invariant, DateTimeStyles.None, out var value) ? value : null;
        }
        if (type.StartsWith("GUID", StringComparison.Ordinal))
        {
            return Guid.TryParse(trimmed, out var value) ? value : null;
        }
        if (type.StartsWith("BLOB", StringComparison.Ordinal))
        {
            return ParseHex(trimmed);
        }
        return text;
    }

    /// <summary>An affinity that keeps the field verbatim: TEXT, VARCHAR and CHAR store it as given, and so does the untyped column.</summary>
    public static bool IsText(string sqlType)
    {
        string type = sqlType.ToUpperInvariant();
        return type.StartsWith("TEXT", StringComparison.Ordinal) || type.StartsWith("VARCHAR", StringComparison.Ordinal)
            || type.StartsWith("CHAR", StringComparison.Ordinal) || type.Length == 0;
    }

    /// <summary>English and Spanish word forms, letters and digits.</summary>
    private static object? ParseBoolean(string text)
    {
        // Matching happens after lowercasing, so "SÍ" and "Yes" both count. Anything else, such as
        // "2", gives null rather than false.
        return text.ToLowerInvariant() switch
        {
            "true" or "yes" or "si" or "sí" or "1" or "s" or "t" or "y" => true,
            "false" or "no" or "0" or "f" or "n" => false,
            _ => null,
        };
    }

    /// <summary>Hexadecimal with or without its literal framing: x'00FF', 0x00FF, C0FFEE; else base64.</summary>
    private static byte[]? ParseHex(string text)
    {
        // "x'00FF'" and "0x00FF" both reduce to "00FF", which becomes the two bytes 0x00 and 0xFF.
        if (text.Length >= 3 && text[0] is 'X' or 'x' && text[1] == '\'' && text[^1] == '\'')
        {
            text = text[2..^1];
        }
        else if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            text = text[2..];
        }
        try
        {
            // Text that is valid hex is always read as hex, so "ABCD" becomes two bytes even
            // though it is also valid base64. Base64 is tried only after a hex failure, such as an
            // odd length.
            return Convert.FromHexString(text);
        }
        catch (FormatException)
        {
            // Decoded base64 is always shorter than its text, so a buffer of the text's length is
            // enough, and the result is cut to the bytes written.
            var scratch = new byte[text.Length];
            return Convert.TryFromBase64String(text, scratch, out int written) ? scratch[..written] : null;
        }
    }
}
