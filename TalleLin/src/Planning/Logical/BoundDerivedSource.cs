/*
 * A subquery in FROM is represented by its planned node, and its width in the joined row always
 * equals its output column count.
 */
using TalleLin.Collations;
using TalleLin.Planning.Bound;

namespace TalleLin.Planning.Logical;

/// <summary>
/// A FROM item that is a derived table, with its own plan and output columns.
/// </summary>
internal sealed class BoundDerivedSource : BoundSource
{
    public required PlanNode Plan { get; init; }

    public required IReadOnlyList<BoundOutputColumn> Columns { get; init; }

    public override int Width => Columns.Count;
}
