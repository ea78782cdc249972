#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary><c>CREATE [TEMP | TEMPORARY] TRIGGER [IF NOT EXISTS] name [BEFORE|AFTER|INSTEAD OF] INSERT|DELETE|UPDATE ON [schema .] table [FOR EACH ROW] [WHEN expr] BEGIN stmts END</c>.</summary>
internal sealed class CreateTriggerStatement(SourcePosition position) : SqlStatement(position)
{
    /// <summary>The trigger name and optional schema.</summary>
    public required ObjectName Trigger { get; init; }

    /// <summary>Whether, if a trigger of the same name already exists, the statement succeeds without creating one.</summary>
    public bool IfNotExists { get; init; }

    /// <summary>When the trigger fires relative to the row event.</summary>
    public TriggerTiming Timing { get; init; }

    /// <summary>The row event being reacted to.</summary>
    public TriggerEvent Event { get; init; }

    /// <summary>The table the trigger fires on.</summary>
    public required string Table { get; init; }

    /// <summary>The columns of an <c>UPDATE OF</c> list, or empty for a plain <c>UPDATE</c>.</summary>
    public IReadOnlyList<string> UpdateColumns { get; init; } = Array.Empty<string>();

    /// <summary>The <c>WHEN</c> predicate, or <c>null</c> when there is none.</summary>
    public SqlExpression? When { get; init; }

    /// <summary>The body's statements, which run in order once per row when the trigger fires.</summary>
    public required IReadOnlyList<SqlStatement> Body { get; init; }
}
