/*
 * Holds one column's schema as read-only properties set at construction, with the generated and
 * identity settings supplied through init accessors. IsRowIdAlias starts true for a primary key
 * whose declared type is Integer, but an initializer can override it. IsVirtual, IsGenerated and
 * IsStoredAsNull are computed on each read from Generated, IsStored and IsRowIdAlias, so they
 * always match those values. Coerce hands the value, declared type and name to
 * ValueCoercion.Coerce and passes NotNull || IsPrimaryKey as the last argument, so a primary key
 * column passes true even when notNull is false.
 */
using TalleLin.Collations;
using TalleLin.Records;
using TalleLin.Sql.Ast;

namespace TalleLin.Catalog;

/// <summary>
/// One column in a user table's schema.
///
/// The declared <see cref="Type"/> is an active constraint: values are coerced to it through
/// <see cref="Coerce"/>, so a value that cannot be represented in the declared type is rejected.
/// See <see cref="ValueCoercion"/> for the rules.
/// </summary>
/// <param name="name">Column name.</param>
/// <param name="type">Declared type, which coerces what the column stores.</param>
/// <param name="notNull">True if the column has a <c>NOT NULL</c> constraint.</param>
/// <param name="collation">Default collation for comparisons, <see cref="CollationKind.Binary"/> if unset.</param>
/// <param name="isPrimaryKey">True if the column is (part of) the primary key.</param>
internal sealed class ColumnInfo(
    string name,
    ColumnType type,
    bool notNull = false,
    CollationKind collation = CollationKind.Binary,
    bool isPrimaryKey = false)
{
    /// <summary>Column name.</summary>
    public string Name { get; } = ValidName(name);

    /// <summary>Declared type, which both coerces stored values and determines SQL affinity.</summary>
    public ColumnType Type { get; } = type;

    /// <summary>True if the column has a <c>NOT NULL</c> constraint.</summary>
    public bool NotNull { get; } = notNull;

    /// <summary>
    /// Default collation for comparisons on this column.
    /// </summary>
    public CollationKind Collation { get; } = collation;

    /// <summary>True if the column is (part of) the primary key.</summary>
    public bool IsPrimaryKey { get; } = isPrimaryKey;

    /// <summary>True if this is the rowid alias: an <c>INTEGER PRIMARY KEY</c> column.</summary>
    public bool IsRowIdAlias { get; init; } = isPrimaryKey && type.Type == DravonixType.Integer;

    /// <summary><c>INTEGER PRIMARY KEY AUTOINCREMENT</c>: rowids never reused.</summary>
    public bool IsAutoincrement { get; init; }

    /// <summary>Declared default value, <see langword="null"/> if none.</summary>
    public SqlExpression? DefaultValue { get; init; }

    /// <summary>
    /// Generation expression for a <c>GENERATED ALWAYS AS (...)</c> column,
    /// <see langword="null"/> for an ordinary column.
    /// </summary>
    public SqlExpression? Generated { get; init; }

    /// <summary>
    /// True for a <c>GENERATED ALWAYS AS (...) STORED</c> column, whose value lives in the record.
    /// </summary>
    public bool IsStored { get; init; }

    /// <summary>
    /// <para>True for a generated column that is not <see cref="IsStored"/> (<c>VIRTUAL</c>).</para>
    /// <para>It holds no value of its own: it is evaluated on read, never stored, and its records
    /// carry it NULL.</para>
    /// </summary>
    public bool IsVirtual => Generated is not null && !IsStored;

    /// <summary>True if the column is a generated column, <see cref="IsVirtual"/> or
    /// <see cref="IsStored"/> (the two differ only in where the value is kept).</summary>
    public bool IsGenerated => Generated is not null;

    /// <summary>
    /// True if the column has no value of its own (a rowid alias, or a <see cref="IsVirtual"/>
    /// generated column): a row is encoded with NULL in its seat, and the value is resolved at
    /// read time.
    /// </summary>
    public bool IsStoredAsNull => IsRowIdAlias || IsVirtual;

    /// <summary>Coerces <paramref name="value"/> to this column's declared type (see <see cref="ValueCoercion"/>).</summary>
    public DravonixValue Coerce(in DravonixValue value)
        => ValueCoercion.Coerce(value, Type, Name, NotNull || IsPrimaryKey);

    /// <summary>Base column definition for error messages.</summary>
    public override string ToString() => Name + " " + Type.ToSql();

    /// <summary>Rejects a null, empty or blank column name.</summary>
    private static string ValidName(string name)
    {
        // Throws ArgumentNullException for null and ArgumentException for an empty or
        // all-whitespace name such as "  ", so no ColumnInfo is ever created with a blank Name.
        ArgumentException.ThrowIfNullOrWhiteSpace(name, nameof(name));
        // The name is kept exactly as given, with no trimming or case change, so " id" stays " id"
        // in Name and in ToString.
        return name;
    }
}
