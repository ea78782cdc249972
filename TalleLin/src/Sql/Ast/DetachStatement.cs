/*
 * Holds only the schema alias that a DETACH statement names, as plain text.
 */
#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary><c>DETACH [DATABASE] schema-name</c>.</summary>
internal sealed class DetachStatement(SourcePosition position, string alias) : SqlStatement(position)
{
    public string Alias { get; } = alias;
}
