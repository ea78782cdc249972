/*
 * One node type covers every two-operand operator, and the operator enum, not the class, says
 * which one.
 */
#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary>A binary operator applied to two operands.</summary>
internal sealed class BinaryExpression(
    SourcePosition position,
    BinaryOperator op,
    SqlExpression left,
    SqlExpression right) : SqlExpression(position)
{
    public BinaryOperator Operator { get; } = op;

    /// <summary>
    /// Operands keep the order in which they were written, which matters for operators that are not
    /// commutative.
    /// </summary>
    public SqlExpression Left { get; } = left;

    public SqlExpression Right { get; } = right;
}
