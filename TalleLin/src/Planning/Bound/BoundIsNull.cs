/*
 * An IS NULL or IS NOT NULL test on one operand, always typed Boolean; two tests are equal only
 * when Negated matches and their operands are equal.
 */
using TalleLin.Collations;
using TalleLin.Sql;
using TalleLin.Records;

namespace TalleLin.Planning.Bound;

/// <summary>An IS [NOT] NULL test.</summary>
internal sealed class BoundIsNull : BoundExpression
{
    public BoundIsNull(SourcePosition position, BoundExpression operand, bool negated)
        : base(position, DravonixType.Boolean)
    {
        Operand = operand;
        Negated = negated;
    }

    public BoundExpression Operand { get; }

    public bool Negated { get; }
}
