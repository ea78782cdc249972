#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary>
/// Common base for every node in the syntax tree: it carries the source position of the text the node
/// was parsed from, for diagnostics, with no semantic meaning of its own.
/// </summary>
internal abstract class SqlNode(SourcePosition position)
{
    /// <summary>Where the first token of this node appears in the statement text.</summary>
    public SourcePosition Position { get; } = position;
}
