using TalleLin.Collations;

#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary>
/// One column of an index, with the collation and sort order the index sorts it by. Used by both a
/// <c>CREATE INDEX</c> declaration and a table-level <c>PRIMARY KEY (...)</c> or <c>UNIQUE (...)</c>
/// constraint, which SQLite also builds an index from.
/// </summary>
internal sealed class IndexedColumn(
    SourcePosition position,
    string name,
    CollationKind? collation,
    bool descending) : SqlNode(position)
{
    /// <summary>The column name.</summary>
    public string Name { get; } = name;

    /// <summary>The collation to sort by, when the declaration named one; otherwise the column's own.</summary>
    public CollationKind? Collation { get; } = collation;

    /// <summary>Whether the column sorts descending.</summary>
    public bool Descending { get; } = descending;

    /// <summary>The indexed expression when the column was written as one, <c>null</c> for a plain column.</summary>
    public SqlExpression? Expression { get; init; }
}
