#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary><c>DROP VIEW [IF EXISTS] [schema.]name</c>.</summary>
internal sealed class DropViewStatement(SourcePosition position, ObjectName view, bool ifExists)
    : SqlStatement(position)
{
    /// <summary>The view to remove, with an optional schema.</summary>
    public ObjectName View { get; } = view;

    /// <summary>Whether a missing view is treated as success rather than an error.</summary>
    public bool IfExists { get; } = ifExists;
}
