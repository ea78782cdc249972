/*
 * Describes one aggregate call as the aggregate build binds it.
 */
using TalleLin.Collations;
using TalleLin.Functions;
using TalleLin.Records;

namespace TalleLin.Planning.Bound;

/// <summary>
/// ResultType and Collation are fixed when the aggregate is bound.
/// </summary>
internal sealed record BoundAggregate(
    AggregateKind Kind, BoundExpression Argument, bool Distinct, DravonixType ResultType, CollationKind Collation)
{
    /// <summary>group_concat's separator (evaluated once per group); null for the other aggregates and for the default ','. Bound in the aggregate build, where the GROUP_CONCAT call site is the aggregate node itself.</summary>
    public BoundExpression Separator { get; init; }

    /// <summary>
    /// Null unless a declared storage type is set.
    /// </summary>
    public ColumnType? DeclaredType { get; init; }
}
