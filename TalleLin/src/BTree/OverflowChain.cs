/*
 * Stores a large value across a singly linked chain of overflow pages, and reads, frees or lists
 * such a chain. Each page holds a type byte, the next page number and up to OverflowCapacity data
 * bytes; Write links pages as it allocates them and returns the first one. The readers walk the
 * chain through GetOverflowPage, which checks each page number and type and counts visits against
 * a limit derived from the data length, so a cyclic or overlong chain ends in a corruption error.
 * Every page taken from the Pager is released in a finally block.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using TalleLin.Engine;
using TalleLin.Resources;
using TalleLin.Storage;

namespace TalleLin.BTree;

// Overflow page layout: [0] page type, [4..8) next page number, [8..) data.
internal static class OverflowChain
{
    private const int NextOffset = 4;
    private const int DataOffset = 8;
    private const byte OverflowPageType = 16;

    /// <summary>
    /// Writes the data into a newly allocated chain of overflow pages and
    /// returns the first page number, or 0 for empty data.
    /// </summary>
    public static uint Write(Pager pager, ReadOnlySpan<byte> data, BTreeLayout layout)
    {
        if (data.IsEmpty)
        {
            return 0;
        }

        uint firstPage = 0;
        Page? previous = null;
        try
        {
            while (!data.IsEmpty)
            {
                Page page = pager.AllocatePage();
                Span<byte> pageData = page.Data;
                pageData[0] = OverflowPageType;
                // Each page takes at most OverflowCapacity bytes; for example, 10000 bytes with a
                // capacity of 4088 fill pages of 4088, 4088 and 1824 bytes.
                int chunk = Math.Min(data.Length, layout.OverflowCapacity);
                data[..chunk].CopyTo(pageData[DataOffset..]);
                data = data[chunk..];

                if (previous == null)
                {
                    firstPage = page.Number;
                }
                else
                {
                    // A page's next pointer is written only once its successor exists, and only
                    // then is the page released.
                    BinaryPrimitives.WriteUInt32LittleEndian(previous.Data[NextOffset..], page.Number);
                    pager.Release(previous);
                }

                previous = page;
            }
        }
        finally
        {
            // Releases the last page, which the loop never releases, and also runs if allocation
            // or copying fails.
            if (previous != null)
            {
                pager.Release(previous);
            }
        }

        return firstPage;
    }

    /// <summary>Reads a chain into the destination, which must have the data's length.</summary>
    public static void Read(Pager pager, uint firstPage, Span<byte> destination, BTreeLayout layout)
    {
        uint pageNumber = firstPage;
        // The loop is driven by the remaining destination length, not by a zero next pointer, so
        // exactly PagesFor(length) pages are read.
        int maxPages = MaxPages(pager, destination.Length, layout);
        int visited = 0;
        while (!destination.IsEmpty)
        {
            Page page = GetOverflowPage(pager, pageNumber, ref visited, maxPages);
            try
            {
                int chunk = Math.Min(destination.Length, layout.OverflowCapacity);
                page.Data.Slice(DataOffset, chunk).CopyTo(destination);
                destination = destination[chunk..];
                pageNumber = BinaryPrimitives.ReadUInt32LittleEndian(page.Data[NextOffset..]);
            }
            finally
            {
                pager.Release(page);
            }
        }
    }

    /// <summary>Frees every page of a chain and returns the number of pages freed.</summary>
    public static int Free(Pager pager, uint firstPage, int dataLength, BTreeLayout layout)
    {
        uint pageNumber = firstPage;
        int maxPages = MaxPages(pager, dataLength, layout);
        int visited = 0;
        while (pageNumber != 0)
        {
            Page page = GetOverflowPage(pager, pageNumber, ref visited, maxPages);
            uint next;
            try
            {
                // The next number is read before the page is released and freed, so the walk can
                // go on after this page is gone.
                next = BinaryPrimitives.ReadUInt32LittleEndian(page.Data[NextOffset..]);
            }
            finally
            {
                pager.Release(page);
            }

            pager.FreePage(pageNumber);
            pageNumber = next;
        }

        // visited counts the pages that passed GetOverflowPage, which equals the number freed.
        return visited;
    }

    /// <summary>Lists the page numbers of a chain, checking its length against the data length.</summary>
    public static List<uint> Enumerate(Pager pager, uint firstPage, int dataLength, BTreeLayout layout)
    {
        List<uint> pages = new List<uint>();
        uint pageNumber = firstPage;
        int maxPages = MaxPages(pager, dataLength, layout);
        int visited = 0;
        while (pageNumber != 0)
        {
            Page page = GetOverflowPage(pager, pageNumber, ref visited, maxPages);
            try
            {
                pages.Add(pageNumber);
                pageNumber = BinaryPrimitives.ReadUInt32LittleEndian(page.Data[NextOffset..]);
            }
            finally
            {
                pager.Release(page);
            }
        }

        // The chain must have exactly the page count the data length needs; a shorter chain is
        // caught here, a longer one by GetOverflowPage.
        if (pages.Count != maxPages)
        {
            throw EngineException.Corrupt(EngineMessages.OverflowCorrupt, firstPage, EngineMessages.DetailChainLength);
        }

        return pages;
    }

    public static int PagesFor(int dataLength, BTreeLayout layout)
    {
        // Ceiling division, so 0 bytes need 0 pages and 4089 bytes with a capacity of 4088 need 2.
        return (dataLength + layout.OverflowCapacity - 1) / layout.OverflowCapacity;
    }

    private static int MaxPages(Pager pager, int dataLength, BTreeLayout layout)
    {
        // Capped at the file's page count, since a valid chain cannot visit more distinct pages
        // than the file holds.
        return (int)Math.Min((long)PagesFor(dataLength, layout), (long)pager.PageCount);
    }

    private static Page GetOverflowPage(Pager pager, uint pageNumber, ref int visited, int maxPages)
    {
        // Rejects page numbers 0, 1 and past the file. visited is incremented only for a number in
        // range, and exceeding maxPages means a cycle or a chain longer than the data.
        if (pageNumber < 2 || pageNumber > pager.PageCount || ++visited > maxPages)
        {
            throw EngineException.Corrupt(EngineMessages.OverflowCorrupt, pageNumber, EngineMessages.DetailChainTooLong);
        }

        Page page = pager.GetPage(pageNumber);
        if (page.Data[0] != OverflowPageType)
        {
            // Released before throwing, because the caller never receives the page and could not
            // release it.
            pager.Release(page);
            throw EngineException.Corrupt(EngineMessages.OverflowCorrupt, pageNumber, EngineMessages.DetailNotOverflow);
        }

        return page;
    }
}
