/*
 * Pairs parsed statements with an equally long array of prepared slots, matched by index and
 * starting at their default value.
 */
namespace TalleLin.Engine;

/// <summary>
/// A script with its preparation kept between calls: one prepared slot per statement.
/// </summary>
internal sealed class CachedScript(IReadOnlyList<Sql.Ast.SqlStatement> statements)
{
    public IReadOnlyList<Sql.Ast.SqlStatement> Statements { get; } = statements;
    public Prepared[] Prepared { get; } = new Prepared[statements.Count];
}
