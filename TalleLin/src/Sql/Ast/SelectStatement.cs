#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary>
/// <c>SELECT [DISTINCT|ALL] items [FROM source] [WHERE] [GROUP BY] [HAVING] [ORDER BY] [LIMIT] [OFFSET]</c>,
/// joined with further cores by a compound operator when <see cref="Compound"/> is non-empty.
/// </summary>
internal sealed class SelectStatement(SourcePosition position) : SqlStatement(position)
{
    /// <summary><c>true</c> for <c>SELECT DISTINCT</c>; otherwise <c>false</c> (also for <c>ALL</c>).</summary>
    public bool Distinct { get; init; }

    /// <summary>The output columns, in the order given.</summary>
    public required IReadOnlyList<SelectItem> Columns { get; init; }

    /// <summary>The row source, or <c>null</c> for a FROM-less <c>SELECT</c>.</summary>
    public TableSource? From { get; init; }

    /// <summary>The row filter, or <c>null</c> when there is none.</summary>
    public SqlExpression? Where { get; init; }

    /// <summary>The grouping key, empty when the query does not group.</summary>
    public IReadOnlyList<SqlExpression> GroupBy { get; init; } = Array.Empty<SqlExpression>();

    /// <summary>The group filter, or <c>null</c> when there is none.</summary>
    public SqlExpression? Having { get; init; }

    /// <summary>Cores this one is combined with by a compound operator, in evaluation order. Empty when the statement is a single core.</summary>
    public IReadOnlyList<CompoundPart> Compound { get; init; } = Array.Empty<CompoundPart>();

    /// <summary>The sort keys, empty when the rows should come back in engine order.</summary>
    public IReadOnlyList<OrderingTerm> OrderBy { get; init; } = Array.Empty<OrderingTerm>();

    /// <summary>The row cap, or <c>null</c> when the query is not limited.</summary>
    public SqlExpression? Limit { get; init; }

    /// <summary>The number of rows to skip before <see cref="Limit"/>, or <c>null</c> for none.</summary>
    public SqlExpression? Offset { get; init; }

    /// <summary>The statement's own common table expressions, declared by a <c>WITH</c> before it.</summary>
    public WithClause? With { get; init; }
}
