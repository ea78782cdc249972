#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary>A parenthesized <c>SELECT</c> in expression position, yielding its single value.</summary>
internal sealed class SubqueryExpression(SourcePosition position, SelectStatement subquery)
    : SqlExpression(position)
{
    /// <summary>The query whose single result value this expression evaluates to.</summary>
    public SelectStatement Subquery { get; } = subquery;
}
