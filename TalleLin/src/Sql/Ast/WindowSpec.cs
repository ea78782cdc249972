#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary>
/// A window's definition, written inside <c>OVER (...)</c>.
/// Both the partition keys and the ordering are expressions: SQLite's window clause takes expression
/// lists rather than column names, so <c>sum(v) OVER (PARTITION BY v / 10)</c> and an ordering term
/// <c>x * -1</c> are valid even though no bare column name carries them.
/// </summary>
internal sealed class WindowSpec(SourcePosition position) : SqlNode(position)
{
    /// <summary>The keys dividing the rows into independent groups; empty when the whole result is one group.</summary>
    public IReadOnlyList<SqlExpression> PartitionBy { get; init; } = Array.Empty<SqlExpression>();

    /// <summary>The keys ordering rows within a partition, applied after the partition is formed.</summary>
    public IReadOnlyList<OrderingTerm> OrderBy { get; init; } = Array.Empty<OrderingTerm>();

    /// <summary>
    /// The frame written after the ORDER BY — <c>ROWS</c>/<c>RANGE</c> plus a start and end bound — or
    /// null when none was written.
    /// </summary>
    public WindowFrame? Frame { get; init; }
}
