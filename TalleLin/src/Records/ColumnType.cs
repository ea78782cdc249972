/*
 * Describes a column's declared type as a small immutable value: a value type plus an optional
 * precision, scale and maximum length. Instances come only from the static properties and the
 * Decimal and Varchar factories, which validate their parameters, and ToSql turns an instance back
 * into SQL type text.
 */
using TalleLin.Engine;
using TalleLin.Resources;

namespace TalleLin.Records;

// Lo que una columna dice de sí misma: su tipo de valor y, si los tiene, sus parámetros.
//
// QUÉ SABE UNA COLUMNA
//   TEXT         no acota nada con el tipo
//   VARCHAR(n)   un TEXT con longitud máxima n
//   DECIMAL(p,s) la precisión y la escala declaradas
//
// Un cero en Precision o en MaxLength significa que el tipo no trae ese parámetro.
internal readonly record struct ColumnType : IEquatable<ColumnType>
{
    // 28 es la precisión máxima que acepta `decimal`.
    public const int MaxDecimalPrecision = 28;

    /// <summary>
    /// Private so that every instance goes through a factory, which keeps Precision and Scale at
    /// zero except on DECIMAL(p,s) and MaxLength at zero except on VARCHAR(n).
    /// </summary>
    private ColumnType(DravonixType type, int precision, int scale, int maxLength)
    {
        Type = type;
        Precision = precision;
        Scale = scale;
        MaxLength = maxLength;
    }

    public DravonixType Type { get; }

    // DECIMAL(p,s): precisión total y dígitos tras la coma. Cero = sin restricción.
    public int Precision { get; }

    /// <summary>
    /// Digits after the point; it only has meaning when Precision is non-zero, and it is never
    /// larger than Precision.
    /// </summary>
    public int Scale { get; }

    // VARCHAR(n): longitud máxima. Cero = sin límite.
    public int MaxLength { get; }


    // Sin parámetros.
    public static ColumnType Integer => new(DravonixType.Integer, 0, 0, 0);
    public static ColumnType Real => new(DravonixType.Real, 0, 0, 0);
    /// <summary>
    /// DECIMAL with no declared precision; ToSql prints it as plain DECIMAL because its Precision
    /// is zero.
    /// </summary>
    public static ColumnType AnyDecimal => new(DravonixType.Decimal, 0, 0, 0);
    public static ColumnType Text => new(DravonixType.Text, 0, 0, 0);
    public static ColumnType Blob => new(DravonixType.Blob, 0, 0, 0);
    public static ColumnType Boolean => new(DravonixType.Boolean, 0, 0, 0);
    public static ColumnType DateTime => new(DravonixType.DateTime, 0, 0, 0);
    public static ColumnType Date => new(DravonixType.Date, 0, 0, 0);
    public static ColumnType Guid => new(DravonixType.Guid, 0, 0, 0);
    public static ColumnType Decimal(int precision, int scale = 0)
    {
        // Accepts 1 ≤ precision ≤ 28 and 0 ≤ scale ≤ precision: Decimal(10, 2) passes, while
        // Decimal(5, 6) and Decimal(0) throw.
        if (precision < 1 || precision > MaxDecimalPrecision || scale < 0 || scale > precision)
            throw EngineException.General(EngineMessages.InvalidDecimalDefinition, precision, scale, MaxDecimalPrecision);

        return new ColumnType(DravonixType.Decimal, precision, scale, 0);
    }

    // VARCHAR(n) es un TEXT con límite.
    public static ColumnType Varchar(int maxLength)
    {
        if (maxLength < 1) throw EngineException.General(EngineMessages.InvalidVarcharDefinition, maxLength);
        // Zero is rejected because zero in MaxLength already means no limit. Record struct
        // equality compares all four fields, so Varchar(40) and Text are unequal even though both
        // have type Text.
        return new ColumnType(DravonixType.Text, 0, 0, maxLength);
    }

    /// <summary>
    /// For example, Decimal(10, 2) gives DECIMAL(10,2) and Varchar(40) gives VARCHAR(40), while
    /// Text and AnyDecimal fall through to the plain type name.
    /// </summary>
    public string ToSql()
    {
        // El invariante garantiza que Text sólo lleva MaxLength y Decimal sólo
        // Precision/Scale, así que cada rama es exacta.
        switch (Type)
        {
            case DravonixType.Decimal when Precision > 0:
                return System.FormattableString.Invariant($"DECIMAL({Precision},{Scale})");
            case DravonixType.Text when MaxLength > 0:
                return System.FormattableString.Invariant($"VARCHAR({MaxLength})");
            default:
                return SqlName(Type);
        }
    }

    public override string ToString() => ToSql();

    // El nombre SQL de cada tipo de valor.
    public static string SqlName(DravonixType type) => type switch
    {
        DravonixType.Null => "NULL",
        DravonixType.Integer => "INTEGER",
        DravonixType.Real => "REAL",
        DravonixType.Decimal => "DECIMAL",
        DravonixType.Text => "TEXT",
        DravonixType.Blob => "BLOB",
        DravonixType.Boolean => "BOOLEAN",
        DravonixType.DateTime => "DATETIME",
        DravonixType.Date => "DATE",
        DravonixType.Guid => "GUID",
        _ => type.ToString(),
    };
}
