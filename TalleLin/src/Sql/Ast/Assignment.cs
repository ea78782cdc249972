#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary>One <c>column = value</c> of an <c>UPDATE</c> or upsert <c>SET</c> list.</summary>
internal sealed class Assignment(SourcePosition position, string column, SqlExpression value) : SqlNode(position)
{
    /// <summary>The assigned column.</summary>
    public string Column { get; } = column;

    /// <summary>The value the column is set to.</summary>
    public SqlExpression Value { get; } = value;
}
