/*
 * Models both CASE forms in one node: an optional operand, ordered WHEN/THEN pairs and an optional
 * ELSE, with a CaseWhen record holding each pair.
 */
#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary>
/// A <c>CASE</c> expression. With an <see cref="Operand"/> each <see cref="CaseWhen.When"/> is compared
/// to it; without one each is a boolean condition. <see cref="Else"/> defaults to <c>NULL</c>.
/// </summary>
internal sealed class CaseExpression(
    SourcePosition position,
    SqlExpression? operand,
    IReadOnlyList<CaseWhen> whens,
    SqlExpression? elseResult) : SqlExpression(position)
{
    /// <summary>
    /// Null for the searched form, e.g. CASE WHEN x &gt; 1 THEN 'a' END, and non-null for CASE x
    /// WHEN 1 THEN 'a' END.
    /// </summary>
    public SqlExpression? Operand { get; } = operand;

    public IReadOnlyList<CaseWhen> Whens { get; } = whens;

    public SqlExpression? Else { get; } = elseResult;
}

/// <summary>One <c>WHEN condition THEN result</c> branch.</summary>
/// <param name="When">Matched against the operand, or the whole condition when there is no operand.</param>
internal sealed record CaseWhen(SqlExpression When, SqlExpression Then);
