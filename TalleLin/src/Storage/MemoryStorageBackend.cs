/*
 * Implements IStorageBackend over a list of 1 MiB byte arrays, with one lock serialising Read,
 * Write, SetLength and Dispose. A byte offset maps to chunk offset / ChunkSize at position offset
 * % ChunkSize, and reads and writes walk chunk by chunk across boundaries. A write past the end
 * extends the length first. Shrinking drops whole chunks and zeroes the cut-off tail of the last
 * one. The async methods complete synchronously, and Flush does nothing.
 */
namespace TalleLin.Storage;

/// <summary>
/// A storage backend that keeps the whole byte range in process memory.
/// Nothing survives the handle: it is the engine equivalent of the
/// <c>:memory:</c> database, used by tests.
/// </summary>
/// <remarks>
/// The data lives in fixed-size chunks, so concurrent readers never observe a
/// buffer being moved by growth.
/// </remarks>
internal sealed class MemoryStorageBackend : IStorageBackend
{
    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 bytes per chunk.
    /// </summary>
    internal const int ChunkSize = 1 << 20;

    private readonly List<byte[]> _chunks = [];
    private readonly System.Threading.Lock _lock = new();
    /// <summary>
    /// Always written with Interlocked.Exchange under the lock and read through Interlocked.Read in
    /// Length. Length can therefore be read without the lock and never sees a torn 64-bit value.
    /// </summary>
    private long _length;

    public long Length => Interlocked.Read(ref _length);

    public bool IsReadOnly => false;

    public void Read(long offset, Span<byte> buffer)
    {
        using (_lock.EnterScope())
        {
            // A read must lie wholly inside the current length. Any part past the end throws a
            // corruption error instead of returning zeros.
            if (offset < 0 || offset + buffer.Length > _length)
                throw Engine.EngineException.Corrupt(Resources.EngineMessages.ReadBeyondEnd, offset);

            while (!buffer.IsEmpty)
            {
                byte[] chunk = _chunks[(int)(offset / ChunkSize)];
                int within = (int)(offset % ChunkSize);
                // Offset 1,048,570 with a 10-byte buffer takes 6 bytes from chunk 0, then 4 from
                // chunk 1 at position 0.
                int take = Math.Min(buffer.Length, ChunkSize - within);
                chunk.AsSpan(within, take).CopyTo(buffer);

                buffer = buffer[take..];
                offset += take;
            }
        }
    }

    public ValueTask ReadAsync(long offset, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Copying out under the lock keeps the result independent of later growth.
        Read(offset, buffer.Span);
        return ValueTask.CompletedTask;
    }

    public void Write(long offset, ReadOnlySpan<byte> data)
    {
        using (_lock.EnterScope())
        {
            long end = offset + data.Length;
            // The length grows before the copy, so every chunk the loop indexes exists. A gap left
            // by writing beyond the end consists of new zeroed chunks.
            if (end > _length)
                SetLengthCore(end);

            while (!data.IsEmpty)
            {
                byte[] chunk = _chunks[(int)(offset / ChunkSize)];
                int within = (int)(offset % ChunkSize);
                int take = Math.Min(data.Length, ChunkSize - within);
                data[..take].CopyTo(chunk.AsSpan(within));

                data = data[take..];
                offset += take;
            }
        }
    }

    public ValueTask WriteAsync(long offset, ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Write(offset, data.Span);
        return ValueTask.CompletedTask;
    }

    public void SetLength(long length)
    {
        // Checked before taking the lock, so a negative length never reaches SetLengthCore.
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        using (_lock.EnterScope())
        {
            SetLengthCore(length);
        }
    }

    // Memory is already "durable" within the process; there is nothing to push.
    public void Flush(bool flushToDisk) { }

    public void Dispose()
    {
        using (_lock.EnterScope())
        {
            // After this, Length is 0 and any non-empty read throws.
            _chunks.Clear();
            Interlocked.Exchange(ref _length, 0);
        }
    }

    private void SetLengthCore(long length)
    {
        // A buffer that becomes visible must already hold its final contents, so
        // chunks are appended and dropped whole rather than grown in place.
        int needed = (int)((length + ChunkSize - 1) / ChunkSize);
        // needed is the length rounded up to whole chunks: 0 bytes need none, 1 byte needs 1, and
        // 1,048,577 bytes need 2.
        while (_chunks.Count < needed)
            _chunks.Add(new byte[ChunkSize]);

        if (_chunks.Count > needed)
            _chunks.RemoveRange(needed, _chunks.Count - needed);

        // Growing must read back as zeros, as a file extension does.
        if (length < _length && needed > 0)
        {
            // Shrinking to 1,500,000 keeps 2 chunks and clears chunk 1 from position 451,424
            // onward, so a later extension reads zeros there. A length that is an exact chunk
            // multiple leaves nothing to clear.
            int within = (int)(length % ChunkSize);
            if (within != 0)
                _chunks[^1].AsSpan(within).Clear();
        }

        // Published only after the chunk list matches, so a reader of Length never sees a length
        // larger than the chunks behind it.
        Interlocked.Exchange(ref _length, length);
    }
}
