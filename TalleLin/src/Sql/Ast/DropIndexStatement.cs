#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary><c>DROP INDEX [IF EXISTS] [schema.]name</c>.</summary>
internal sealed class DropIndexStatement(SourcePosition position, ObjectName index, bool ifExists)
    : SqlStatement(position)
{
    /// <summary>The index to remove, with an optional schema.</summary>
    public ObjectName Index { get; } = index;

    /// <summary>Whether a missing index is treated as success rather than an error.</summary>
    public bool IfExists { get; } = ifExists;
}
