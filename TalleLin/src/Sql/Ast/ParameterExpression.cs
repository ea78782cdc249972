#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary>
/// A bound-parameter marker: <c>?</c>, <c>?name</c>, <c>:name</c>, <c>@name</c> or <c>$name</c>.
/// </summary>
internal sealed class ParameterExpression(SourcePosition position, string? name) : SqlExpression(position)
{
    /// <summary>The marker name, else <c>null</c>.</summary>
    public string? Name { get; } = name;
}
