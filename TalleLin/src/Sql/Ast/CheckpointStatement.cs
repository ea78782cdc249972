#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary><c>CHECKPOINT</c>.</summary>
internal sealed class CheckpointStatement(SourcePosition position) : SqlStatement(position);
