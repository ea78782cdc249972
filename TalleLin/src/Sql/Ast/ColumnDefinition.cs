using TalleLin.Records;

#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary>
/// One column in a <c>CREATE TABLE</c>, with its declared type and constraints.
/// </summary>
internal sealed class ColumnDefinition(
    SourcePosition position,
    string name,
    ColumnType? type,
    IReadOnlyList<ColumnConstraint> constraints) : SqlNode(position)
{
    /// <summary>The column name.</summary>
    public string Name { get; } = name;

    /// <summary>
    /// The declared type, mapped onto the closed storage-class set, or null when the declaration named
    /// none that maps here.
    /// </summary>
    public ColumnType? Type { get; } = type;

    /// <summary>The column's constraints, in the order they were written.</summary>
    public IReadOnlyList<ColumnConstraint> Constraints { get; } = constraints;
}
