#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary>One output column of a SELECT: an expression, an expression with an alias, or <c>*</c>.</summary>
internal sealed class SelectItem(
    SourcePosition position,
    SqlExpression expression,
    string? alias,
    bool isStar = false,
    string? starTable = null) : SqlNode(position)
{
    /// <summary>The selected expression, or a placeholder for <see cref="IsStar"/>.</summary>
    public SqlExpression Expression { get; } = expression;

    /// <summary>The output column name (<c>AS name</c>), or <c>null</c> to derive one.</summary>
    public string? Alias { get; } = alias;

    /// <summary>Whether this item is <c>*</c> or <c>table.*</c>, which expands to all (or one table's) columns.</summary>
    public bool IsStar { get; } = isStar;

    /// <summary>The table name when this is <c>table.*</c>, else <c>null</c>.</summary>
    public string? StarTable { get; } = starTable;
}
