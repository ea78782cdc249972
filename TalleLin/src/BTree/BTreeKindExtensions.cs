/*
 * Maps a tree kind to its leaf and interior page types: table trees get table pages, and every
 * other kind gets index pages.
 */
namespace TalleLin.BTree;

using TalleLin.Storage;

internal static class BTreeKindExtensions
{
    public static PageType LeafType(this BTreeKind kind) =>
        kind == BTreeKind.Table ? PageType.TableLeaf : PageType.IndexLeaf;

    public static PageType InteriorType(this BTreeKind kind) =>
        kind == BTreeKind.Table ? PageType.TableInterior : PageType.IndexInterior;
}
