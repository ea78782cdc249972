/*
 * Pairs a compound operator with the select it applies to, and a chain of these hangs off the
 * first select's Compound list.
 */
#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary>One operator-plus-operand step of a <see cref="SelectStatement.Compound"/> chain.</summary>
internal sealed class CompoundPart(SourcePosition position, CompoundOperator op, SelectStatement select)
    : SqlNode(position)
{
    public CompoundOperator Operator { get; } = op;

    public SelectStatement Select { get; } = select;
}
