/*
 * An IN or NOT IN test against an explicit value list, always typed Boolean. The walker lists the
 * operand and then the values in order as its children, and Same compares them pairwise, so lists
 * of different length never match.
 */
using TalleLin.Collations;
using TalleLin.Sql;
using TalleLin.Records;

namespace TalleLin.Planning.Bound;

/// <summary>An IN / NOT IN list test.</summary>
internal sealed class BoundInList : BoundExpression
{
    public BoundInList(SourcePosition position, BoundExpression operand,
        IReadOnlyList<BoundExpression> values, bool negated, CollationKind compareCollation)
        : base(position, DravonixType.Boolean)
    {
        Operand = operand;
        Values = values;
        Negated = negated;
        CompareCollation = compareCollation;
    }

    public BoundExpression Operand { get; }

    public IReadOnlyList<BoundExpression> Values { get; }

    public bool Negated { get; }

    /// <summary>Collation under which list membership is compared.</summary>
    public CollationKind CompareCollation { get; }
}
