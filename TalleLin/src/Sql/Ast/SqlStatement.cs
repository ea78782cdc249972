#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary>A complete SQL statement: either a read (<see cref="SelectStatement"/>) or a write form.</summary>
internal abstract class SqlStatement(SourcePosition position) : SqlNode(position);
