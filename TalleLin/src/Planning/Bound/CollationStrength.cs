/*
 * Where a collation comes from, in ascending order: none, binary (a non-text operand), a column, or
 * explicit.
 */
namespace TalleLin.Planning.Bound;

internal enum CollationStrength
{
    None,
    Binary,
    Column,
    Explicit
}
