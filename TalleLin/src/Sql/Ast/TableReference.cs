#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary>A named table in the FROM clause, with an optional alias.</summary>
internal sealed class TableReference(SourcePosition position, ObjectName table, string? alias)
    : TableSource(position)
{
    /// <summary>The referenced table or view.</summary>
    public ObjectName Table { get; } = table;

    /// <summary>The alias the table's columns may be qualified by, or <c>null</c> when none was given.</summary>
    public string? Alias { get; } = alias;
}
