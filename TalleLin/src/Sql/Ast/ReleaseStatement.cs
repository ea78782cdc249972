/*
 * Holds the savepoint name that a RELEASE statement refers to.
 */
#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary><c>RELEASE [SAVEPOINT] name</c>.</summary>
internal sealed class ReleaseStatement(SourcePosition position, string name) : SqlStatement(position)
{
    public string Name { get; } = name;
}
