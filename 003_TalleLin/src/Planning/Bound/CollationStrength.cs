/*
 * Where a collation comes from, in ascending order: none, a column, or explicit.
 */
namespace TalleLin.Planning.Bound;

internal enum CollationStrength
{
    None,
    Column,
    Explicit
}
