using TalleLin.Sql.Ast;

namespace TalleLin.Catalog;

/// <summary>
/// A named <c>CHECK</c> constraint: its name, parsed expression and SQL text.
/// </summary>
internal sealed record CheckConstraintInfo(
    string Name,
    TalleLin.Sql.Ast.SqlExpression Expression,
    string Sql);
