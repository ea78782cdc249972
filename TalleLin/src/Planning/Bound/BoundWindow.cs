/*
 * Holds bound window functions and the column references that read their output. A BoundWindow
 * carries one function call with its partition, ordering and frame. A WindowBinding collects the
 * windows of one query together with the width of the row they read. Each BoundWindowColumn points
 * into that output by index and computes its ordinal from the binding's current BaseWidth, so the
 * ordinal changes whenever BaseWidth is set.
 */
using TalleLin.Collations;
using TalleLin.Functions;
using TalleLin.Records;
using TalleLin.Sql;
using TalleLin.Sql.Ast;

namespace TalleLin.Planning.Bound;

/// <summary>A window ordering term.</summary>
internal sealed record BoundWindowOrder(BoundExpression Expression, bool Descending, CollationKind Collation);

internal sealed class BoundWindow
{
    public required WindowFunction Function { get; init; }

    /// <summary>Aggregate the Aggregate function accumulates per frame; None for the others.</summary>
    public AggregateKind Aggregate { get; init; }

    public required IReadOnlyList<BoundExpression> Arguments { get; init; }

    public required IReadOnlyList<BoundExpression> PartitionBy { get; init; }

    public required IReadOnlyList<BoundWindowOrder> OrderBy { get; init; }

    /// <summary>
    /// Unless set, a frame uses the Range unit and ends at the current row.
    /// </summary>
    public FrameUnit Unit { get; init; } = FrameUnit.Range;

    public FrameBoundKind StartKind { get; init; }

    public BoundExpression? StartOffset { get; init; }

    public FrameBoundKind EndKind { get; init; } = FrameBoundKind.CurrentRow;

    public BoundExpression? EndOffset { get; init; }

    public required DravonixType ResultType { get; init; }

    /// <summary>Collation for the text-keyed partition and peer comparisons.</summary>
    public CollationKind Collation { get; init; }

    /// <summary>Output column name.</summary>
    public required string Name { get; init; }

    public SourcePosition Position { get; init; }
}

/// <summary>
/// The window operators of one query. <see cref="BaseWidth"/> is the width of the row the windows read, so the first
/// operator's output begins there.
/// </summary>
internal sealed class WindowBinding
{
    /// <summary>Placeholder base offset used until the real width is known.</summary>
    public const int Provisional = 1 << 24;

    /// <summary>
    /// Starts at Provisional, 16777216, until the width of the input row is assigned.
    /// </summary>
    public int BaseWidth { get; set; } = Provisional;

    public List<BoundWindow> Windows { get; } = [];
}

/// <summary>Positional reference to a window operator's output.</summary>
internal sealed class BoundWindowColumn : BoundColumn
{
    /// <summary>
    /// The base constructor receives Provisional + index at depth 0, the same value the Ordinal
    /// override returns before BaseWidth is set.
    /// </summary>
    public BoundWindowColumn(SourcePosition position, WindowBinding binding, int index, DravonixType type, string name)
        : base(position, WindowBinding.Provisional + index, type, name, 0)
    {
        Binding = binding;
        Index = index;
    }

    public WindowBinding Binding { get; }

    public int Index { get; }

    /// <summary>
    /// Read live from the shared binding: with BaseWidth 5, index 2 reads ordinal 7, and every
    /// column built on the same binding moves together when BaseWidth changes. Walks such as
    /// CollectColumns see whatever value holds when they run.
    /// </summary>
    public override int Ordinal => Binding.BaseWidth + Index;
}
