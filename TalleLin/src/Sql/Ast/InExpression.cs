/*
 * Represents both membership-test forms in one node, with NOT kept as a flag. Nothing here checks
 * that exactly one of the values list and the subquery is non-null, so whoever builds the node
 * must keep that rule.
 */
#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary>
/// <c>operand [NOT] IN (values...)</c> or <c>operand [NOT] IN (subquery)</c>. Exactly one of
/// <see cref="Values"/> and <see cref="Subquery"/> is used.
/// </summary>
internal sealed class InExpression(
    SourcePosition position,
    SqlExpression operand,
    IReadOnlyList<SqlExpression>? values,
    SelectStatement? subquery,
    bool negated) : SqlExpression(position)
{
    public SqlExpression Operand { get; } = operand;

    /// <summary>The value list, or <c>null</c> for the subquery form.</summary>
    public IReadOnlyList<SqlExpression>? Values { get; } = values;

    /// <summary>The subquery, or <c>null</c> for the value-list form.</summary>
    public SelectStatement? Subquery { get; } = subquery;

    /// <summary>
    /// True for NOT IN, e.g. x NOT IN (1, 2).
    /// </summary>
    public bool Negated { get; } = negated;
}
