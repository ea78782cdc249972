/*
 * Keeps the database's free pages in a singly linked chain of trunk pages. The head of the chain
 * and the total free count live in the pager's file header. TryAllocate pops the last leaf of the
 * head trunk, or the head trunk itself once it lists no leaves. Free appends to the head trunk or,
 * when there is none or it is full, makes the freed page the new head trunk. Every page is fetched
 * from the pager and released in a finally, and MarkDirty precedes each trunk edit. Enumerate
 * walks the whole chain and rejects cycles, repeated pages and a count that disagrees with the
 * header.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using TalleLin.Engine;
using TalleLin.Resources;

namespace TalleLin.Storage;

/// <summary>
/// Free-page tracking: a chain of trunk pages, each listing the numbers of
/// free leaf pages. The head of the chain is in the file header.
/// </summary>
/// <remarks>
/// <para>Trunk layout (within the usable page):</para>
/// <code>
/// offset 0   type           (0x20)
/// offset 4   nextTrunkPage  (u32)
/// offset 8   count          (u32)   free leaves listed in this trunk
/// offset 12  leaves[i]      (u32)   page numbers, each at 12 + 4*i
/// </code>
/// </remarks>
internal static class FreeList
{
    /// <summary>
    /// Byte offsets within a trunk's usable area. Byte 0 holds the 0x20 type marker, and bytes 1 to
    /// 3 are not read or written here.
    /// </summary>
    private const int NextTrunkOffset = 4;
    private const int LeafCountOffset = 8;
    private const int LeavesOffset = 12;

    /// <summary>Maximum number of free leaves one trunk page can describe.</summary>
    public static int LeafCapacity(int usableSize) => (usableSize - LeavesOffset) / 4;

    /// <summary>
    /// Takes one free page, or returns <c>0</c> when there is none.
    /// </summary>
    /// <remarks>
    /// Prefers handing out listed free leaves (cheap), and only consumes a
    /// whole trunk page when no leaf is left.
    /// </remarks>
    public static uint TryAllocate(Pager pager)
    {
        FileHeader header = pager.Header;
        uint trunkNumber = header.FirstFreeTrunkPage;
        // A head of 0 means the chain is empty. The same 0 is what callers get back as "no free
        // page", which works because valid listed pages start at 2.
        if (trunkNumber == 0) return 0;

        Page trunk = pager.GetPage(trunkNumber);
        try
        {
            Span<byte> data = trunk.Data;
            // Validation runs before the count is trusted, so a count above LeafCapacity can never
            // index past the usable area.
            ValidateTrunk(pager, trunk);
            uint leafCount = BinaryPrimitives.ReadUInt32LittleEndian(data[LeafCountOffset..]);

            if (leafCount > 0)
            {
                // A free leaf: hand one out and shrink the listing.
                int lastIndex = LeavesOffset + ((int)leafCount - 1) * 4;
                // Leaves are taken from the end of the list so no entries move. With leafCount 3,
                // the last entry sits at 12 + 2*4 = 20.
                uint pageNumber = BinaryPrimitives.ReadUInt32LittleEndian(data[lastIndex..]);
                // The number is range-checked before the trunk is touched, so a bad entry throws
                // and leaves the trunk unchanged.
                ValidatePageNumber(pager, pageNumber);

                // MarkDirty comes before the writes. The span is then taken again from the page,
                // and the writes go through that new span.
                pager.MarkDirty(trunk);
                data = trunk.Data;
                BinaryPrimitives.WriteUInt32LittleEndian(data[LeafCountOffset..], leafCount - 1);
                // The vacated slot is zeroed, so entries past the count read as 0.
                BinaryPrimitives.WriteUInt32LittleEndian(data[lastIndex..], 0);

                header.FreePageCount -= 1;
                return pageNumber;
            }

            // No leaves listed: the trunk itself is the page.
            uint nextTrunk = BinaryPrimitives.ReadUInt32LittleEndian(data[NextTrunkOffset..]);
            // A next pointer of 0 ends the chain and is not range-checked.
            if (nextTrunk != 0) ValidatePageNumber(pager, nextTrunk);

            // The trunk's bytes are left as they are, and only the header stops pointing at it.
            header.FirstFreeTrunkPage = nextTrunk;
            header.FreePageCount -= 1;
            return trunkNumber;
        }
        finally
        {
            // Runs on both return paths and when validation throws.
            pager.Release(trunk);
        }
    }

    /// <summary>
    /// Returns a page to the free list.
    /// </summary>
    public static void Free(Pager pager, uint pageNumber)
    {
        FileHeader header = pager.Header;
        uint trunkNumber = header.FirstFreeTrunkPage;

        // Only the head trunk is ever filled. Trunks further down the chain gain no new leaves
        // here.
        if (trunkNumber != 0)
        {
            Page trunk = pager.GetPage(trunkNumber);
            try
            {
                ValidateTrunk(pager, trunk);
                uint leafCount = BinaryPrimitives.ReadUInt32LittleEndian(trunk.Data[LeafCountOffset..]);
                // With a usable size of 4092, capacity is (4092 - 12) / 4 = 1020. The 1021st freed
                // page therefore becomes a new trunk instead of a leaf.
                if (leafCount < LeafCapacity(pager.UsableSize))
                {
                    pager.MarkDirty(trunk);
                    BinaryPrimitives.WriteUInt32LittleEndian(
                        trunk.Data[(LeavesOffset + (int)leafCount * 4)..], pageNumber);
                    BinaryPrimitives.WriteUInt32LittleEndian(trunk.Data[LeafCountOffset..], leafCount + 1);

                    header.FreePageCount += 1;
                    // Returning from inside try still runs the finally that releases the trunk.
                    return;
                }
            }
            finally
            {
                // The full trunk is released before the freed page is fetched, so only one page is
                // held at a time.
                pager.Release(trunk);
            }
        }

        // Either there is no trunk yet, or the current one is full: turn the
        // released page itself into a new trunk and push it onto the chain.
        Page page = pager.GetPageForOverwrite(pageNumber);
        try
        {
            Span<byte> data = page.Data;
            // Only the type, next and count fields are written. Count 0 means nothing in the leaf
            // area is read.
            data[0] = 0x20;
            // The old head, possibly 0, becomes the successor, so the chain grows at the front.
            BinaryPrimitives.WriteUInt32LittleEndian(data[NextTrunkOffset..], trunkNumber);
            BinaryPrimitives.WriteUInt32LittleEndian(data[LeafCountOffset..], 0);

            header.FirstFreeTrunkPage = pageNumber;
            header.FreePageCount += 1;
        }
        finally
        {
            pager.Release(page);
        }
    }

    /// <summary>
    /// Lists every page currently in the free list (trunks and leaves).
    /// </summary>
    public static List<uint> Enumerate(Pager pager)
    {
        var pages = new List<uint>();
        // One set covers trunks and leaves alike. It catches a page listed twice anywhere and a
        // trunk chain that loops back on itself.
        var seen = new HashSet<uint>();

        uint trunkNumber = pager.Header.FirstFreeTrunkPage;
        while (trunkNumber != 0)
        {
            ValidatePageNumber(pager, trunkNumber);
            if (!seen.Add(trunkNumber))
                throw EngineException.Corrupt(EngineMessages.FreeListCorrupt,
                    EngineException.Detail(EngineMessages.DetailFreeCycle, trunkNumber));
            pages.Add(trunkNumber);

            Page trunk = pager.GetPage(trunkNumber);
            try
            {
                ValidateTrunk(pager, trunk);
                Span<byte> data = trunk.Data;
                uint leafCount = BinaryPrimitives.ReadUInt32LittleEndian(data[LeafCountOffset..]);

                // leafCount was already bounded by ValidateTrunk, so the loop stays within the
                // usable area.
                for (int i = 0; i < leafCount; i++)
                {
                    uint leaf = BinaryPrimitives.ReadUInt32LittleEndian(data[(LeavesOffset + i * 4)..]);
                    ValidatePageNumber(pager, leaf);
                    if (!seen.Add(leaf))
                        throw EngineException.Corrupt(EngineMessages.FreeListCorrupt,
                            EngineException.Detail(EngineMessages.DetailFreeRepeated, leaf));
                    pages.Add(leaf);
                }

                trunkNumber = BinaryPrimitives.ReadUInt32LittleEndian(data[NextTrunkOffset..]);
            }
            finally
            {
                pager.Release(trunk);
            }
        }

        // A header count of 5 against a walk that found 4 pages throws and reports both numbers.
        if (pages.Count != pager.Header.FreePageCount)
            throw EngineException.Corrupt(EngineMessages.FreeListCorrupt,
                EngineException.Detail(EngineMessages.DetailFreeCount,
                    pager.Header.FreePageCount, pages.Count));

        return pages;
    }

    /// <summary>
    /// Checks the 0x20 marker and that the listed count fits the trunk's capacity. Every caller
    /// runs it before reading leaves.
    /// </summary>
    private static void ValidateTrunk(Pager pager, Page trunk)
    {
        Span<byte> trunkData = trunk.Data;
        if (trunkData[0] != 0x20)
            throw EngineException.Corrupt(EngineMessages.FreeListCorrupt,
                EngineException.Detail(EngineMessages.DetailFreeNotTrunk, trunk.Number));

        uint leafCount = BinaryPrimitives.ReadUInt32LittleEndian(trunkData[LeafCountOffset..]);
        if (leafCount > LeafCapacity(pager.UsableSize))
            throw EngineException.Corrupt(EngineMessages.FreeListCorrupt,
                EngineException.Detail(EngineMessages.DetailFreeBadCount, trunk.Number));
    }

    /// <summary>
    /// Accepts only pages 2 through PageCount. Page 0 means "none", and page 1 begins with the file
    /// header.
    /// </summary>
    private static void ValidatePageNumber(Pager pager, uint pageNumber)
    {
        if (pageNumber < 2 || pageNumber > pager.PageCount)
            throw EngineException.Corrupt(EngineMessages.FreeListCorrupt,
                EngineException.Detail(EngineMessages.DetailFreeBadPage, pageNumber));
    }
}
