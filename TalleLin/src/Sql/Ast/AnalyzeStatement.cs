/*
 * Records the table, possibly schema-qualified, that an ANALYZE statement names.
 */
#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary><c>ANALYZE [schema.table]</c>.</summary>
internal sealed class AnalyzeStatement(SourcePosition position, ObjectName table) : SqlStatement(position)
{
    public ObjectName Table { get; } = table;
}
