/*
 * Stores the log as a 32-byte header followed by frames, each a 24-byte header plus one page. The
 * header holds the magic, the version, the page size, a reset sequence, both salts and a CRC32C of
 * its first 28 bytes. A frame holds its page number, its dbSize (non-zero only on a transaction's
 * last frame), both salts and a running checksum. That checksum starts at the header CRC, and each
 * frame extends it over its first 16 bytes and its payload, so a frame verifies only after all its
 * predecessors. Recover feeds Resume, Append extends the chain, and RollbackTo and Reset cut it
 * back.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using TalleLin.Storage;

namespace TalleLin.Transactions;

// Write-ahead log. A database gets its own file (<db>-wal). Committed transactions
// append page frames; readers address pages through the frame index, writers roll
// accumulated frames back into the main file at a safe point and truncate the log.
// Integrity chains from a salt pair stored in the file header: each frame carries a
// CRC over the running checksum, so recovery stops at the first inconsistent frame.
sealed class Wal : IDisposable
{
    public const int HeaderSize = 32;
    public const int FrameHeaderSize = 24;
    public const ushort CurrentVersion = 1;

    /// <summary>
    /// The header CRC occupies the header's last four bytes, at offset 28.
    /// </summary>
    const int ChecksumOffset = HeaderSize - 4;
    /// <summary>
    /// Also the header's sequence offset, just as FrameHeaderSize doubles as the offset of salt2
    /// there.
    /// </summary>
    const int FrameChecksumOffset = 16;

    readonly bool _ownsBackend;
    uint _salt1;
    uint _salt2;
    uint _sequence;
    /// <summary>
    /// Chain value after the last appended frame; it seeds the next frame's checksum.
    /// </summary>
    uint _checksum;

    Wal(IStorageBackend backend, bool ownsBackend, int pageSize)
    {
        Backend = backend;
        _ownsBackend = ownsBackend;
        PageSize = pageSize;
    }

    static ReadOnlySpan<byte> Magic => "ORIONWAL"u8;

    public IStorageBackend Backend { get; }
    public int PageSize { get; }
    public int FrameSize => FrameHeaderSize + PageSize;

    // Frames committed so far (header sequence semantics).
    public uint FrameCount { get; private set; }
    public string? Path { get; init; }

    public static WalRecovery? Recover(IStorageBackend backend)
    {
        // A missing or short file, bad magic, a wrong version, a bad header CRC or an invalid page
        // size all yield null.
        if (backend.Length < HeaderSize)
            return null;
        Span<byte> headerBuffer = stackalloc byte[HeaderSize];
        backend.Read(0, headerBuffer);
        if (!headerBuffer.Slice(0, 8).SequenceEqual(Magic)
            || BinaryPrimitives.ReadUInt16LittleEndian(headerBuffer[8..]) != CurrentVersion
            || BinaryPrimitives.ReadUInt32LittleEndian(headerBuffer[ChecksumOffset..])
               != Crc32C.Compute(headerBuffer[..ChecksumOffset]))
            return null;
        var pageSize = BinaryPrimitives.ReadInt32LittleEndian(headerBuffer[12..]);
        if (!FileHeader.IsValidPageSize(pageSize))
            return null;
        var salt1 = BinaryPrimitives.ReadUInt32LittleEndian(headerBuffer[20..]);
        var salt2 = BinaryPrimitives.ReadUInt32LittleEndian(headerBuffer[FrameHeaderSize..]);
        var checksum = BinaryPrimitives.ReadUInt32LittleEndian(headerBuffer[ChecksumOffset..]);

        var recovery = new WalRecovery
        {
            PageSize = pageSize,
            Salt1 = salt1,
            Salt2 = salt2,
            Sequence = BinaryPrimitives.ReadUInt32LittleEndian(headerBuffer[FrameChecksumOffset..]),
            Checksum = checksum,
        };
        // Follows the chain only up to the last commit frame, so trailing uncommitted frames do
        // not feed the next append.
        var validChecksum = checksum;
        var frameSize = FrameHeaderSize + pageSize;
        var pending = new List<uint>();
        var buffer = ArrayPool<byte>.Shared.Rent(frameSize);
        try
        {
            var frame = buffer.AsSpan(0, frameSize);
            // Only whole frames are scanned; a torn tail shorter than a frame is ignored.
            for (long offset = HeaderSize; offset + frameSize <= backend.Length; offset += frameSize)
            {
                backend.Read(offset, frame);
                var pageNumber = BinaryPrimitives.ReadUInt32LittleEndian(frame);
                var dbSize = BinaryPrimitives.ReadUInt32LittleEndian(frame[4..]);
                // Frames left from before a Reset carry old salts, so they end the scan even if
                // the file was never truncated.
                if (pageNumber == 0 || BinaryPrimitives.ReadUInt32LittleEndian(frame[8..]) != salt1)
                    break;
                if (BinaryPrimitives.ReadUInt32LittleEndian(frame[12..]) != salt2)
                    break;
                var check = Crc32C.Append(checksum, frame[..FrameChecksumOffset]);
                check = Crc32C.Append(check, frame[FrameHeaderSize..]);
                if (check != BinaryPrimitives.ReadUInt32LittleEndian(frame[FrameChecksumOffset..]))
                    break;
                checksum = check;
                pending.Add(pageNumber);
                // A commit frame moves the pending pages into the index: frames for pages 5, 7
                // (dbSize 10) and 5 (dbSize 0) give FramePages [5, 7], Commits [(2, 10)] and one
                // discarded frame.
                if (dbSize != 0)
                {
                    recovery.FramePages.AddRange(pending);
                    recovery.Commits.Add(((uint)recovery.FramePages.Count, dbSize));
                    pending.Clear();
                    validChecksum = checksum;
                }
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
        recovery.DiscardedFrames = pending.Count;
        recovery.Checksum = validChecksum;
        return recovery;
    }

    // The largest counter any surviving frame's page nonce carries. The allocator stride
    // must clear it: after a crash, stride-aligned gaps above the main file's committed
    // header can still hold live nonces of durable frames, and reusing a (key, nonce) pair
    // for different plaintext would break the stream cipher.
    public static ulong MaxNonceCounter(IStorageBackend backend, int pageSize, int trailerSize)
    {
        var frameSize = FrameHeaderSize + pageSize;
        var max = 0UL;
        Span<byte> salt = stackalloc byte[4];
        Span<byte> trailer = stackalloc byte[12];
        // Every whole frame is read with no salt or checksum test, so uncommitted and stale frames
        // also count.
        for (long offset = HeaderSize; offset + frameSize <= backend.Length; offset += frameSize)
        {
            // The trailer is taken from the end of the frame; its counter counts only when the
            // trailer's first four bytes equal the frame's first four.
            backend.Read(offset, salt);
            backend.Read(offset + frameSize - trailerSize, trailer);
            var counter = BinaryPrimitives.ReadUInt64LittleEndian(trailer[4..]);
            // A random nonce prefix makes the counter bits meaningless, but 2^62 marks it with near
            // certainty: no write budget reaches that, and ignoring a flipped bit would be catastrophic.
            if (BinaryPrimitives.ReadUInt32LittleEndian(trailer) == BinaryPrimitives.ReadUInt32LittleEndian(salt)
                && counter < (1UL << 62))
                max = Math.Max(max, counter);
        }
        return max;
    }

    /// <summary>
    /// FrameCount takes only committed frames, so the next append overwrites any discarded tail.
    /// </summary>
    public static Wal Resume(IStorageBackend backend, bool ownsBackend, WalRecovery recovery, string? path)
        => new(backend, ownsBackend, recovery.PageSize)
        {
            Path = path,
            _salt1 = recovery.Salt1,
            _salt2 = recovery.Salt2,
            _sequence = recovery.Sequence,
            _checksum = recovery.Checksum,
            FrameCount = (uint)recovery.FramePages.Count,
        };

    public static Wal Initialize(IStorageBackend backend, bool ownsBackend, int pageSize, string? path)
    {
        // Starts with fresh random salts and sequence zero; the header write also truncates any
        // old content.
        var wal = new Wal(backend, ownsBackend, pageSize)
        {
            Path = path,
            _salt1 = RandomUInt32(),
            _salt2 = RandomUInt32(),
        };
        wal.WriteHeaderAndTruncate();
        return wal;
    }

    public (uint Salt1, uint Salt2) Salts => (_salt1, _salt2);

    // The current end of the log for abandoning a failed transaction: appended frames are
    // harmless then (no commit frame = never durable), but the checksum chain must stay
    // consistent for the next commit and for recovery.
    public (uint Frames, uint Checksum) Mark => (FrameCount, _checksum);

    public void RollbackTo((uint Frames, uint Checksum) mark, bool flush)
    {
        // Restores the count and the chain value together; the file is cut back to the end of the
        // marked frame and synced durably only when flush is set.
        FrameCount = mark.Frames;
        _checksum = mark.Checksum;
        Backend.SetLength(FrameOffset(FrameCount + 1));
        Backend.Flush(durable: flush);
    }

    /// <summary>
    /// Frames are numbered from 1: with 4096-byte pages, frame 1 starts at 32 and frame 3 at 32 + 2
    /// * 4120 = 8272, and FrameOffset(FrameCount + 1) is the end of the log.
    /// </summary>
    public long FrameOffset(uint frame) => HeaderSize + ((long)frame - 1) * FrameSize;

    // Builds frames into a pooled buffer (per-page encryption and checksums off any lock),
    // writes them with a single IO, advances the chain, and returns the new frame count.
    public uint Append(IReadOnlyList<Page> pages, uint dbSize, PageCipher? cipher, ulong firstNonce)
    {
        // The rented array can be larger than requested; only the first total bytes are used.
        var total = pages.Count * FrameSize;
        var buffer = ArrayPool<byte>.Shared.Rent(total);
        try
        {
            // Frames are built before the write, and the chain state changes only in Advance once
            // the write succeeds, so a failed write leaves the count and checksum at their
            // previous values.
            var checksum = BuildFrames(pages, dbSize, cipher, firstNonce, buffer.AsSpan(0, total));
            try
            {
                Backend.Write(FrameOffset(FrameCount + 1), buffer.AsSpan(0, total));
            }
            catch
            {
                // Removes whatever part of this batch reached the file, then rethrows.
                TryTruncateToCommitted();
                throw;
            }
            return Advance(pages.Count, checksum);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    public async ValueTask<uint> AppendAsync(IReadOnlyList<Page> pages, uint dbSize, PageCipher? cipher, ulong firstNonce, CancellationToken cancellationToken)
    {
        var total = pages.Count * FrameSize;
        var buffer = ArrayPool<byte>.Shared.Rent(total);
        try
        {
            var checksum = BuildFrames(pages, dbSize, cipher, firstNonce, buffer.AsSpan(0, total));
            try
            {
                // A cancelled write takes the same truncating catch path.
                await Backend.WriteAsync(FrameOffset(FrameCount + 1), buffer.AsMemory(0, total), cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                TryTruncateToCommitted();
                throw;
            }
            return Advance(pages.Count, checksum);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    // Reads the payload of a frame (decryption, if any, is the caller's business).
    public void ReadPage(uint frame, Span<byte> destination)
        => Backend.Read(FrameOffset(frame) + FrameHeaderSize, destination[..PageSize]);

    public ValueTask ReadPageAsync(uint frame, Memory<byte> destination, CancellationToken cancellationToken)
        => Backend.ReadAsync(FrameOffset(frame) + FrameHeaderSize, destination[..PageSize], cancellationToken);

    // Called once every logged page has been written back to the main file and
    // synced: the next writer starts a fresh log.
    public void Reset()
    {
        // The new salts fail recovery's salt test for every old frame even if the truncation does
        // not reach the disk.
        _sequence++;
        _salt1++;
        _salt2 = RandomUInt32();
        WriteHeaderAndTruncate();
    }

    public void Dispose()
    {
        // Only a backend this instance owns is closed.
        if (_ownsBackend)
            Backend.Dispose();
    }

    static uint RandomUInt32()
    {
        Span<byte> bytes = stackalloc byte[4];
        // Salts come from the cryptographic random generator.
        RandomNumberGenerator.Fill(bytes);
        return BinaryPrimitives.ReadUInt32LittleEndian(bytes);
    }

    uint BuildFrames(IReadOnlyList<Page> pages, uint dbSize, PageCipher? cipher, ulong firstNonce, Span<byte> buffer)
    {
        // Works on a local copy of the chain; _checksum changes only in Advance.
        var checksum = _checksum;
        for (var i = 0; i < pages.Count; i++)
        {
            var frame = buffer.Slice(i * FrameSize, FrameSize);
            var page = pages[i];
            BinaryPrimitives.WriteUInt32LittleEndian(frame, page.Number);
            // Only the batch's last frame carries dbSize, which marks it as the commit frame.
            BinaryPrimitives.WriteUInt32LittleEndian(frame[4..], i == pages.Count - 1 ? dbSize : 0);
            BinaryPrimitives.WriteUInt32LittleEndian(frame[8..], _salt1);
            BinaryPrimitives.WriteUInt32LittleEndian(frame[12..], _salt2);
            BinaryPrimitives.WriteUInt32LittleEndian(frame[20..], 0);
            page.Raw.CopyTo(frame[FrameHeaderSize..]);
            // Encrypts the frame payload in place, passing the reserved tail length and one nonce
            // per page: firstNonce, firstNonce + 1, and so on.
            cipher?.Encrypt(page.Number, frame[FrameHeaderSize..], page.PageSize - page.UsableSize, firstNonce + (ulong)i);
            // The checksum covers the encrypted bytes, so recovery can verify frames without the
            // key.
            checksum = Crc32C.Append(checksum, frame[..FrameChecksumOffset]);
            checksum = Crc32C.Append(checksum, frame[FrameHeaderSize..]);
            BinaryPrimitives.WriteUInt32LittleEndian(frame[FrameChecksumOffset..], checksum);
        }
        return checksum;
    }

    uint Advance(int frames, uint checksum)
    {
        _checksum = checksum;
        FrameCount += (uint)frames;
        return FrameCount;
    }

    // Best effort: a rollback or a transaction that fails before its commit frame is
    // fully durable returns the frames it reserved. On a newly extended implicit page
    // store this removes the junk tail immediately; a longer-lived transaction only
    // reduces its eventual checkpoint work, and recovery ignores it either way.
    void TryTruncateToCommitted()
    {
        // Truncates to the end of the last counted frame, dropping any partial batch; IO errors
        // are ignored.
        try { Backend.SetLength(FrameOffset(FrameCount + 1)); }
        catch (IOException) { }
    }

    void WriteHeaderAndTruncate()
    {
        Span<byte> header = stackalloc byte[HeaderSize];
        // Zeroes the unused bytes, such as 10 and 11, so the CRC covers defined content.
        header.Clear();
        Magic.CopyTo(header);
        BinaryPrimitives.WriteUInt16LittleEndian(header[8..], CurrentVersion);
        BinaryPrimitives.WriteInt32LittleEndian(header[12..], PageSize);
        BinaryPrimitives.WriteUInt32LittleEndian(header[FrameChecksumOffset..], _sequence);
        BinaryPrimitives.WriteUInt32LittleEndian(header[20..], _salt1);
        BinaryPrimitives.WriteUInt32LittleEndian(header[FrameHeaderSize..], _salt2);
        var checksum = Crc32C.Compute(header[..ChecksumOffset]);
        BinaryPrimitives.WriteUInt32LittleEndian(header[ChecksumOffset..], checksum);
        // The header is written before truncating, and its CRC becomes the new chain seed, with no
        // frames counted.
        Backend.Write(0, header);
        Backend.SetLength(HeaderSize);
        _checksum = checksum;
        FrameCount = 0;
    }
}
