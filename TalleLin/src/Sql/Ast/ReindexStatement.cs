/*
 * Records the single name that a REINDEX gives, which may be either a table or an index.
 */
#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary><c>REINDEX [schema.]table-or-index</c>.</summary>
internal sealed class ReindexStatement(SourcePosition position, ObjectName target) : SqlStatement(position)
{
    public ObjectName Target { get; } = target;
}
