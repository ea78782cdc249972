#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary><c>BEGIN [DEFERRED | IMMEDIATE | EXCLUSIVE] [TRANSACTION]</c>.</summary>
internal sealed class BeginStatement(SourcePosition position) : SqlStatement(position);
