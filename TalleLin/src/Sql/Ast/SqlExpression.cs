#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary>
/// A value computed from columns, literals and operators.
/// </summary>
internal abstract class SqlExpression(SourcePosition position) : SqlNode(position)
{
    /// <summary>The subquery nesting depth of this expression.</summary>
    public int Depth { get; init; } = 1;
}
