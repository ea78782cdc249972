/*
 * Wraps the statement that EXPLAIN applies to, and the inner node can be any statement type.
 */
#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary><c>EXPLAIN [QUERY PLAN] statement</c>.</summary>
internal sealed class ExplainStatement(SourcePosition position, SqlStatement statement) : SqlStatement(position)
{
    public SqlStatement Statement { get; } = statement;
}
