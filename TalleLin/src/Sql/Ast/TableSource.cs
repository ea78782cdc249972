#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary>A row source in a FROM clause: a table, a subquery, or a join of table sources.</summary>
internal abstract class TableSource(SourcePosition position) : SqlNode(position);
