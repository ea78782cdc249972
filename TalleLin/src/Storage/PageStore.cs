/*
 * The committed state of one database, shared by every session on it: the main file, its
 * write-ahead log (<db>-wal, or a memory log for a memory database) and the frame index built from
 * it. One writer at a time holds the write slot; readers pin a snapshot (last commit frame, header,
 * cipher) and share one page cache keyed by frame and page number, frame 0 being the main file.
 * A commit appends its pages as frames and then publishes them in the index. A checkpoint copies
 * the newest frames that no open reader predates back into the main file, and resets the log once
 * all are copied and no reader is open. Opening replays the log, after trimming back a multi-file
 * commit that was interrupted before its decision.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using TalleLin.Engine;
using TalleLin.Resources;
using TalleLin.Transactions;

namespace TalleLin.Storage;

/// <summary>
/// Almacén paginado compartido: un escritor a la vez, lectores con snapshot y WAL.
/// </summary>
internal sealed class PageStore : IDisposable
{
    private readonly IStorageBackend _backend;
    private readonly bool _ownsBackend;
    /// <summary>
    /// Null only for a read-only file whose log does not exist or holds nothing valid.
    /// </summary>
    private readonly Wal? _wal;
    private readonly GroupCommit? _group;
    private readonly WalIndex _index = new();
    private readonly SemaphoreSlim _writer = new(1, 1);
    /// <summary>
    /// Guards the index against readers, Current, the reader list and the shared cache. Only the
    /// writer changes the index, so its own lookups take no lock.
    /// </summary>
    private readonly Lock _lock = new();
    /// <summary>
    /// One entry per open reader; the smallest MaxFrame bounds what a checkpoint may copy.
    /// </summary>
    private readonly List<StoreSnapshot> _readers = [];
    /// <summary>
    /// Ciphers replaced by a rekey. Older snapshots may still read with them, so they are disposed
    /// with the store.
    /// </summary>
    private readonly List<PageCipher> _retired = [];
    private readonly byte[] _tagKey = RandomNumberGenerator.GetBytes(32);
    private byte[]? _passwordTag;
    private ulong _nextNonce;
    /// <summary>
    /// Frames up to this one are already in the main file.
    /// </summary>
    private uint _backfilled;
    private bool _disposed;

    private PageStore(IStorageBackend backend, PagerOptions options, bool ownsBackend, FileHeader header, PageCipher? cipher, bool created)
    {
        _backend = backend;
        _ownsBackend = ownsBackend;
        Options = options;
        SharedCache = new PageCache(options.CacheSize);
        _wal = OpenWal(header.PageSize, created);
        try
        {
            // The newest header is the one in the last logged copy of page 1, whose first 128
            // bytes are never encrypted.
            var frame = _index.Find(1, _index.MaxFrame);
            if (frame != 0)
            {
                Span<byte> raw = stackalloc byte[FileHeader.Size];
                _wal!.Backend.Read(_wal.FrameOffset(frame) + Wal.FrameHeaderSize, raw);
                header = FileHeader.Read(raw);
            }
            CheckPassword(header.IsEncrypted, options.Password);
            cipher ??= header.IsEncrypted ? PageCipher.Open(options.Password!, header) : null;
        }
        catch
        {
            _wal?.Dispose();
            throw;
        }
        _passwordTag = cipher is null ? null : PasswordTag(options.Password!);
        _group = _wal is null ? null : new GroupCommit(_wal.Backend, options.Synchronous);
        // Each open starts its nonces a stride above any the header or a logged frame has used.
        var used = Math.Max(header.NonceCounter,
            header.IsEncrypted && _wal is not null ? Wal.MaxNonceCounter(_wal.Backend, header.PageSize, header.TrailerSize) : 0);
        _nextNonce = (used / PageCipher.SessionNonceGap + 1) * PageCipher.SessionNonceGap;
        Current = new StoreSnapshot(_index.MaxFrame, header, cipher);
    }

    public PagerOptions Options { get; }
    public PageCache SharedCache { get; }
    /// <summary>The last published commit.</summary>
    public StoreSnapshot Current { get; private set; }
    public bool IsReadOnly => _backend.IsReadOnly;
    /// <summary>Null for a database in memory.</summary>
    public string? FilePath => (_backend as FileStorageBackend)?.Path;
    public (uint Salt1, uint Salt2, uint Frames) WalState => (_wal!.Salts.Salt1, _wal.Salts.Salt2, _wal.FrameCount);
    public uint WalFrameCount => _wal?.FrameCount ?? 0;

    /// <summary>Writes a new database (page 1 only) into an empty backend.</summary>
    public static PageStore Create(IStorageBackend backend, PagerOptions options, bool ownsBackend = true)
    {
        try
        {
            if (backend.Length != 0)
                throw EngineException.General(EngineMessages.StorageNotEmpty);
            var encrypted = !string.IsNullOrEmpty(options.Password);
            var header = FileHeader.CreateNew(options.PageSize, options.CreatedUtc ?? DateTime.UtcNow, encrypted);
            var cipher = encrypted ? PageCipher.CreateFor(options.Password!, options.KdfIterations, header) : null;
            // Page 1 is the header over an empty schema page. Encrypted, it uses nonce 0, so the
            // header records 1 as the next unused one.
            var page = new byte[header.PageSize];
            header.NonceCounter = encrypted ? 1UL : 0;
            header.Write(page);
            if (cipher is null)
                PageChecksum.Write(page, header.TrailerSize);
            else
                cipher.Encrypt(1, page, header.TrailerSize, 0);
            backend.Write(0, page);
            backend.Flush(durable: true);
            return new PageStore(backend, options, ownsBackend, header, cipher, created: true);
        }
        catch
        {
            if (ownsBackend) backend.Dispose();
            throw;
        }
    }

    public static PageStore Open(IStorageBackend backend, PagerOptions options, bool ownsBackend = true)
    {
        try
        {
            if (backend.Length < FileHeader.Size)
                throw EngineException.Corrupt(EngineMessages.FileTooSmall);
            Span<byte> raw = stackalloc byte[FileHeader.Size];
            backend.Read(0, raw);
            var header = FileHeader.Read(raw);
            // The main file holds every page its own header counts; the log only adds to them.
            if (backend.Length < (long)header.TotalPages * header.PageSize)
                throw EngineException.Corrupt(EngineMessages.FileTruncated);
            return new PageStore(backend, options, ownsBackend, header, null, created: false);
        }
        catch
        {
            if (ownsBackend) backend.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A session that owns the store: a reader on a read-only file, otherwise the writer.
    /// </summary>
    public Pager BeginOwnedSession()
    {
        if (IsReadOnly)
            return Pager.ForReader(this, Register(), ownsStore: true);
        AcquireWriter(TimeSpan.Zero);
        return StartWriter(ownsStore: true);
    }

    public Pager BeginOwnedSessionOrDispose()
    {
        try
        {
            return BeginOwnedSession();
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public Pager BeginRead() => Pager.ForReader(this, Register(), ownsStore: false);

    public Pager BeginWrite(TimeSpan? timeout = null)
    {
        AcquireWriter(timeout);
        return StartWriter(ownsStore: false);
    }

    public async ValueTask<Pager> BeginWriteAsync(TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        await AcquireWriterAsync(timeout, cancellationToken).ConfigureAwait(false);
        return StartWriter(ownsStore: false);
    }

    public void EndRead(StoreSnapshot snapshot)
    {
        lock (_lock)
            _readers.Remove(snapshot);
    }

    public void EndWrite() => _writer.Release();

    /// <summary>The writer's read: the newest committed version of a page.</summary>
    public void ReadCommittedPage(uint pageNumber, Span<byte> destination)
    {
        var current = Current;
        ReadPage(pageNumber, _index.Find(pageNumber, current.MaxFrame), destination, current);
    }

    public async ValueTask ReadCommittedPageAsync(uint pageNumber, Memory<byte> destination, CancellationToken cancellationToken)
    {
        var current = Current;
        var frame = _index.Find(pageNumber, current.MaxFrame);
        if (frame != 0)
            await _wal!.ReadPageAsync(frame, destination, cancellationToken).ConfigureAwait(false);
        else
            await _backend.ReadAsync((long)(pageNumber - 1) * destination.Length, destination, cancellationToken).ConfigureAwait(false);
        Unseal(pageNumber, destination.Span, current);
    }

    /// <summary>
    /// A reader's page as its snapshot sees it, pinned in the shared cache until ReleaseShared.
    /// </summary>
    public Page GetSharedPage(uint pageNumber, StoreSnapshot snapshot)
    {
        lock (_lock)
        {
            var frame = _index.Find(pageNumber, snapshot.MaxFrame);
            var key = ((ulong)frame << 32) | pageNumber;
            if (SharedCache.TryGet(key, out var cached))
            {
                SharedCache.Pin(cached!);
                return cached!;
            }
            var page = new Page(pageNumber, snapshot.Header.PageSize, snapshot.Header.UsableSize) { Key = key };
            try
            {
                ReadPage(pageNumber, frame, page.Raw, snapshot);
            }
            catch
            {
                page.ReturnBuffer();
                throw;
            }
            page.PinCount = 1;
            SharedCache.Add(page);
            return page;
        }
    }

    public ValueTask<Page> GetSharedPageAsync(uint pageNumber, StoreSnapshot snapshot, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult(GetSharedPage(pageNumber, snapshot));
    }

    public void ReleaseShared(Page page)
    {
        lock (_lock)
            SharedCache.Unpin(page);
    }

    /// <summary>
    /// Appends one commit and publishes it; returns the log position WaitDurable takes.
    /// </summary>
    public long AppendCommit(List<Page> pages, FileHeader header, ulong nonceBase, PendingRekey? rekey)
    {
        var cipher = rekey is null ? Current.Cipher : rekey.Cipher;
        var frame = _wal!.Append(pages, header.TotalPages, cipher, nonceBase);
        Publish(pages, frame, header, cipher, rekey);
        return _group!.RecordAppend((long)pages.Count * _wal.FrameSize);
    }

    public async ValueTask<long> AppendCommitAsync(List<Page> pages, FileHeader header, ulong nonceBase, PendingRekey? rekey, CancellationToken cancellationToken)
    {
        var cipher = rekey is null ? Current.Cipher : rekey.Cipher;
        var frame = await _wal!.AppendAsync(pages, header.TotalPages, cipher, nonceBase, cancellationToken).ConfigureAwait(false);
        Publish(pages, frame, header, cipher, rekey);
        return _group!.RecordAppend((long)pages.Count * _wal.FrameSize);
    }

    public void WaitDurable(long position) => _group?.WaitDurable(position);

    /// <summary>
    /// First phase of a multi-file commit: the frames, commit frame included, are made durable but
    /// stay out of the index until PublishPrepared.
    /// </summary>
    public PreparedCommit AppendPrepared(List<Page> pages, FileHeader header, ulong nonceBase, PendingRekey? rekey)
    {
        var cipher = rekey is null ? Current.Cipher : rekey.Cipher;
        var mark = _wal!.Mark;
        var frame = _wal.Append(pages, header.TotalPages, cipher, nonceBase);
        _group!.WaitDurable(_group.RecordAppend((long)pages.Count * _wal.FrameSize));
        return new PreparedCommit(pages, frame, header.Clone(), cipher, rekey, mark);
    }

    /// <summary>Returns 0: the frames were already durable when prepared.</summary>
    public long PublishPrepared(PreparedCommit prepared)
    {
        Publish(prepared.Pages, prepared.CommitFrame, prepared.Header, prepared.Cipher, prepared.Rekey);
        return 0;
    }

    /// <summary>Cuts the prepared frames off the log, durably.</summary>
    public void AbortPrepared(PreparedCommit prepared) => _wal!.RollbackTo(prepared.Mark, flush: true);

    /// <summary>Only the writer reserves nonces, so no lock is needed.</summary>
    public ulong ReserveNonces(int count)
    {
        var first = _nextNonce;
        _nextNonce += (ulong)count;
        return first;
    }

    /// <summary>Called by the writer after each commit, while it still holds the write slot.</summary>
    public void MaybeAutoCheckpoint()
    {
        if (_wal!.FrameCount - _backfilled >= Options.AutoCheckpointFrames)
            CheckpointCore();
    }

    public ValueTask MaybeAutoCheckpointAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        MaybeAutoCheckpoint();
        return ValueTask.CompletedTask;
    }

    /// <summary>Waits for the write slot like a writer, so no commit runs meanwhile.</summary>
    public CheckpointResult Checkpoint()
    {
        AcquireWriter(null);
        try
        {
            return CheckpointCore();
        }
        finally
        {
            _writer.Release();
        }
    }

    public async ValueTask<CheckpointResult> CheckpointAsync(CancellationToken cancellationToken = default)
    {
        await AcquireWriterAsync(null, cancellationToken).ConfigureAwait(false);
        try
        {
            return CheckpointCore();
        }
        finally
        {
            _writer.Release();
        }
    }

    /// <summary>
    /// A tag that identifies a password for this store's lifetime without keeping it.
    /// </summary>
    public byte[] PasswordTag(string password) => HMACSHA256.HashData(_tagKey, Encoding.UTF8.GetBytes(password));

    /// <summary>Checks the password of another open of the same database against the store's key.</summary>
    public void ValidatePassword(string? password)
    {
        CheckPassword(_passwordTag is not null, password);
        if (_passwordTag is not null && !CryptographicOperations.FixedTimeEquals(PasswordTag(password!), _passwordTag))
            throw EngineException.General(EngineMessages.WrongPassword);
    }

    /// <summary>Closes after copying the log back, when no writer is still at work.</summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        try
        {
            if (!IsReadOnly && _writer.Wait(0))
            {
                try { CheckpointCore(); }
                finally { _writer.Release(); }
            }
            _group?.SyncAll();
        }
        finally
        {
            Release();
        }
    }

    /// <summary>Closes without a checkpoint or a sync: the log is replayed at the next open.</summary>
    public void Abandon()
    {
        if (_disposed)
            return;
        _disposed = true;
        Release();
    }

    private void Release()
    {
        _wal?.Dispose();
        if (_ownsBackend)
            _backend.Dispose();
        SharedCache.Clear();
        Current.Cipher?.Dispose();
        foreach (var cipher in _retired)
            cipher.Dispose();
    }

    private Wal? OpenWal(int pageSize, bool created)
    {
        if (FilePath is null)
            return Wal.Initialize(new MemoryStorageBackend(), ownsBackend: true, pageSize, path: null);
        var path = FilePath + "-wal";
        if (IsReadOnly && !File.Exists(path))
            return null;
        IStorageBackend backend = IsReadOnly ? FileStorageBackend.Open(path, readOnly: true) : FileStorageBackend.OpenOrCreate(path);
        try
        {
            // A new database ignores whatever log a former file of the same name left behind.
            var recovery = created ? null : SuperJournal.Recover(FilePath, backend, Wal.Recover(backend), IsReadOnly);
            if (recovery is null)
            {
                if (!IsReadOnly)
                    return Wal.Initialize(backend, ownsBackend: true, pageSize, path);
                backend.Dispose();
                return null;
            }
            if (recovery.PageSize != pageSize)
                throw EngineException.Corrupt(EngineMessages.WalPageSizeMismatch, recovery.PageSize, pageSize);
            for (var i = 0; i < recovery.FramePages.Count; i++)
                _index.Add(recovery.FramePages[i], (uint)i + 1);
            foreach (var (frame, dbSize) in recovery.Commits)
                _index.AddCommit(frame, dbSize);
            return Wal.Resume(backend, ownsBackend: true, recovery, path);
        }
        catch
        {
            backend.Dispose();
            throw;
        }
    }

    private static void CheckPassword(bool encrypted, string? password)
    {
        if (encrypted && string.IsNullOrEmpty(password))
            throw new EngineException(EngineErrorKind.KeyRequired, EngineMessages.PasswordRequired);
        if (!encrypted && !string.IsNullOrEmpty(password))
            throw EngineException.General(EngineMessages.DatabaseNotEncrypted);
    }

    private void AcquireWriter(TimeSpan? timeout)
    {
        ThrowIfReadOnly();
        if (_writer.Wait(0))
            return;
        var start = Stopwatch.GetTimestamp();
        if (!_writer.Wait(timeout ?? Options.BusyTimeout))
            throw EngineException.Locked(EngineMessages.DatabaseBusy);
        EngineMetrics.RecordLockWait(start);
    }

    private async ValueTask AcquireWriterAsync(TimeSpan? timeout, CancellationToken cancellationToken)
    {
        ThrowIfReadOnly();
        if (_writer.Wait(0))
            return;
        var start = Stopwatch.GetTimestamp();
        if (!await _writer.WaitAsync(timeout ?? Options.BusyTimeout, cancellationToken).ConfigureAwait(false))
            throw EngineException.Locked(EngineMessages.DatabaseBusy);
        EngineMetrics.RecordLockWait(start);
    }

    private Pager StartWriter(bool ownsStore)
    {
        try
        {
            return Pager.ForWriter(this, ownsStore);
        }
        catch
        {
            _writer.Release();
            throw;
        }
    }

    private StoreSnapshot Register()
    {
        lock (_lock)
        {
            _readers.Add(Current);
            return Current;
        }
    }

    private void Publish(List<Page> pages, uint lastFrame, FileHeader header, PageCipher? cipher, PendingRekey? rekey)
    {
        lock (_lock)
        {
            // The pages were appended in list order, ending at lastFrame.
            var first = lastFrame - (uint)pages.Count + 1;
            for (var i = 0; i < pages.Count; i++)
                _index.Add(pages[i].Number, first + (uint)i);
            _index.AddCommit(lastFrame, header.TotalPages);
            if (rekey is not null)
            {
                if (Current.Cipher is not null)
                    _retired.Add(Current.Cipher);
                _passwordTag = rekey.PasswordTag;
            }
            Current = new StoreSnapshot(lastFrame, header.Clone(), cipher);
        }
    }

    private void ReadPage(uint pageNumber, uint frame, Span<byte> destination, StoreSnapshot snapshot)
    {
        if (frame != 0)
            _wal!.ReadPage(frame, destination);
        else
            _backend.Read((long)(pageNumber - 1) * destination.Length, destination);
        Unseal(pageNumber, destination, snapshot);
    }

    /// <summary>Decrypts an encrypted page, or checks the checksum of a plain one.</summary>
    private static void Unseal(uint pageNumber, Span<byte> raw, StoreSnapshot snapshot)
    {
        if (snapshot.Cipher is null)
            PageChecksum.Verify(pageNumber, raw, snapshot.Header.TrailerSize);
        else
            snapshot.Cipher.Decrypt(pageNumber, raw, snapshot.Header.TrailerSize);
    }

    /// <summary>
    /// Runs with the write slot held. A page a reader still reads from the main file has no frame
    /// within that reader's snapshot, so copying frames up to the oldest snapshot never changes
    /// what a reader sees; and until the log resets, the index sends every later reader of a copied
    /// page to its frame, so the shared cache's main-file copies stay right.
    /// </summary>
    private CheckpointResult CheckpointCore()
    {
        // Logged frames must be durable before the main file takes their pages.
        _group!.SyncAll();
        StoreSnapshot current;
        uint limit;
        List<(uint PageNumber, uint Frame)> pages;
        lock (_lock)
        {
            current = Current;
            limit = current.MaxFrame;
            foreach (var reader in _readers)
                limit = Math.Min(limit, reader.MaxFrame);
            pages = _index.FramesToBackfill(_backfilled, limit);
        }
        var written = 0;
        if (pages.Count > 0)
        {
            var pageSize = current.Header.PageSize;
            var dbSize = _index.DbSizeAt(limit);
            // The main file grows and shrinks in whole GrowthBytes steps.
            var length = ((long)dbSize * pageSize + Options.GrowthBytes - 1) / Options.GrowthBytes * Options.GrowthBytes;
            if (_backend.Length != length)
                _backend.SetLength(length);
            var buffer = new byte[pageSize];
            foreach (var (number, frame) in pages)
            {
                // A page past the size at the limit was dropped by a later commit.
                if (number > dbSize)
                    continue;
                _wal!.ReadPage(frame, buffer);
                _backend.Write((long)(number - 1) * pageSize, buffer);
                written++;
            }
            _backend.Flush(durable: Options.Synchronous != SynchronousMode.Off);
        }
        var frames = _wal!.FrameCount;
        var reset = false;
        lock (_lock)
        {
            _backfilled = limit;
            if (limit == current.MaxFrame && _readers.Count == 0)
            {
                _wal.Reset();
                _index.Clear();
                _backfilled = 0;
                SharedCache.Clear();
                Current = new StoreSnapshot(0, current.Header, current.Cipher);
                reset = true;
            }
        }
        EngineMetrics.RecordCheckpoint(written);
        return new CheckpointResult(written, frames, limit == current.MaxFrame, reset);
    }

    private void ThrowIfReadOnly()
    {
        if (IsReadOnly)
            throw EngineException.General(EngineMessages.DatabaseReadOnly);
    }
}
