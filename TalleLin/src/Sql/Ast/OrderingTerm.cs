/*
 * Pairs one sort-key expression with its direction, where false means ascending.
 */
#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary>One term of an <c>ORDER BY</c> list.</summary>
internal sealed class OrderingTerm(SourcePosition position, SqlExpression expression, bool descending)
    : SqlNode(position)
{
    public SqlExpression Expression { get; } = expression;

    public bool Descending { get; } = descending;
}
