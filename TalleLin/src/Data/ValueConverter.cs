/*
 * Turns engine values into the CLR values the data reader hands out. ToClr and FieldType give each
 * engine type one CLR type (Integer long, Real double, Decimal decimal, Text string, Blob byte[],
 * Boolean bool, DateTime DateTime, Date DateOnly, Guid Guid, NULL DBNull). The typed getters accept
 * their own type and the few widenings listed on each; anything else, and NULL, throws
 * InvalidCastException naming the column.
 */
using System.Globalization;
using TalleLin.Records;
using TalleLin.Resources;

namespace TalleLin.Data;

internal static class ValueConverter
{
    /// <summary>Boolean, or an Integer read as nonzero.</summary>
    public static bool ToBoolean(in DravonixValue value, string column) => value.Type switch
    {
        DravonixType.Boolean => value.AsBoolean(),
        DravonixType.Integer => value.AsInt64() != 0,
        _ => throw InvalidCast(value, column, typeof(bool)),
    };

    /// <summary>Integer, or a Boolean read as 1 or 0.</summary>
    public static long ToInt64(in DravonixValue value, string column) => value.Type switch
    {
        DravonixType.Integer => value.AsInt64(),
        DravonixType.Boolean => value.AsBoolean() ? 1 : 0,
        _ => throw InvalidCast(value, column, typeof(long)),
    };

    /// <summary>Real, Integer or Decimal.</summary>
    public static double ToDouble(in DravonixValue value, string column) => value.Type switch
    {
        DravonixType.Real => value.AsDouble(),
        DravonixType.Integer => value.AsInt64(),
        DravonixType.Decimal => (double)value.AsDecimal(),
        _ => throw InvalidCast(value, column, typeof(double)),
    };

    /// <summary>Decimal, Integer or Real; a Real outside the decimal range throws OverflowException.</summary>
    public static decimal ToDecimal(in DravonixValue value, string column) => value.Type switch
    {
        DravonixType.Decimal => value.AsDecimal(),
        DravonixType.Integer => value.AsInt64(),
        DravonixType.Real => (decimal)value.AsDouble(),
        _ => throw InvalidCast(value, column, typeof(decimal)),
    };

    public static string ToText(in DravonixValue value, string column)
        => value.Type == DravonixType.Text ? value.AsString() : throw InvalidCast(value, column, typeof(string));

    /// <summary>DateTime, or a Date at midnight.</summary>
    public static DateTime ToDateTime(in DravonixValue value, string column) => value.Type switch
    {
        DravonixType.DateTime => value.AsDateTime(),
        DravonixType.Date => value.AsDate().ToDateTime(TimeOnly.MinValue),
        _ => throw InvalidCast(value, column, typeof(DateTime)),
    };

    /// <summary>Date, or the date part of a DateTime.</summary>
    public static DateOnly ToDate(in DravonixValue value, string column) => value.Type switch
    {
        DravonixType.Date => value.AsDate(),
        DravonixType.DateTime => DateOnly.FromDateTime(value.AsDateTime()),
        _ => throw InvalidCast(value, column, typeof(DateOnly)),
    };

    public static Guid ToGuid(in DravonixValue value, string column)
        => value.Type == DravonixType.Guid ? value.AsGuid() : throw InvalidCast(value, column, typeof(Guid));

    public static object ToClr(in DravonixValue value) => value.Type switch
    {
        DravonixType.Integer => value.AsInt64(),
        DravonixType.Real => value.AsDouble(),
        DravonixType.Decimal => value.AsDecimal(),
        DravonixType.Text => value.AsString(),
        DravonixType.Blob => value.AsBlob(),
        DravonixType.Boolean => value.AsBoolean(),
        DravonixType.DateTime => value.AsDateTime(),
        DravonixType.Date => value.AsDate(),
        DravonixType.Guid => value.AsGuid(),
        _ => DBNull.Value,
    };

    /// <summary>The CLR type ToClr gives for a non-NULL value of this engine type; object when the type is unknown.</summary>
    public static Type FieldType(DravonixType type) => type switch
    {
        DravonixType.Integer => typeof(long),
        DravonixType.Real => typeof(double),
        DravonixType.Decimal => typeof(decimal),
        DravonixType.Text => typeof(string),
        DravonixType.Blob => typeof(byte[]),
        DravonixType.Boolean => typeof(bool),
        DravonixType.DateTime => typeof(DateTime),
        DravonixType.Date => typeof(DateOnly),
        DravonixType.Guid => typeof(Guid),
        _ => typeof(object),
    };

    /// <summary>ReaderNullValue (column, type) for a NULL, else ReaderInvalidCast (column, SQL type, type).</summary>
    public static InvalidCastException InvalidCast(in DravonixValue value, string column, Type type) => new(value.IsNull
        ? string.Format(CultureInfo.CurrentCulture, EngineMessages.ReaderNullValue, column, type.Name)
        : string.Format(CultureInfo.CurrentCulture, EngineMessages.ReaderInvalidCast, column, ColumnType.SqlName(value.Type), type.Name));
}
