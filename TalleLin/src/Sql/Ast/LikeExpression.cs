/*
 * Holds a pattern match with an optional escape, both kept as full expressions evaluated later,
 * with NOT kept as a flag.
 */
#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary><c>operand [NOT] LIKE pattern [ESCAPE escape]</c>.</summary>
internal sealed class LikeExpression(
    SourcePosition position,
    SqlExpression operand,
    SqlExpression pattern,
    SqlExpression? escape,
    bool negated) : SqlExpression(position)
{
    public SqlExpression Operand { get; } = operand;

    public SqlExpression Pattern { get; } = pattern;

    /// <summary>The escape expression, or <c>null</c> when there is none.</summary>
    public SqlExpression? Escape { get; } = escape;

    /// <summary>
    /// True for NOT LIKE.
    /// </summary>
    public bool Negated { get; } = negated;
}
