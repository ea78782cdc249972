/*
 * One node type covers every single-operand operator, and the operator enum says which one it is.
 */
#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary>A unary operator applied to one operand.</summary>
internal sealed class UnaryExpression(SourcePosition position, UnaryOperator op, SqlExpression operand)
    : SqlExpression(position)
{
    public UnaryOperator Operator { get; } = op;

    public SqlExpression Operand { get; } = operand;
}
