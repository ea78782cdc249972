/*
 * A unary operator over one operand whose result type is chosen by the caller, unlike the
 * Boolean-typed tests; formatting prints Negate as a minus, Not as NOT and any other operator as a
 * plus.
 */
using TalleLin.Collations;
using TalleLin.Sql;
using TalleLin.Sql.Ast;
using TalleLin.Records;

namespace TalleLin.Planning.Bound;

/// <summary>A unary operator applied to a single operand.</summary>
internal sealed class BoundUnary : BoundExpression
{
    public BoundUnary(SourcePosition position, UnaryOperator op, BoundExpression operand, DravonixType type)
        : base(position, type)
    {
        Operator = op;
        Operand = operand;
    }

    public UnaryOperator Operator { get; }

    public BoundExpression Operand { get; }
}
