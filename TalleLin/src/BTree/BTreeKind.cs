/*
 * Tags a B-tree as holding table rows or index entries, stored in one byte.
 */
namespace TalleLin.BTree;

internal enum BTreeKind : byte
{
    Table = 0,
    Index = 1
}
