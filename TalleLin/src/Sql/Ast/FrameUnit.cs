/*
 * Window frame unit, counted in Rows or as a Range.
 */
namespace TalleLin.Sql.Ast;

internal enum FrameUnit
{
    Rows,
    Range
}
