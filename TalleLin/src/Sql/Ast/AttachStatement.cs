/*
 * Holds an ATTACH statement. The file and the optional key stay expressions to be evaluated later,
 * while the alias is plain text.
 */
#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary><c>ATTACH [DATABASE] file AS alias [KEY key]</c>.</summary>
internal sealed class AttachStatement(
    SourcePosition position,
    SqlExpression file,
    string alias,
    SqlExpression? key) : SqlStatement(position)
{
    public SqlExpression File { get; } = file;

    public string Alias { get; } = alias;

    public SqlExpression? Key { get; } = key;
}
