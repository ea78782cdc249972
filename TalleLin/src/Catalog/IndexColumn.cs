using TalleLin.Collations;
using TalleLin.Sql.Ast;

namespace TalleLin.Catalog;

/// <summary>
/// One column of an index: a bare column name and its own sort direction and collation, or,
/// for an expression index, an indexed expression and its own collation (<see cref="Expression"/>).
/// </summary>
internal sealed record IndexColumn(string Name, bool Descending = false, CollationKind Collation = CollationKind.Binary)
{
    /// <summary>
    /// The indexed expression for an expression column, else null.
    /// </summary>
    public SqlExpression? Expression { get; init; }
}
