/*
 * Turns Dravonix column type names into .NET types and value converters, and turns values into
 * invariant text. ClrType and Converter both parse the declared name with DravonixTypeName.Parse and
 * switch on its Base, so arguments like length or precision are ignored and unknown names fall
 * back to string. Each converter returns the value unchanged when it already has the target type;
 * otherwise it coerces the value. For example, a BOOLEAN string " 1 " is trimmed and becomes true,
 * while "True" goes to bool.Parse. The GUID, BLOB and fallback converters call Text for non-string
 * input. Text writes DateTime with up to seven fractional digits and drops trailing zeros, and
 * TrimEnd removes the dot left behind when the fraction is zero. It writes byte arrays as hex.
 */
using System;
using System.Globalization;
using System.Text;

namespace TalleLin.Studio.Interop;

/// <summary>
/// Runtime value conversions between Dravonix type names and .NET values.
/// </summary>
public static class DravonixValues
{
    /// <summary>
    /// Every Convert, Parse and ToString call in this class uses this culture, so a value such as
    /// "1.5" or a date string is read and written the same way whatever the machine's locale.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Gets the .NET CLR type for a given Dravonix database type name.
    /// </summary>
    /// <param name="dravonixType">The Dravonix database type name.</param>
    /// <returns>The corresponding .NET CLR type.</returns>
    public static Type ClrType(string dravonixType) => DravonixTypeName.Parse(dravonixType).Base switch
    {
        "INTEGER" => typeof(long),
        "REAL" => typeof(double),
        "DECIMAL" => typeof(decimal),
        "BOOLEAN" => typeof(bool),
        "DATETIME" => typeof(DateTime),
        "DATE" => typeof(DateOnly),
        "GUID" => typeof(Guid),
        "BLOB" => typeof(byte[]),
        _ => typeof(string)
    };

    /// <summary>
    /// Gets a converter function for values of the specified Dravonix database type.
    /// </summary>
    /// <param name="dravonixType">The Dravonix database type name.</param>
    /// <returns>A function that converts objects to the appropriate .NET type for the given Dravonix type.</returns>
    public static Func<object?, object?> Converter(string dravonixType) => DravonixTypeName.Parse(dravonixType).Base switch
    {
        "INTEGER" => value => value is long ? value : Convert.ToInt64(value, Invariant),
        "REAL" => value => value is double ? value : Convert.ToDouble(value, Invariant),
        "DECIMAL" => value => value is decimal ? value : Convert.ToDecimal(value, Invariant),
        "BOOLEAN" => value => value is bool ? value : value is string s
            ? (s.Trim() is "1" or "0" ? s.Trim() == "1" : bool.Parse(s.Trim()))
            : Convert.ToBoolean(value, Invariant),
        "DATETIME" => value => value switch
        {
            DateTime date => date,
            DateTimeOffset date => date.UtcDateTime,
            DateOnly date => date.ToDateTime(TimeOnly.MinValue),
            string s => DateTime.Parse(s, Invariant, DateTimeStyles.RoundtripKind),
            _ => Convert.ToDateTime(value, Invariant)
        },
        "DATE" => value => value switch
        {
            DateOnly date => date,
            DateTime date => DateOnly.FromDateTime(date),
            DateTimeOffset date => DateOnly.FromDateTime(date.DateTime),
            string s => DateOnly.FromDateTime(DateTime.Parse(s, Invariant)),
            _ => DateOnly.FromDateTime(Convert.ToDateTime(value, Invariant))
        },
        "GUID" => value => value is Guid ? value : value is byte[] b && b.Length == 16
            ? new Guid(b) : Guid.Parse(Text(value!)),
        "BLOB" => value => value switch { byte[] bytes => bytes, Guid guid => guid.ToByteArray(), _ => Encoding.UTF8.GetBytes(Text(value!)) },
        _ => value => value as string ?? Text(value!)
    };

    /// <summary>
    /// Converts an object value to its invariant culture string representation.
    /// </summary>
    /// <param name="value">The object value to convert.</param>
    /// <returns>The string representation of the value.</returns>
    public static string Text(object value) => value switch
    {
        string text => text,
        DateTime date => date.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", Invariant).TrimEnd('.'),
        DateTimeOffset date => date.ToString("o", Invariant),
        TimeSpan time => time.ToString("c", Invariant),
        byte[] bytes => Convert.ToHexString(bytes),
        IFormattable formattable => formattable.ToString(null, Invariant),
        _ => value.ToString() ?? string.Empty
    };
}
