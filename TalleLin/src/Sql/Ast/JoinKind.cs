/*
 * Join kinds: inner, left and cross, with Inner as the default.
 */
namespace TalleLin.Sql.Ast;

internal enum JoinKind
{
    Inner,
    Left,
    Cross
}
