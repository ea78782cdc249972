/*
 * Carries a name with an optional schema qualifier, used wherever statements name tables, indexes,
 * views or triggers.
 */
#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary>
/// A possibly schema-qualified object name: <c>name</c> or <c>schema.name</c>.
/// </summary>
internal sealed class ObjectName(SourcePosition position, string? schema, string name) : SqlNode(position)
{
    /// <summary>The schema qualifier, or <c>null</c> when the name is unqualified.</summary>
    public string? Schema { get; } = schema;

    /// <summary>The bare object name.</summary>
    public string Name { get; } = name;

    /// <summary>
    /// Rebuilds the qualified form: schema main with name t gives main.t, and a null schema gives
    /// just t.
    /// </summary>
    public override string ToString() => Schema is null ? Name : $"{Schema}.{Name}";
}
