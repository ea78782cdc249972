/*
 * Checks a value against a declared column type and returns the value to store, throwing a
 * constraint error on any mismatch. Nulls pass through unless the column is NOT NULL. Integers
 * widen to decimal or real, decimals are rounded to the declared scale and bounded by precision,
 * and text is checked against its maximum length. Every other pairing must already have exactly
 * the column's type.
 */
using TalleLin.Engine;
using TalleLin.Resources;

namespace TalleLin.Records;

internal static class ValueCoercion
{
    /// <summary>
    /// 2^53 is the largest magnitude at which every integer converts to double without loss; beyond
    /// it, neighbouring integers collapse to the same double.
    /// </summary>
    private const long MaxExactDoubleInteger = 1L << 53;

    public static DravonixValue Coerce(in DravonixValue value, ColumnType type, string columnName, bool notNull = false)
    {
        if (value.IsNull)
        {
            if (notNull)
                throw EngineException.Constraint(EngineMessages.NotNullViolation, columnName);
            return value;
        }

        switch (type.Type)
        {
            case DravonixType.Decimal when value.Type == DravonixType.Decimal:
                return FitDecimal(value.AsDecimal(), type, columnName);
            case DravonixType.Decimal when value.Type == DravonixType.Integer:
                return FitDecimal(value.AsInt64(), type, columnName);
            case DravonixType.Real when value.Type == DravonixType.Integer:
                var integer = value.AsInt64();
                if (integer is < -MaxExactDoubleInteger or > MaxExactDoubleInteger)
                    throw EngineException.Constraint(EngineMessages.IntegerNotExactAsReal, integer, columnName);
                return DravonixValue.FromDouble(integer);
            case DravonixType.Text when value.Type == DravonixType.Text:
                if (type.MaxLength > 0)
                {
                    var length = value.TextLength;
                    if (length > type.MaxLength)
                        throw EngineException.Constraint(EngineMessages.TextTooLong, columnName, type.ToSql(), length);
                }
                return value;
            default:
                if (value.Type == type.Type)
                    return value;
                throw EngineException.Constraint(EngineMessages.TypeMismatch, ColumnType.SqlName(value.Type), columnName, type.ToSql());
        }
    }

    private static DravonixValue FitDecimal(decimal value, ColumnType type, string columnName)
    {
        if (type.Precision == 0) return DravonixValue.FromDecimal(value);
        // Example: DECIMAL(5,2) given 123.456 rounds to 123.46, and its integer part 123 must stay
        // below 10^(5-2)=1000, so 999.995 rounds to 1000.00 and throws.
        var scaled = decimal.Round(value, type.Scale, MidpointRounding.AwayFromZero);
        var integerLimit = Pow10(type.Precision - type.Scale);
        if (decimal.Abs(decimal.Truncate(scaled)) >= integerLimit)
            throw EngineException.Constraint(EngineMessages.DecimalOutOfRange, value, columnName, type.ToSql());
        // Pads the scale so that 7 stored as DECIMAL(5,2) becomes 7.00; adding a zero of scale 2
        // raises the result's scale without changing its value.
        if (scaled.Scale < type.Scale) scaled += new decimal(0, 0, 0, false, (byte)type.Scale);
        return DravonixValue.FromDecimal(scaled);
    }

    private static decimal Pow10(int exponent)
    {
        var value = 1m;
        for (var i = 0; i < exponent; i++) value *= 10m;
        return value;
    }
}
