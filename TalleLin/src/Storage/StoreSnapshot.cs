/*
 * Holds the three values a reader is pinned to: a frame number, the file header and the page
 * cipher. All are set once by the constructor and are read-only afterwards.
 */
using System.Buffers;
using System.Buffers.Binary;
using TalleLin.Engine;

namespace TalleLin.Storage;

/// <summary>A self-contained view: reads check the store's versions first, then fall through to the committed main file, so a reader never walks the WAL linearly.</summary>
internal sealed class StoreSnapshot
{
    public StoreSnapshot(uint maxFrame, FileHeader header, PageCipher? cipher)
    {
        MaxFrame = maxFrame;
        Header = header;
        Cipher = cipher;
    }

    public uint MaxFrame { get; }

    public FileHeader Header { get; }

    public PageCipher? Cipher { get; }
}
