/*
 * Derives, from one usable page size, the limits that writing and reading a b-tree share: the
 * largest cell, the largest key, how many value bytes stay inside a leaf cell and how many bytes
 * each overflow page carries. LeafCellSize builds on LocalValueLength, so both agree on when a
 * value spills.
 */
namespace TalleLin.BTree;

using TalleLin.Records;

/// <summary>
/// The geometry of a b-tree's pages: where a cell stops fitting and where a
/// value starts spilling into overflow pages. Fixed by the page size.
/// </summary>
/// <remarks>
/// A cell may use at most a quarter of the usable region, so every page holds
/// at least four cells. The value inside a cell is truncated when the maximum
/// does not fit, and the rest goes to an overflow chain.
/// </remarks>
internal sealed class BTreeLayout
{
    /// <summary>Bytes every b-tree page reserves for its header.</summary>
    public const int NodeHeaderSize = 16;

    /// <summary>Size of each slot in the sorted array of cell offsets.</summary>
    public const int PointerSize = 2;

    /// <summary>Bytes an overflow page reserves for its header.</summary>
    public const int OverflowHeaderSize = 8;

    public BTreeLayout(int usableSize)
    {
        UsableSize = usableSize;
        // A quarter of what is left after a 128-byte reserve and the page
        // header, less one cell pointer.
        MaxCellSize = (usableSize - 128 - NodeHeaderSize) / 4 - PointerSize;
        // Example with 4096 usable bytes: MaxCellSize is (4096 - 128 - 16) / 4 - 2 = 986,
        // MaxKeySize is 986 - 10 - 4 = 972, and OverflowCapacity is 4096 - 8 = 4088.
        MaxKeySize = MaxCellSize - 10 - sizeof(uint);
        OverflowCapacity = usableSize - OverflowHeaderSize;
    }

    /// <summary>Usable bytes per page.</summary>
    public int UsableSize { get; }

    /// <summary>Largest byte count a single cell may occupy.</summary>
    public int MaxCellSize { get; }

    /// <summary>Largest key that can be stored.</summary>
    public int MaxKeySize { get; }

    /// <summary>Bytes of value payload per overflow page.</summary>
    public int OverflowCapacity { get; }

    /// <summary>How much of a value lives in the cell itself.</summary>
    public int LocalValueLength(int keyLength, int valueLength)
    {
        int overhead = Varint.SizeOf((ulong)keyLength) + Varint.SizeOf((ulong)valueLength);
        // When both varint lengths, the key and the whole value fit within MaxCellSize, the value
        // stays entirely local.
        if (overhead + keyLength + valueLength <= MaxCellSize) return valueLength;
        // Otherwise the cell is filled up to MaxCellSize, keeping four bytes for the overflow page
        // number that LeafCellSize adds; with MaxCellSize 986 and a 20-byte key, 962 bytes less
        // the varint overhead stay local, and a key leaving no room clamps the local part to 0.
        return Math.Max(0, MaxCellSize - overhead - keyLength - sizeof(uint));
    }

    /// <summary>Bytes one leaf cell occupies.</summary>
    public int LeafCellSize(int keyLength, int valueLength)
    {
        int local = LocalValueLength(keyLength, valueLength);
        int size = Varint.SizeOf((ulong)keyLength) + Varint.SizeOf((ulong)valueLength)
            + keyLength + local;
        // Only a spilled value adds the four-byte page number, so a spilled cell comes to exactly
        // MaxCellSize unless its local part was clamped to 0.
        return local < valueLength ? size + sizeof(uint) : size;
    }

    /// <summary>Bytes one interior cell occupies: child, key length, key.</summary>
    public static int InteriorCellSize(int keyLength) =>
        sizeof(uint) + Varint.SizeOf((ulong)keyLength) + keyLength;
}
