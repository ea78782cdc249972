/*
 * Keeps the three operands of a range test separately, with negation held as a flag rather than as
 * a wrapping NOT node.
 */
#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary><c>operand [NOT] BETWEEN low AND high</c>.</summary>
internal sealed class BetweenExpression(
    SourcePosition position,
    SqlExpression operand,
    SqlExpression low,
    SqlExpression high,
    bool negated) : SqlExpression(position)
{
    public SqlExpression Operand { get; } = operand;

    public SqlExpression Low { get; } = low;

    public SqlExpression High { get; } = high;

    /// <summary>
    /// True for NOT BETWEEN.
    /// </summary>
    public bool Negated { get; } = negated;
}
