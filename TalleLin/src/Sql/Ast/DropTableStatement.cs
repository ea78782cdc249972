#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary><c>DROP TABLE [IF EXISTS] [schema.]name</c>.</summary>
internal sealed class DropTableStatement(SourcePosition position, ObjectName table, bool ifExists)
    : SqlStatement(position)
{
    /// <summary>The table to remove, with an optional schema.</summary>
    public ObjectName Table { get; } = table;

    /// <summary>Whether a missing table is treated as success rather than an error.</summary>
    public bool IfExists { get; } = ifExists;
}
