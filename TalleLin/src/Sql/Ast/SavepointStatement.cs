/*
 * Holds the name that a SAVEPOINT statement gives its new savepoint.
 */
#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary><c>SAVEPOINT name</c>.</summary>
internal sealed class SavepointStatement(SourcePosition position, string name) : SqlStatement(position)
{
    public string Name { get; } = name;
}
