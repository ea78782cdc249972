/*
 * Covers IS NULL and IS NOT NULL in one node, with the Negated flag telling them apart.
 */
#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary><c>operand IS NULL</c>, or with negation <c>operand IS NOT NULL</c>.</summary>
internal sealed class IsNullExpression(SourcePosition position, SqlExpression operand, bool negated)
    : SqlExpression(position)
{
    public SqlExpression Operand { get; } = operand;

    public bool Negated { get; } = negated;
}
