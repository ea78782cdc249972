/*
 * Immutable record for a table-level constraint; Name, Check and References may be null.
 */
namespace TalleLin.Sql.Ast;

using System.Collections.Immutable;

internal sealed record TableConstraint(
    string? Name,
    TableConstraintKind Kind,
    ImmutableArray<string> Columns,
    SqlExpression? Check,
    ForeignKeyReference? References
);
