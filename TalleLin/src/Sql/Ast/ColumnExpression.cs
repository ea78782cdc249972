#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary>
/// A reference to a column, optionally qualified by a table name or alias: <c>a</c> or <c>t.a</c>. When
/// the qualifier is absent the planner resolves the name across the statement's tables and fails on an
/// ambiguous one, which SQLite also does.
/// </summary>
/// <param name="position">Where the first part of the reference appears.</param>
/// <param name="schema">The schema qualifier, else <c>null</c>.</param>
/// <param name="table">The qualifier, else <c>null</c>.</param>
/// <param name="column">The column name.</param>
internal sealed class ColumnExpression(
    SourcePosition position,
    string? schema,
    string? table,
    string column) : SqlExpression(position)
{
    /// <summary>The schema qualifier, else <c>null</c>.</summary>
    public string? Schema { get; } = schema;

    /// <summary>The table or alias qualifier, else <c>null</c>.</summary>
    public string? Table { get; } = table;

    /// <summary>The column name.</summary>
    public string Column { get; } = column;
}
