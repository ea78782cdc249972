#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary><c>COMMIT</c> (or <c>END</c>), ending an open transaction.</summary>
internal sealed class CommitStatement(SourcePosition position) : SqlStatement(position);
