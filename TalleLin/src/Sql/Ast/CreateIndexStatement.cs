#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary><c>CREATE [UNIQUE] INDEX [IF NOT EXISTS] name ON [schema.]table(column, ...)</c>.</summary>
internal sealed class CreateIndexStatement(SourcePosition position) : SqlStatement(position)
{
    /// <summary>The index name and optional schema.</summary>
    public required ObjectName Index { get; init; }

    /// <summary>The indexed table.</summary>
    public required string Table { get; init; }

    /// <summary>Whether the index enforces uniqueness.</summary>
    public bool Unique { get; init; }

    /// <summary>Whether, if an index of the same name already exists, the statement succeeds without creating one.</summary>
    public bool IfNotExists { get; init; }

    /// <summary>The columns being indexed, in order.</summary>
    public required IReadOnlyList<IndexedColumn> Columns { get; init; }

    /// <summary>The selection predicate when present, else <c>null</c> for a whole-table index.</summary>
    public SqlExpression? Where { get; init; }
}
