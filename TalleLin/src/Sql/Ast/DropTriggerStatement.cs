#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary><c>DROP TRIGGER [IF EXISTS] [schema.]name</c>.</summary>
internal sealed class DropTriggerStatement(SourcePosition position, ObjectName trigger, bool ifExists)
    : SqlStatement(position)
{
    /// <summary>The trigger to remove, with an optional schema.</summary>
    public ObjectName Trigger { get; } = trigger;

    /// <summary>Whether a missing trigger is treated as success rather than an error.</summary>
    public bool IfExists { get; } = ifExists;
}
