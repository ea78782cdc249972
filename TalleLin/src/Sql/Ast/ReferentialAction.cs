/*
 * Foreign key actions; NoAction is zero and so the default value.
 */
namespace TalleLin.Sql.Ast;

internal enum ReferentialAction
{
    NoAction,
    Cascade,
    SetNull,
    Restrict
}
