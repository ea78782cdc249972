/*
 * Wraps a subquery that is used only for whether it yields rows, not for its values.
 */
#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary><c>EXISTS (subquery)</c> — true when the subquery returns at least one row.</summary>
internal sealed class ExistsExpression(SourcePosition position, SelectStatement subquery)
    : SqlExpression(position)
{
    public SelectStatement Subquery { get; } = subquery;
}
