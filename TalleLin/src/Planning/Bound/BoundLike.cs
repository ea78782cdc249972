/*
 * A LIKE or NOT LIKE match, always typed Boolean. Operand, pattern and, when present, escape are
 * its children in that order, so walks and comparisons see the escape only when it is set, while
 * diagnostic formatting prints just operand and pattern.
 */
using TalleLin.Collations;
using TalleLin.Sql;
using TalleLin.Records;

namespace TalleLin.Planning.Bound;

/// <summary>A LIKE / NOT LIKE pattern test with an optional escape character.</summary>
internal sealed class BoundLike : BoundExpression
{
    public BoundLike(SourcePosition position, BoundExpression operand, BoundExpression pattern,
        BoundExpression? escape, bool negated, CollationKind compareCollation)
        : base(position, DravonixType.Boolean)
    {
        Operand = operand;
        Pattern = pattern;
        Escape = escape;
        Negated = negated;
        CompareCollation = compareCollation;
    }

    public BoundExpression Operand { get; }

    public BoundExpression Pattern { get; }

    /// <summary>Optional escape-character expression.</summary>
    public BoundExpression? Escape { get; }

    public bool Negated { get; }

    /// <summary>Collation under which the pattern is matched.</summary>
    public CollationKind CompareCollation { get; }
}
