/*
 * Records a ROLLBACK, and the savepoint form differs only in that a name is present.
 */
#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary><c>ROLLBACK [TRANSACTION] [TO [SAVEPOINT] name]</c>; without a target it ends the open transaction.</summary>
internal sealed class RollbackStatement(SourcePosition position, string? savepoint) : SqlStatement(position)
{
    /// <summary>
    /// Null for a plain ROLLBACK, and set for ROLLBACK TO name.
    /// </summary>
    public string? Savepoint { get; } = savepoint;
}
