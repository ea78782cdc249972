#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary>A <c>REFERENCES table [(columns)] [ON DELETE ...] [ON UPDATE ...]</c> clause, shared between the column- and table-level constraint forms.</summary>
internal sealed class ForeignKeyClause(
    SourcePosition position,
    string table,
    IReadOnlyList<string> columns,
    ReferentialAction onDelete,
    ReferentialAction onUpdate) : SqlNode(position)
{
    /// <summary>The referenced table.</summary>
    public string Table { get; } = table;

    /// <summary>The referenced columns. Empty when the clause names none and the referenced table's primary key applies instead.</summary>
    public IReadOnlyList<string> Columns { get; } = columns;

    /// <summary>The action taken on a referenced row's deletion.</summary>
    public ReferentialAction OnDelete { get; } = onDelete;

    /// <summary>The action taken on a referenced row's key update.</summary>
    public ReferentialAction OnUpdate { get; } = onUpdate;
}
