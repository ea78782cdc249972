/*
 * Conflict handling for inserts; Abort is zero and so the default.
 */
namespace TalleLin.Sql.Ast;

internal enum InsertConflict
{
    Abort,
    Ignore,
    Replace
}
