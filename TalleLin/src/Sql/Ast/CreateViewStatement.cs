#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary><c>CREATE [TEMP|TEMPORARY] VIEW [IF NOT EXISTS] name [(column, ...)] AS SELECT ...</c>.</summary>
internal sealed class CreateViewStatement(SourcePosition position) : SqlStatement(position)
{
    /// <summary>The view name and optional schema.</summary>
    public required ObjectName View { get; init; }

    /// <summary>Whether, if a view of the same name already exists, the statement succeeds without creating one.</summary>
    public bool IfNotExists { get; init; }

    /// <summary>The view's own column names, in order, or empty when the definition names none.</summary>
    public IReadOnlyList<string> Columns { get; init; } = Array.Empty<string>();

    /// <summary>The query the view stands in for, substituted wherever the view is read.</summary>
    public required SelectStatement Select { get; init; }
}
