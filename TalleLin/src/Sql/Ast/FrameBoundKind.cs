/*
 * Window frame bounds, listed from unbounded preceding to unbounded following.
 */
namespace TalleLin.Sql.Ast;

internal enum FrameBoundKind
{
    UnboundedPreceding,
    Preceding,
    CurrentRow,
    Following,
    UnboundedFollowing
}
