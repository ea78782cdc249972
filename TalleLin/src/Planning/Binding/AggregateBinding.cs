/*
 * Collects the aggregates of one SELECT scope behind its grouping keys, so output positions run
 * through the keys first and then each distinct aggregate.
 */
using TalleLin.Planning.Bound;

namespace TalleLin.Planning.Binding;

/// <summary>The aggregation operator acting on one SELECT scope.</summary>
internal sealed class AggregateBinding
{
    public AggregateBinding(IReadOnlyList<BoundExpression> keys)
    {
        Keys = keys;
        Aggregates = [];
    }

    /// <summary>The grouping keys of the enclosing query.</summary>
    public IReadOnlyList<BoundExpression> Keys { get; }

    /// <summary>Aggregates, in output order after the keys.</summary>
    public List<BoundAggregate> Aggregates { get; }

    /// <summary>Appends the aggregate, sharing one slot with a structurally equal earlier one, and returns its output position.</summary>
    public int Add(BoundAggregate aggregate)
    {
        // Linear scan: an aggregate matches when kind, DISTINCT flag, argument and separator all
        // agree, with null matching only null. With 2 keys and SUM(x) at slot 0, a second SUM(x)
        // returns 2 and adds nothing, while COUNT(DISTINCT x) is appended and returns 3. Arguments
        // containing a nondeterministic call never match, because Same rejects them.
        for (var i = 0; i < Aggregates.Count; i++)
        {
            var existing = Aggregates[i];
            if (existing.Kind == aggregate.Kind && existing.Distinct == aggregate.Distinct && SameOrNull(existing.Argument, aggregate.Argument) && SameOrNull(existing.Separator, aggregate.Separator))
            {
                return Keys.Count + i;
            }
        }

        Aggregates.Add(aggregate);
        return Keys.Count + Aggregates.Count - 1;
    }

    private static bool SameOrNull(BoundExpression? a, BoundExpression? b) =>
        a is null ? b is null : b is not null && BoundWalker.Same(a, b);
}
