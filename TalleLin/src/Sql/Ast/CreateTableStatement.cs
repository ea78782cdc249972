#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary><c>CREATE [TEMP|TEMPORARY] TABLE [IF NOT EXISTS] [schema.]name (column definitions, table constraints)</c>.</summary>
internal sealed class CreateTableStatement(SourcePosition position) : SqlStatement(position)
{
    /// <summary>The table name and optional schema.</summary>
    public required ObjectName Table { get; init; }

    /// <summary>Whether the table was declared <c>TEMP</c> or <c>TEMPORARY</c>.</summary>
    public bool Temporary { get; init; }

    /// <summary>Whether, if a table of the same name already exists, the statement succeeds without creating one.</summary>
    public bool IfNotExists { get; init; }

    /// <summary>The table's columns, in declaration order.</summary>
    public required IReadOnlyList<ColumnDefinition> Columns { get; init; }

    /// <summary>The table-level constraints, in the order they were written.</summary>
    public IReadOnlyList<TableConstraint> Constraints { get; init; } = Array.Empty<TableConstraint>();

    /// <summary>The SELECT of <c>CREATE TABLE name AS SELECT</c>, else <c>null</c>.</summary>
    public SelectStatement? AsSelect { get; init; }
}
