/*
 * Keeps a running total of appended WAL bytes and the total already made durable, so a commit can
 * wait for its own position. In Full mode, a waiter behind the synced mark flushes everything
 * appended so far under the lock, so waiters queued behind it can skip their own fsync.
 */
using System.Threading;
using TalleLin.Storage;

namespace TalleLin.Transactions;

internal sealed class GroupCommit
{
    readonly Lock _lock = new();
    IStorageBackend _wal;
    long _appended;
    long _synced;
    long _fsyncCount;

    public GroupCommit(IStorageBackend wal, SynchronousMode mode)
    {
        _wal = wal;
        Mode = mode;
    }

    public SynchronousMode Mode { get; set; }
    public long FsyncCount => Interlocked.Read(ref _fsyncCount);

    public long RecordAppend(long bytes) => Interlocked.Add(ref _appended, bytes);

    public void WaitDurable(long position)
    {
        if (Mode != SynchronousMode.Full || Interlocked.Read(ref _synced) >= position)
            return;
        using var scope = _lock.EnterScope();
        // Another holder's flush may already cover this position.
        if (_synced >= position)
            return;
        FlushCore();
    }

    // Flushes everything appended so far, including appends whose (cancelled) owner
    // chose not to wait for durability - a close or checkpoint must not leave them behind.
    public void SyncAll()
    {
        if (Mode == SynchronousMode.Off)
            return;
        using var scope = _lock.EnterScope();
        if (_synced < Interlocked.Read(ref _appended))
            FlushCore();
    }

    void FlushCore()
    {
        // Read before the flush, so bytes appended while it runs are not counted as synced.
        var target = Interlocked.Read(ref _appended);
        _wal.Flush(true);
        Interlocked.Increment(ref _fsyncCount);
        Interlocked.Exchange(ref _synced, target);
    }
}
