/*
 * Page type codes kept in one byte; None is zero and the others have fixed numbers.
 */
namespace TalleLin.Storage;

internal enum PageType : byte
{
    None = 0,
    IndexInterior = 0x02,
    TableInterior = 0x05,
    IndexLeaf = 0x0A,
    TableLeaf = 0x0D,
    Overflow = 0x10,
    FreeListTrunk = 0x20
}
