/*
 * Storage addressed by byte offset that the engine reads and writes in sync and async forms, and
 * can resize and flush; IsReadOnly reports whether writes are allowed, and callers dispose it when
 * done.
 */
namespace TalleLin.Storage;

internal interface IStorageBackend :
    IDisposable
{
    long Length { get; }
    bool IsReadOnly { get; }
    void Read(long offset, Span<byte> buffer);
    ValueTask ReadAsync(long offset, Memory<byte> buffer, CancellationToken cancellationToken);
    void Write(long offset, ReadOnlySpan<byte> data);
    ValueTask WriteAsync(long offset, ReadOnlyMemory<byte> data, CancellationToken cancellationToken);

    void SetLength(long length);
    void Flush(bool durable);
}
