/*
 * Compares, combines, renders and converts engine values, and raises positioned SQL errors
 * whenever an operation cannot proceed. Comparison first tries a same-type fast path, then widens
 * mixed numeric pairs and mixed date pairs to a common representation. Arithmetic picks a result
 * type with NumericResult and dispatches to integer, decimal or floating helpers that turn
 * overflow and division by zero into SQL errors. Casting first checks the allowed conversion table
 * in CanCast, then converts, and maps every parse, overflow or constraint failure to one
 * cast-failed error that quotes the source value as text.
 */
using System.Globalization;
using System.Text;
using TalleLin.Collations;
using TalleLin.Engine;
using TalleLin.Records;
using TalleLin.Resources;
using TalleLin.Sql;

namespace TalleLin.Execution;

internal static class ValueOps
{
    public static bool IsNumeric(DravonixType type) => type is DravonixType.Integer or DravonixType.Decimal or DravonixType.Real;

    /// <summary>
    /// Two types may be compared when they match, when either is Null, when both are numeric, or
    /// when they are any mix of Date and DateTime; this mirrors the widening paths that Compare
    /// takes.
    /// </summary>
    public static bool Comparable(DravonixType left, DravonixType right)
        => left == right || left == DravonixType.Null || right == DravonixType.Null || (IsNumeric(left) && IsNumeric(right))
           || (left is DravonixType.Date or DravonixType.DateTime && right is DravonixType.Date or DravonixType.DateTime);

    /// <summary>
    /// Real outranks Decimal, which outranks Integer, so INTEGER with DECIMAL gives DECIMAL and
    /// DECIMAL with REAL gives REAL.
    /// </summary>
    public static DravonixType NumericResult(DravonixType left, DravonixType right)
    {
        if (left == DravonixType.Real || right == DravonixType.Real)
            return DravonixType.Real;
        return left == DravonixType.Decimal || right == DravonixType.Decimal ? DravonixType.Decimal : DravonixType.Integer;
    }

    /// <summary>
    /// Returns a negative, zero or positive number in the usual CompareTo sense, and throws a type
    /// mismatch at the given position for pairs that none of its paths handle.
    /// </summary>
    public static int Compare(in DravonixValue left, in DravonixValue right, CollationKind collation, SourcePosition position)
    {
        var leftType = left.Type;
        var rightType = right.Type;
        if (leftType == rightType)
        {
            switch (leftType)
            {
                case DravonixType.Integer: return left.AsInt64().CompareTo(right.AsInt64());
                case DravonixType.Real: return left.AsDouble().CompareTo(right.AsDouble());
                case DravonixType.Decimal: return left.AsDecimal().CompareTo(right.AsDecimal());
                case DravonixType.Text: return CompareText(left, right, collation);
                // Blobs compare byte by byte, and when one is a prefix of the other the shorter
                // one sorts first.
                case DravonixType.Blob: return left.AsBlob().AsSpan().SequenceCompareTo(right.AsBlob());
                case DravonixType.Boolean:
                case DravonixType.DateTime:
                case DravonixType.Date:
                    // These three types compare by their raw 64-bit value.
                    return left.RawInt64.CompareTo(right.RawInt64);
                case DravonixType.Guid: return left.AsGuid().CompareTo(right.AsGuid());
            }
        }

        // Mixed numeric pairs widen. Any Real side pushes both to double; otherwise Integer and
        // Decimal meet as decimal, so 1 and 1.0 compare equal without floating rounding.
        if (IsNumeric(leftType) && IsNumeric(rightType))
        {
            if (leftType == DravonixType.Real || rightType == DravonixType.Real)
                return ToDouble(left).CompareTo(ToDouble(right));
            return ToDecimal(left, position).CompareTo(ToDecimal(right, position));
        }

        // A Date becomes the tick count of its midnight, while a DateTime's raw value is used
        // directly as ticks, so a date sorts equal to a timestamp at exactly midnight of that day.
        if (leftType is DravonixType.Date or DravonixType.DateTime && rightType is DravonixType.Date or DravonixType.DateTime)
            return ToDateTimeTicks(left).CompareTo(ToDateTimeTicks(right));

        throw SqlErrors.At(position, SqlErrorCode.TypeMismatch, EngineMessages.SqlCannotCompare,
            ColumnType.SqlName(leftType), ColumnType.SqlName(rightType));
    }

    public static bool AreEqual(in DravonixValue left, in DravonixValue right, CollationKind collation, SourcePosition position)
        => Compare(left, right, collation, position) == 0;

    /// <summary>
    /// Both sides are reduced to UTF-8 bytes so the collation compares byte sequences rather than
    /// .NET strings.
    /// </summary>
    public static int CompareText(in DravonixValue left, in DravonixValue right, CollationKind collation)
    {
        var leftBytes = Utf8(left);
        var rightBytes = Utf8(right);
        return Collations.Collation.Compare(collation, leftBytes, rightBytes);
    }

    public static ReadOnlySpan<byte> Utf8(in DravonixValue text)
    {
        var bytes = text.RawBytes;
        // Stored raw bytes are used when present, and the string is encoded only when there are
        // none.
        return bytes.IsEmpty ? Encoding.UTF8.GetBytes(text.AsString()) : bytes;
    }

    public static double ToDouble(in DravonixValue value) => value.Type switch
    {
        DravonixType.Integer => value.AsInt64(),
        DravonixType.Decimal => (double)value.AsDecimal(),
        DravonixType.Real => value.AsDouble(),
        _ => throw new InvalidOperationException(value.Type.ToString())
    };

    public static decimal ToDecimal(in DravonixValue value, SourcePosition position) => value.Type switch
    {
        DravonixType.Integer => value.AsInt64(),
        DravonixType.Decimal => value.AsDecimal(),
        DravonixType.Real => DoubleToDecimal(value.AsDouble(), position),
        _ => throw new InvalidOperationException(value.Type.ToString())
    };

    /// <summary>
    /// The explicit NaN test is needed because NaN fails both range comparisons; infinities fall
    /// outside the decimal range and are rejected too.
    /// </summary>
    private static decimal DoubleToDecimal(double value, SourcePosition position)
    {
        if (double.IsNaN(value) || value is > (double)decimal.MaxValue or < (double)decimal.MinValue)
        {
            throw SqlErrors.At(position, SqlErrorCode.ArithmeticError, EngineMessages.SqlDecimalOverflow,
                "REAL → DECIMAL");
        }

        return (decimal)value;
    }

    private static long ToDateTimeTicks(in DravonixValue value)
        => value.Type == DravonixType.Date ? value.AsDate().ToDateTime(TimeOnly.MinValue).Ticks : value.RawInt64;

    /// <summary>
    /// Both operands must be numeric. The arithmetic type comes from NumericResult, and operands
    /// are widened to it before the helper runs, so a REAL converted to DECIMAL can itself raise
    /// overflow.
    /// </summary>
    public static DravonixValue Arithmetic(
        char op,
        in DravonixValue left,
        in DravonixValue right,
        SourcePosition position)
    {
        if (!IsNumeric(left.Type) || !IsNumeric(right.Type))
        {
            throw SqlErrors.At(position, SqlErrorCode.TypeMismatch, EngineMessages.SqlOperatorTypes, op.ToString(),
                ColumnType.SqlName(left.Type), ColumnType.SqlName(right.Type));
        }

        return NumericResult(left.Type, right.Type) switch
        {
            DravonixType.Integer => Integer(op, left.AsInt64(), right.AsInt64(), position),
            DravonixType.Decimal => Decimal(op, ToDecimal(left, position), ToDecimal(right, position), position),
            _ => Real(op, ToDouble(left), ToDouble(right), position),
        };
    }

    /// <summary>
    /// Any operator other than plus, minus, times or slash is taken as remainder. Overflow from the
    /// checked operations is caught once and reported as an integer overflow naming the operator.
    /// </summary>
    private static DravonixValue Integer(char op, long left, long right, SourcePosition position)
    {
        try
        {
            return op switch
            {
                '+' => DravonixValue.FromInt64(checked(left + right)),
                '-' => DravonixValue.FromInt64(checked(left - right)),
                '*' => DravonixValue.FromInt64(checked(left * right)),
                '/' => right != 0 ? DravonixValue.FromInt64(left == long.MinValue && right == -1 ? throw new OverflowException() : left / right)
                    : throw DivisionByZero(position),
                _ => right != 0 ? DravonixValue.FromInt64(right == -1 ? 0 : left % right) : throw DivisionByZero(position)
            };
        }
        catch (OverflowException)
        {
            throw SqlErrors.At(position, SqlErrorCode.ArithmeticError, EngineMessages.SqlIntegerOverflow, op.ToString());
        }
    }

    /// <summary>
    /// Decimal operators throw OverflowException when a result leaves the decimal range, and that
    /// exception is reported here as a decimal overflow.
    /// </summary>
    private static DravonixValue Decimal(char op, decimal left, decimal right, SourcePosition position)
    {
        try
        {
            return op switch
            {
                '+' => DravonixValue.FromDecimal(left + right),
                '-' => DravonixValue.FromDecimal(left - right),
                '*' => DravonixValue.FromDecimal(left * right),
                '/' => right != 0 ? DravonixValue.FromDecimal(left / right) : throw DivisionByZero(position),
                _ => right != 0 ? DravonixValue.FromDecimal(left % right) : throw DivisionByZero(position)
            };
        }
        catch (OverflowException)
        {
            throw SqlErrors.At(position, SqlErrorCode.ArithmeticError, EngineMessages.SqlDecimalOverflow, op.ToString());
        }
    }

    /// <summary>
    /// Doubles do not throw on overflow, so the result is checked afterwards instead. Infinity, for
    /// example from 1e308 * 10, and NaN are both reported as numeric overflow.
    /// </summary>
    private static DravonixValue Real(char op, double left, double right, SourcePosition position)
    {
        var value = op switch
        {
            '+' => left + right,
            '-' => left - right,
            '*' => left * right,
            '/' => right != 0 ? left / right : throw DivisionByZero(position),
            _ => right != 0 ? left % right : throw DivisionByZero(position)
        };
        if (!double.IsFinite(value))
        {
            throw SqlErrors.At(position, SqlErrorCode.ArithmeticError, EngineMessages.SqlDecimalOverflow, op.ToString());
        }

        return DravonixValue.FromDouble(value);
    }

    /// <summary>
    /// long.MinValue has no positive counterpart, so negating it is an overflow. Decimal and Real
    /// negation cannot overflow.
    /// </summary>
    public static DravonixValue Negate(in DravonixValue value, SourcePosition position)
    {
        return value.Type switch
        {
            DravonixType.Integer when value.AsInt64() != long.MinValue => DravonixValue.FromInt64(-value.AsInt64()),
            DravonixType.Integer => throw SqlErrors.At(position, SqlErrorCode.ArithmeticError, EngineMessages.SqlIntegerOverflow, "-"),
            DravonixType.Decimal => DravonixValue.FromDecimal(-value.AsDecimal()),
            DravonixType.Real => DravonixValue.FromDouble(-value.AsDouble()),
            _ => throw SqlErrors.At(position, SqlErrorCode.TypeMismatch, EngineMessages.SqlOperatorType, "-", ColumnType.SqlName(value.Type))
        };
    }

    private static EngineException DivisionByZero(SourcePosition position)
        => SqlErrors.At(position, SqlErrorCode.ArithmeticError, EngineMessages.SqlDivisionByZero);

    /// <summary>
    /// Renders values in invariant culture. Reals use round-trip format, booleans are lowercase,
    /// Guids are hyphenated, blobs are uppercase hex, and any other type, including Null, becomes
    /// an empty string.
    /// </summary>
    public static string ToText(in DravonixValue value) => value.Type switch
    {
        DravonixType.Text => value.AsString(),
        DravonixType.Integer => value.AsInt64().ToString(CultureInfo.InvariantCulture),
        DravonixType.Decimal => value.AsDecimal().ToString(CultureInfo.InvariantCulture),
        DravonixType.Real => value.AsDouble().ToString("R", CultureInfo.InvariantCulture),
        DravonixType.Boolean => value.AsBoolean() ? "true" : "false",
        DravonixType.DateTime => FormatDateTime(value.AsDateTime()),
        DravonixType.Date => value.AsDate().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        DravonixType.Guid => value.AsGuid().ToString("D"),
        DravonixType.Blob => Convert.ToHexString(value.AsBlob()),
        _ => string.Empty,
    };

    /// <summary>
    /// Trailing zeros of the seven-digit fraction are dropped, then a dangling dot. For example
    /// 12:30:00.5000000 becomes 12:30:00.5 and 12:30:00.0000000 becomes 12:30:00. The dot stops the
    /// trim, so zeros in the seconds survive.
    /// </summary>
    public static string FormatDateTime(DateTime value)
    {
        var text = value.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture).TrimEnd('0');
        return text.EndsWith('.') ? text[..^1] : text;
    }

    /// <summary>
    /// Each side goes through ToText, so non-text operands such as numbers are joined by their text
    /// form and a Null side adds nothing.
    /// </summary>
    public static DravonixValue Concat(in DravonixValue left, in DravonixValue right)
        => DravonixValue.FromText(ToText(left) + ToText(right));

    /// <summary>
    /// Casting from Null, to the same type, or to Text is always allowed. Otherwise the target
    /// selects which source types have a conversion in Cast.
    /// </summary>
    public static bool CanCast(DravonixType from, DravonixType to)
    {
        if (from == DravonixType.Null || from == to || to == DravonixType.Text)
            return true;
        return to switch
        {
            DravonixType.Integer or DravonixType.Real or DravonixType.Decimal
                => IsNumeric(from) || from is DravonixType.Text or DravonixType.Boolean,
            DravonixType.Boolean => from is DravonixType.Integer or DravonixType.Text,
            DravonixType.Blob => from is DravonixType.Text or DravonixType.Guid,
            DravonixType.DateTime => from is DravonixType.Text or DravonixType.Date,
            DravonixType.Date => from is DravonixType.Text or DravonixType.DateTime,
            DravonixType.Guid => from is DravonixType.Text or DravonixType.Blob,
            _ => false,
        };
    }

    public static DravonixValue Cast(in DravonixValue value, ColumnType type, SourcePosition position)
    {
        var sourceType = value.Type;
        var targetType = type.Type;
        // The table check comes first, so the conversion switch below only sees pairs that CanCast
        // accepts.
        if (!CanCast(sourceType, targetType))
        {
            throw SqlErrors.At(position, SqlErrorCode.TypeMismatch, EngineMessages.SqlCastInvalid,
                ColumnType.SqlName(sourceType), type.ToSql());
        }

        try
        {
            var result = targetType switch
            {
                DravonixType.Integer => CastToInteger(value, position),
                DravonixType.Real => sourceType switch
                {
                    DravonixType.Boolean => DravonixValue.FromDouble(value.AsBoolean() ? 1 : 0),
                    DravonixType.Text => DravonixValue.FromDouble(ParseDouble(value.AsString())),
                    _ => DravonixValue.FromDouble(ToDouble(value))
                },
                DravonixType.Decimal => sourceType switch
                {
                    DravonixType.Text => DravonixValue.FromDecimal(decimal.Parse(value.AsString().Trim(), NumberStyles.Float, CultureInfo.InvariantCulture)),
                    DravonixType.Boolean => DravonixValue.FromDecimal(value.AsBoolean() ? 1 : 0),
                    _ => DravonixValue.FromDecimal(ToDecimal(value, position))
                },
                DravonixType.Text => CastToText(value, type),
                DravonixType.Boolean => sourceType == DravonixType.Integer
                    ? DravonixValue.FromBoolean(value.AsInt64() != 0)
                    : DravonixValue.FromBoolean(ParseBoolean(value.AsString())),
                DravonixType.Blob => sourceType switch
                {
                    DravonixType.Text => DravonixValue.FromBlob(Encoding.UTF8.GetBytes(value.AsString())),
                    DravonixType.Guid => DravonixValue.FromBlob(value.AsGuid().ToByteArray()),
                    _ => value
                },
                DravonixType.DateTime => sourceType == DravonixType.Date
                    ? DravonixValue.FromDateTime(value.AsDate().ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc))
                    : DravonixValue.FromDateTime(DateTime.Parse(value.AsString(), CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal)),
                DravonixType.Date => sourceType == DravonixType.DateTime
                    ? DravonixValue.FromDate(DateOnly.FromDateTime(value.AsDateTime()))
                    : DravonixValue.FromDate(DateOnly.ParseExact(value.AsString().Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture)),
                DravonixType.Guid => sourceType == DravonixType.Blob
                    ? value.AsBlob().Length == 16 ? DravonixValue.FromGuid(new Guid(value.AsBlob())) : throw new FormatException()
                    : DravonixValue.FromGuid(Guid.Parse(value.AsString())),
                _ => value
            };

            // Decimal targets with a declared precision are then passed to ValueCoercion.Coerce
            // with the target column type.
            return targetType == DravonixType.Decimal && type.Precision > 0
                ? ValueCoercion.Coerce(result, type, "CAST", false)
                : result;
        }
        catch (FormatException)
        {
            throw SqlErrors.At(position, SqlErrorCode.ConversionFailed, EngineMessages.SqlCastFailed, Shorten(ToText(value)), type.ToSql());
        }
        catch (OverflowException)
        {
            throw SqlErrors.At(position, SqlErrorCode.ConversionFailed, EngineMessages.SqlCastFailed, Shorten(ToText(value)), type.ToSql());
        }
        catch (EngineException exception) when (exception.Kind == EngineErrorKind.Constraint)
        {
            throw SqlErrors.At(position, SqlErrorCode.ConversionFailed, EngineMessages.SqlCastFailed, Shorten(ToText(value)), type.ToSql());
        }
    }

    /// <summary>
    /// Decimals are truncated toward zero before narrowing, so 3.9 gives 3 and -3.9 gives -3, and
    /// decimal.ToInt64 throws OverflowException beyond the long range. Text allows only an optional
    /// sign around digits after trimming, so "1.5" or "1e3" raise FormatException.
    /// </summary>
    private static DravonixValue CastToInteger(in DravonixValue value, SourcePosition position)
    {
        return value.Type switch
        {
            DravonixType.Integer => value,
            DravonixType.Boolean => DravonixValue.FromInt64(value.AsBoolean() ? 1 : 0),
            DravonixType.Decimal => DravonixValue.FromInt64(decimal.ToInt64(decimal.Truncate(value.AsDecimal()))),
            DravonixType.Real => FromDoubleChecked(value.AsDouble()),
            DravonixType.Text => DravonixValue.FromInt64(long.Parse(value.AsString().Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture)),
            _ => throw SqlErrors.At(position, SqlErrorCode.TypeMismatch, EngineMessages.SqlCastInvalid,
                ColumnType.SqlName(value.Type), "INTEGER")
        };
    }

    /// <summary>
    /// A MaxLength of zero or less means no limit. Otherwise the length counts Unicode scalar
    /// values rather than UTF-16 units, so a surrogate pair is never split.
    /// </summary>
    private static DravonixValue CastToText(in DravonixValue value, ColumnType type)
    {
        var text = ToText(value);
        if (type.MaxLength <= 0)
            return DravonixValue.FromText(text);

        var characters = 0;
        var utf16 = 0;
        // For MaxLength 2 and "a😀b", the loop reaches b with characters at 2 and utf16 at 3, and
        // returns the first three UTF-16 units, "a😀".
        foreach (var rune in text.EnumerateRunes())
        {
            if (characters == type.MaxLength)
                return DravonixValue.FromText(text[..utf16]);

            characters++;
            utf16 += rune.Utf16SequenceLength;
        }

        return DravonixValue.FromText(text);
    }

    /// <summary>
    /// double.Parse returns infinity for out-of-range input and also accepts the infinity and NaN
    /// symbols, so any non-finite result is turned into overflow here.
    /// </summary>
    private static double ParseDouble(string text)
    {
        var value = double.Parse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
        if (!double.IsFinite(value))
            throw new OverflowException();

        return value;
    }

    private static bool ParseBoolean(string text)
    {
        // Matching ignores case and surrounding spaces and accepts only true, false, 1 and 0.
        return text.Trim().ToUpperInvariant() switch
        {
            "TRUE" or "1" => true,
            "FALSE" or "0" => false,
            _ => throw new FormatException()
        };
    }

    private static DravonixValue FromDoubleChecked(double value)
    {
        // The range is [-2^63, 2^63). The lower bound is a valid long, but 2^63 is not, hence the
        // strict upper test. The negated comparisons also reject NaN.
        if (!(value >= -9223372036854775808.0) || !(value < 9223372036854775808.0))
            throw new OverflowException();

        // Truncation goes toward zero, so 9.7 gives 9 and -9.7 gives -9.
        return DravonixValue.FromInt64((long)Math.Truncate(value));
    }

    /// <summary>
    /// Text longer than 40 UTF-16 units keeps its first 37 and gains "...", which makes 40 in all.
    /// </summary>
    private static string Shorten(string text) => text.Length <= 40 ? text : string.Concat(text.AsSpan(0, 37), "...");
}
