/*
 * Forms a binary join tree in which each side is itself a table source, so a chain such as a JOIN
 * b JOIN c nests one join inside a side.
 */
#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary><c>left JOIN right ON condition</c>.</summary>
internal sealed class JoinSource(
    SourcePosition position,
    TableSource left,
    TableSource right,
    JoinKind kind,
    SqlExpression? condition,
    bool implicitJoin = false) : TableSource(position)
{
    /// <summary>
    /// Can itself be a JoinSource, which is how three or more sources are represented.
    /// </summary>
    public TableSource Left { get; } = left;

    public TableSource Right { get; } = right;

    public JoinKind Kind { get; } = kind;

    /// <summary>The join's <c>ON</c> condition, or <c>null</c> when there is none.</summary>
    public SqlExpression? Condition { get; } = condition;

    /// <summary>Whether the join was written with a comma rather than the word <c>JOIN</c>, as <c>FROM a, b</c> is.</summary>
    public bool Comma { get; } = implicitJoin;
}
