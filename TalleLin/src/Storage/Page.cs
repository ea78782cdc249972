/*
 * Wraps a pooled byte array as one database page and exposes it through slices. Raw covers the
 * full page size, Data stops at the usable size, and Content also skips the 128-byte file header
 * on page 1. The dirty and pin flags and the Prev, Next and InLru links are state that PageCache
 * maintains. Once ReturnBuffer has run, every slice accessor throws ObjectDisposedException.
 */
using System.Runtime.CompilerServices;

namespace TalleLin.Storage;

/// <summary>
/// A fixed-size page held in memory: a page number, its raw bytes, and the
/// flags the <see cref="PageCache"/> tracks.
/// </summary>
/// <remarks>
/// Buffers come from <see cref="System.Buffers.ArrayPool{T}"/>.
/// The pool is right for pages because they are all one or a few fixed sizes
/// that are reused constantly.
/// </remarks>
internal sealed class Page
{
    private byte[]? _buffer;

    /// <summary>Creates a page whose memory comes from the shared <see cref="System.Buffers.ArrayPool{T}"/>; <see cref="ReturnBuffer"/> gives it back.</summary>
    /// <param name="number">Page number within the file.</param>
    /// <param name="pageSize">Size of the page buffer in bytes.</param>
    /// <param name="usableSize">Size of the page after reserving the per-page checksum.</param>
    internal Page(uint number, int pageSize, int usableSize)
    {
        Number = number;
        // Set here only as the default; an object initializer can override it, since Key is
        // init-only.
        Key = number;
        PageSize = pageSize;
        UsableSize = usableSize;
        // ArrayPool may hand back an array longer than pageSize. That is why every accessor slices
        // to PageSize or UsableSize instead of using the whole array.
        _buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(pageSize);
    }

    /// <summary>Page number within the file.</summary>
    public uint Number { get; }

    /// <summary>
    /// Key under which the page is cached. Defaults to <see cref="Number"/>.
    /// </summary>
    internal ulong Key { get; init; }

    /// <summary>Size of the raw buffer in bytes.</summary>
    public int PageSize { get; }

    /// <summary>Size of the content area once the per-page checksum is reserved.</summary>
    public int UsableSize { get; }

    /// <summary>
    /// Offset of the B-tree page header inside <see cref="Raw"/>. Page 1
    /// starts with the 128-byte file header, so its own header is shifted.
    /// </summary>
    public int ContentOffset => Number == 1 ? 128 : 0;

    /// <summary>
    /// Whether the page has been modified since it was last loaded or written.
    /// Cleared by the pager after the page is flushed.
    /// </summary>
    public bool IsDirty { get; internal set; }

    /// <summary>Number of open snapshots reading this page.</summary>
    public int PinCount { get; internal set; }

    /// <summary>
    /// Raw page bytes including the per-page checksum in the reserved bytes at
    /// the end. Use this for I/O; use <see cref="Data"/> for logical content.
    /// </summary>
    public Span<byte> Raw => Buffer.AsSpan(0, PageSize);

    /// <summary>Memory view of <see cref="Raw"/>, for asynchronous I/O.</summary>
    public Memory<byte> RawMemory => Buffer.AsMemory(0, PageSize);

    /// <summary>
    /// The usable portion of the page, excluding the checksum. Pages are read
    /// and written through this span so the checksum is never disturbed.
    /// </summary>
    public Span<byte> Data => Buffer.AsSpan(0, UsableSize);

    /// <summary>The content area of the page, after the 128-byte header on page 1.</summary>
    public Span<byte> Content => Buffer.AsSpan(ContentOffset, UsableSize - ContentOffset);

    /// <summary>
    /// Links of PageCache's LRU list. They are meaningful only while InLru is true.
    /// </summary>
    internal Page? Prev { get; set; }
    internal Page? Next { get; set; }
    internal bool InLru { get; set; }

    private byte[] Buffer => _buffer ?? throw new ObjectDisposedException(nameof(Page));

    /// <summary>
    /// A second call finds _buffer null and returns, so returning twice never gives the pool the
    /// same array twice.
    /// </summary>
    internal void ReturnBuffer()
    {
        if (_buffer is null)
            return;

        // Not cleared: the contents are rewritten before the buffer is used again.
        System.Buffers.ArrayPool<byte>.Shared.Return(_buffer);
        // Clearing the field makes later access throw instead of touching an array the pool may
        // already have handed to another page.
        _buffer = null;
    }
}
