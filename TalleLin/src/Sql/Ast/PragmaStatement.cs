#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary>
/// <c>PRAGMA [schema.]name</c> or <c>PRAGMA [schema.]name = value</c>.
/// </summary>
internal sealed class PragmaStatement(
    SourcePosition position,
    string? schema,
    string name,
    SqlExpression? value,
    bool isCall) : SqlStatement(position)
{
    /// <summary>The schema qualifier, else <c>null</c>.</summary>
    public string? Schema { get; } = schema;

    /// <summary>The pragma name.</summary>
    public string Name { get; } = name;

    /// <summary>The setting, else <c>null</c>.</summary>
    public SqlExpression? Value { get; } = value;

    /// <summary>Whether the setting was written function-call style.</summary>
    public bool IsCall { get; } = isCall;
}
