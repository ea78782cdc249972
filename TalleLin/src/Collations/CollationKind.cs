/*
 * Collation identifiers stored in a ushort, each member with an explicit number.
 */
namespace TalleLin.Collations;

internal enum CollationKind : ushort
{
    Binary = 0,
    NoCase = 1,
    EsCiAs = 2,
    EsCiAi = 3
}
