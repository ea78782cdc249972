/*
 * Splits an Dravonix type declaration into an upper-case base name and up to two integer arguments,
 * and formats it back. FromClr runs the other way and maps a CLR type to a base name. Parse trims
 * and upper-cases the input and treats BIGINT as INTEGER, so the switches elsewhere compare
 * against fixed upper-case names.
 */
using System;
using System.Globalization;

namespace TalleLin.Studio.Interop;

/// <summary>
/// Represents a parsed Dravonix database type name.
/// </summary>
/// <param name="Base">The base type name (e.g., INTEGER, VARCHAR, DECIMAL).</param>
/// <param name="First">The first numeric argument if present (e.g., precision for DECIMAL, length for VARCHAR).</param>
/// <param name="Second">The second numeric argument if present (e.g., scale for DECIMAL).</param>
public readonly record struct DravonixTypeName(
    string Base,
    int? First,
    int? Second)
{
    public const int MaxDecimalPrecision = 28;

    /// <summary>
    /// Parses an Dravonix type declaration into its base type and arguments.
    /// </summary>
    /// <param name="declared">The Dravonix type declaration to parse (e.g., "INTEGER", "VARCHAR(255)", "DECIMAL(10,2)").</param>
    /// <returns>A parsed DravonixTypeName with the base type and optional numeric arguments.</returns>
    public static DravonixTypeName Parse(string declared)
    {
        // A null, empty or whitespace declaration parses as TEXT with no arguments, so callers
        // never get an empty Base.
        if (string.IsNullOrWhiteSpace(declared)) return new("TEXT", null, null);
        // Upper-casing with invariant rules makes "varchar(10)" and "VARCHAR(10)" parse the same.
        var text = declared.Trim().ToUpperInvariant();
        var open = text.IndexOf('(', StringComparison.Ordinal);
        // With no parenthesis the whole trimmed text is the base name, and both arguments are
        // null.
        if (open < 0) return new(Normalize(text), null, null);

        // When there is no ')', the arguments run to the end of the text, so "VARCHAR(20" still
        // yields 20.
        var close = text.IndexOf(')', open);
        // For "DECIMAL(10,2)", open is 7 and close is 12, and the split gives "10" and "2".
        var args = text[(open + 1)..(close < 0 ? text.Length : close)]
            .Split(',', StringSplitOptions.TrimEntries);
        // Number yields null for a missing or non-integer argument, and any arguments after the
        // second are dropped.
        return new(Normalize(text[..open].Trim()), Number(args, 0), Number(args, 1));
    }

    /// <summary>
    /// Converts a .NET CLR type to its corresponding Dravonix database type name.
    /// </summary>
    /// <param name="type">The .NET CLR type to convert.</param>
    /// <returns>The Dravonix database type name (e.g., "INTEGER", "TEXT", "BOOLEAN").</returns>
    public static string FromClr(Type type)
    {
        // Unwrapping Nullable means int? and int both map to INTEGER.
        var value = Nullable.GetUnderlyingType(type) ?? type;
        return value == typeof(long) || value == typeof(int) || value == typeof(short) || value == typeof(byte)
            ? "INTEGER" : value == typeof(double) || value == typeof(float)
            ? "REAL" : value == typeof(decimal)
            ? "DECIMAL" : value == typeof(bool)
            ? "BOOLEAN" : value == typeof(DateTime)
            ? "DATETIME" : value == typeof(DateOnly)
            ? "DATE" : value == typeof(Guid)
            ? "GUID" : value == typeof(byte[])
            ? "BLOB" : "TEXT";
    }

    /// <summary>
    /// Formats the type name back to a string representation.
    /// </summary>
    /// <returns>The string representation of this Dravonix type (e.g., "INTEGER", "VARCHAR(255)", "DECIMAL(10,2)").</returns>
    public override string ToString() => Base switch
    {
        "DECIMAL" when First is { } p => FormattableString.Invariant($"DECIMAL({First},{Second ?? 0})"),
        "VARCHAR" when First is { } n => FormattableString.Invariant($"VARCHAR({First})"),
        "VARCHAR" => "TEXT",
        _ => Base
    };

    /// <summary>
    /// BIGINT is folded into INTEGER, so both map to long in ClrType.
    /// </summary>
    private static string Normalize(string name) => name == "BIGINT" ? "INTEGER" : name;

    /// <summary>
    /// Parses an argument at a specific index as an integer.
    /// </summary>
    /// <param name="arguments">The array of string arguments.</param>
    /// <param name="index">The index to parse.</param>
    /// <returns>The parsed integer value, or null if out of range or not a valid integer.</returns>
    private static int? Number(string[] arguments, int index) =>
        arguments.Length > index && int.TryParse(arguments[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;
}
