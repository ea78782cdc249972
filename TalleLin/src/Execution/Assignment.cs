/*
 * Converts a value to a column's declared type before it is stored. IsAssignable gives the
 * type-level check, and Convert does the actual conversion. Convert picks a case by source and
 * target type and passes inexact or out-of-range numeric cases to helpers that throw constraint
 * errors. It parses text into dates, timestamps and GUIDs, and every path ends in the column's
 * Coerce. A content-based byte array comparer sits alongside.
 */
using System.Globalization;
using TalleLin.Catalog;
using TalleLin.Engine;
using TalleLin.Records;
using TalleLin.Resources;
namespace TalleLin.Execution;

/// <summary>Value assignment rules — the single implementation behind INSERT, UPDATE, and parameter binding.</summary>
internal static class Assignment
{
    /// <summary>Whether a value of type <paramref name="from"/> can be assigned (with widening) to type <paramref name="to"/>.</summary>
    public static bool IsAssignable(DravonixType from, DravonixType to)
    {
        // NULL counts as assignable to every type; this check never looks at nullability.
        if (from == DravonixType.Null || from == to) return true;
        // Any numeric pair passes, including narrowing such as Real to Integer; exactness is only
        // checked when Convert runs.
        if (ValueOps.IsNumeric(from) && ValueOps.IsNumeric(to)) return true;
        return from switch
        {
            DravonixType.Text => to is DravonixType.Date or DravonixType.DateTime or DravonixType.Guid,
            DravonixType.Date => to == DravonixType.DateTime,
            _ => false,
        };
    }

    /// <summary>Converts a value (NULL or not) to the exact declared type of <paramref name="column"/>, enforcing NOT NULL.</summary>
    public static DravonixValue Convert(in DravonixValue value, ColumnInfo column)
    {
        // NULL and already-matching values skip conversion and go straight to Coerce.
        if (value.IsNull || value.Type == column.Type.Type)
        {
            return column.Coerce(value);
        }

        var target = column.Type.Type;
        // Pairs with no case, such as Integer to Real, fall to the default arm and reach Coerce
        // unchanged.
        var converted = value.Type switch
        {
            DravonixType.Real when target == DravonixType.Integer => RealToInteger(value, column),
            DravonixType.Real when target == DravonixType.Decimal => RealToDecimal(value, column),
            DravonixType.Decimal when target == DravonixType.Integer => DecimalToInteger(value.AsDecimal(), value, column),
            DravonixType.Decimal when target == DravonixType.Real => DravonixValue.FromDouble((double)value.AsDecimal()),
            DravonixType.Text when target == DravonixType.Date => Parse(value, column, s => DravonixValue.FromDate(DateOnly.ParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture))),
            DravonixType.Text when target == DravonixType.DateTime => Parse(value, column, s => DravonixValue.FromDateTime(DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal))),
            DravonixType.Text when target == DravonixType.Guid => Parse(value, column, s => DravonixValue.FromGuid(Guid.Parse(s))),
            DravonixType.Date when target == DravonixType.DateTime => DravonixValue.FromDateTime(value.AsDate().ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc)),
            _ => value,
        };

        return column.Coerce(converted);
    }

    private static DravonixValue RealToDecimal(in DravonixValue value, ColumnInfo column)
    {
        var real = value.AsDouble();
        // NaN and infinities fail IsFinite; a finite value such as 1e30 is above decimal.MaxValue
        // (about 7.9e28) and is rejected.
        if (!double.IsFinite(real) || real > (double)decimal.MaxValue || real < (double)decimal.MinValue)
        {
            throw EngineException.Constraint(EngineMessages.DecimalOutOfRange, real, column.Name, column.Type.ToSql());
        }

        return DravonixValue.FromDecimal((decimal)real);
    }

    private static DravonixValue DecimalToInteger(decimal d, in DravonixValue original, ColumnInfo column)
    {
        // Any fractional part fails, for example 2.5 truncates to 2 and differs; the long bounds
        // are tested before the cast.
        if (d != decimal.Truncate(d) || d > long.MaxValue || d < long.MinValue)
        {
            throw EngineException.Constraint(EngineMessages.AssignmentNotExact, original.ToString(), column.Name, column.Type.ToSql());
        }

        return DravonixValue.FromInt64((long)d);
    }

    private static DravonixValue RealToInteger(in DravonixValue value, ColumnInfo column)
    {
        var real = value.AsDouble();
        // NaN fails the first test because NaN never equals itself, and infinities fail the
        // bounds. The upper test uses >= because 2^63 is one past long.MaxValue, while -2^63
        // equals long.MinValue and is allowed. For example, 3.0 becomes 3 but 3.5 throws.
        if (real != Math.Truncate(real) || real >= 9223372036854775808.0 || real < -9223372036854775808.0) // 2^63 is representable in double
        {
            throw EngineException.Constraint(EngineMessages.AssignmentNotExact, value.ToString(), column.Name, column.Type.ToSql());
        }

        return DravonixValue.FromInt64((long)real);
    }

    private static DravonixValue Parse(in DravonixValue value, ColumnInfo column, Func<string, DravonixValue> parse)
    {
        // Leading and trailing whitespace is removed so padded text still parses.
        var text = value.AsString().Trim();
        try
        {
            return parse(text);
        }
        catch (FormatException)
        {
            // Only FormatException becomes a constraint error; other exceptions propagate. Long
            // text is shortened for the message, so a 50-character string shows its first 37
            // characters plus "...".
            throw EngineException.Constraint(EngineMessages.AssignmentParseFailed, text.Length > 40 ? text[..37] + "..." : text, column.Type.ToSql(), column.Name);
        }
    }
}

/// <summary>Byte array equality for constant folding of BLOB comparisons.</summary>
internal sealed class ByteArrayComparer : IEqualityComparer<byte[]>
{
    public static readonly ByteArrayComparer Instance = new();
    /// <summary>
    /// A null array is treated as empty, so null equals an empty array.
    /// </summary>
    public bool Equals(byte[]? x, byte[]? y) => (x ?? []).AsSpan().SequenceEqual(y ?? []);
    /// <summary>
    /// The hash covers every byte, which keeps it consistent with content equality.
    /// </summary>
    public int GetHashCode(byte[] obj) { var h = new HashCode(); h.AddBytes(obj); return h.ToHashCode(); }
}
