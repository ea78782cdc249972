/*
 * Tells apart scalar, EXISTS and IN subqueries in the bound tree.
 */
namespace TalleLin.Planning.Bound;

internal enum SubqueryKind
{
    Scalar,
    Exists,
    In
}
