/*
 * Wraps one OS file handle for position-based reads and writes through RandomAccess, so there is
 * no shared file pointer. The factory methods resolve the full path, open the handle with
 * random-access and asynchronous options, and map some open failures to EngineException. A cached
 * length tracks the furthest byte written or the last SetLength, and a FileStream over the same
 * handle is kept only for flushing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using TalleLin.Engine;
using TalleLin.Resources;

namespace TalleLin.Storage;

/// <summary>Backend sobre archivo, con E/S posicional.</summary>
internal sealed class FileStorageBackend : IStorageBackend
{
    private readonly SafeFileHandle _handle;
    private readonly FileStream _flushStream;
    private long _length;

    private FileStorageBackend(SafeFileHandle handle, bool readOnly)
    {
        _handle = handle;
        IsReadOnly = readOnly;
        // The length is read once here. After that, only this instance's writes and SetLength
        // update it.
        _length = RandomAccess.GetLength(handle);
        // A buffer size of 0 means the stream adds no buffering. isAsync matches the Asynchronous
        // option that every handle is opened with.
        _flushStream = new FileStream(handle, readOnly ? FileAccess.Read : FileAccess.ReadWrite, 0, isAsync: true);
    }

    public required string Path { get; init; }

    public long Length => _length;

    public bool IsReadOnly { get; }

    public static FileStorageBackend Create(string path)
    {
        var full = System.IO.Path.GetFullPath(path);
        try
        {
            // CreateNew fails if the file already exists. FileShare.ReadWrite lets other handles
            // read and write the file meanwhile.
            var handle = File.OpenHandle(
                full,
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.ReadWrite,
                Options);

            return new FileStorageBackend(handle, readOnly: false) { Path = full };
        }
        catch (IOException ex) when (File.Exists(full))
        {
            // Only an IOException raised while the file exists is rewritten as already-exists; any
            // other failure propagates unchanged.
            throw new EngineException(EngineErrorKind.General, string.Format(CultureInfo.InvariantCulture, EngineMessages.DatabaseFileAlreadyExists, full), ex);
        }
    }

    public static FileStorageBackend Open(string path, bool readOnly)
    {
        var full = System.IO.Path.GetFullPath(path);
        try
        {
            var handle = File.OpenHandle(
                full,
                FileMode.Open,
                readOnly ? FileAccess.Read : FileAccess.ReadWrite,
                FileShare.ReadWrite,
                Options);

            return new FileStorageBackend(handle, readOnly) { Path = full };
        }
        catch (FileNotFoundException ex)
        {
            // A missing directory raises DirectoryNotFoundException, which is not caught here.
            throw new EngineException(EngineErrorKind.General, string.Format(CultureInfo.InvariantCulture, EngineMessages.DatabaseFileNotFound, full), ex);
        }
    }

    /// <summary>Abre el archivo, o lo crea si no existe.</summary>
    public static FileStorageBackend OpenOrCreate(string path)
    {
        var full = System.IO.Path.GetFullPath(path);
        // Unlike Create and Open, this method wraps no failures.
        var handle = File.OpenHandle(
            full,
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.ReadWrite,
            Options);

        return new FileStorageBackend(handle, readOnly: false) { Path = full };
    }

    private static FileOptions Options => FileOptions.RandomAccess | FileOptions.Asynchronous;

    public void Read(long offset, Span<byte> buffer)
    {
        // RandomAccess.Read may return fewer bytes than requested, so reading repeats until the
        // span is full.
        while (!buffer.IsEmpty)
        {
            var read = RandomAccess.Read(_handle, buffer, offset);
            if (read == 0)
            {
                // A read of zero bytes means end of file; offset then points at the first byte
                // that could not be read.
                throw EngineException.Corrupt(EngineMessages.ReadBeyondEnd, offset);
            }

            buffer = buffer[read..];
            offset += read;
        }
    }

    public async ValueTask ReadAsync(long offset, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        while (!buffer.IsEmpty)
        {
            var read = await RandomAccess.ReadAsync(_handle, buffer, offset, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                throw EngineException.Corrupt(EngineMessages.ReadBeyondEnd, offset);
            }

            buffer = buffer[read..];
            offset += read;
        }
    }

    public void Write(long offset, ReadOnlySpan<byte> data)
    {
        ThrowIfReadOnly();
        RandomAccess.Write(_handle, data, offset);
        // Writing past the end grows the cached length: 4096 bytes written at offset 8192 on a
        // 4096-byte file give 12288. Writes inside the file leave it unchanged.
        _length = Math.Max(_length, offset + data.Length);
    }

    public async ValueTask WriteAsync(long offset, ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        ThrowIfReadOnly();
        await RandomAccess.WriteAsync(_handle, data, offset, cancellationToken).ConfigureAwait(false);
        _length = Math.Max(_length, offset + data.Length);
    }

    public void SetLength(long length)
    {
        ThrowIfReadOnly();
        RandomAccess.SetLength(_handle, length);
        // Set exactly, so shrinking the file lowers the cached length too.
        _length = length;
    }

    public void Flush(bool flushToDisk)
    {
        // A read-only backend has nothing to flush. A flushToDisk value of true also asks the OS
        // to commit the data to storage.
        if (!IsReadOnly)
        {
            _flushStream.Flush(flushToDisk);
        }
    }

    public void Dispose()
    {
        _flushStream.Dispose();
        _handle.Dispose();
    }

    private void ThrowIfReadOnly()
    {
        if (IsReadOnly)
        {
            throw EngineException.General(EngineMessages.DatabaseReadOnly);
        }
    }
}
