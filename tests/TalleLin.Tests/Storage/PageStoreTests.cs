/*
 * Checks snapshot reads across commits and checkpoints, the wait for a busy writer, and the
 * refusal of a cut-short file. It also checks a two-file commit that fails after both files are
 * prepared, including a crash at that moment, and leaves neither file changed.
 * MultiFileCommit.AfterPrepare is a static hook shared by every test, so a test that sets it
 * clears it again before going on.
 */
using TalleLin.BTree;
using TalleLin.Engine;
using TalleLin.Records;
using TalleLin.Resources;
using TalleLin.Storage;
using TalleLin.Transactions;
using Xunit;
using Tree = TalleLin.BTree.BTree;

namespace TalleLin.Tests;

/// <summary>
/// Rules of the page store beneath the jobs, through DravonixDatabase: each test writes rows into
/// one table tree (page 2) through a writer pager and reads them back through a reader.
/// </summary>
public sealed class PageStoreTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own temporary folder, which
    /// Dispose removes with everything in it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("tallelin-store-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Snapshot_ReaderKeepsItsViewThroughCommitsAndCheckpoints()
    {
        using var db = Open(Path.Combine(_dir, "snap.db"));
        Write(db, 1, 1, createTree: true);
        using (var reader = db.BeginRead())
        {
            // Row 1 was committed before this reader started and rows 2 to 200 after, so the
            // reader sees 1 but not 200.
            Write(db, 2, 200);
            // Frames the open reader does not see stay out of the main file.
            Assert.True(db.Checkpoint() is { Complete: false, WalReset: false });
            Assert.Null(Read(reader, 200));
            Assert.Equal("row 1", Read(reader, 1));
        }
        using (var reader = db.BeginRead())
        {
            // Every frame is copied, but the log is not reset under an open reader.
            Assert.True(db.Checkpoint() is { Complete: true, WalReset: false });
            // Rows 201 to 300 come after the second reader began, so it sees 200 but not 300.
            Write(db, 201, 300);
            Assert.Null(Read(reader, 300));
            Assert.Equal("row 200", Read(reader, 200));
        }
        // With no reader left open, the checkpoint both copies every frame and resets the log.
        Assert.True(db.Checkpoint() is { Complete: true, WalReset: true });
        Assert.Equal("row 300", Read(db, 300));
    }

    [Fact]
    public void BusyWriter_SecondWriterTimesOut()
    {
        using var db = Open(Path.Combine(_dir, "busy.db"));
        // The using holds the first writer, so the second waits 50 ms and fails with DatabaseBusy;
        // once the first is released, a zero wait succeeds.
        using (db.BeginWrite())
            AssertFails(EngineMessages.DatabaseBusy, () => db.BeginWrite(TimeSpan.FromMilliseconds(50)));
        using var next = db.BeginWrite(TimeSpan.Zero);
    }

    [Fact]
    public void TruncatedFile_IsRefused()
    {
        var path = Path.Combine(_dir, "short.db");
        using (var db = Open(path))
            Write(db, 1, 300, createTree: true);
        // Cutting the file down to two default-size pages, after 300 rows were written, must make
        // the next open fail with FileTruncated.
        using (var file = File.OpenWrite(path))
            file.SetLength(2 * DravonixOptions.DefaultPageSize);
        AssertFails(EngineMessages.FileTruncated, () => Open(path));
    }

    [Fact]
    public void MultiFileCommit_UndoneOrCrashedCommitLeavesNeitherFile()
    {
        var (a, b) = (Path.Combine(_dir, "a.db"), Path.Combine(_dir, "b.db"));
        foreach (var path in new[] { a, b })
            using (var db = Open(path))
                Write(db, 1, 1, createTree: true);
        var crash = Directory.CreateDirectory(Path.Combine(_dir, "crash")).FullName;
        // Fails once both files are prepared, keeping a copy of every file as a crash would leave them.
        MultiFileCommit.AfterPrepare = index =>
        {
            // The hook is called with the index of the file just prepared. It lets the first
            // through and acts after the second, when both are prepared. Copying the files, except
            // the lock files, before throwing keeps them as a crash at that moment would leave
            // them.
            if (index == 0) return;
            foreach (var file in Directory.GetFiles(_dir).Where(file => !file.EndsWith("-lock")))
                File.Copy(file, Path.Combine(crash, Path.GetFileName(file)));
            throw new TimeoutException();
        };
        var (first, second) = (Open(a), Open(b));
        Assert.Throws<TimeoutException>(() => WriteBoth(first, second, 2));
        // Cleared right away so no later open or other test runs the throwing hook.
        MultiFileCommit.AfterPrepare = null;
        // A crash right after the undo must not bring the prepared commits back.
        first.Abandon();
        second.Abandon();
        // Reopened separately, neither file has row 2 after the failed commit was undone.
        Assert.All(ReadBoth(a, b, 2), Assert.Null);
        // With the super-journal still there, the next open trims both logs back.
        foreach (var file in Directory.GetFiles(crash))
            File.Copy(file, Path.Combine(_dir, Path.GetFileName(file)), overwrite: true);
        Assert.All(ReadBoth(a, b, 2), Assert.Null);
        // After the crash copies are restored, both reopens again lack row 2, and no file matching
        // "*-mj-*" is left in the folder.
        Assert.Empty(Directory.GetFiles(_dir, "*-mj-*"));
    }

    private static DravonixDatabase Open(string path)
        => DravonixDatabase.Open(path, new DravonixOptions { CreateIfMissing = true });

    /// <summary>
    /// Writes rows first to last, inclusive, in one write transaction and commits it.
    /// </summary>
    private static void Write(DravonixDatabase db, long first, long last, bool createTree = false)
    {
        using var transaction = db.BeginWrite();
        Insert(transaction.Pager, first, last, createTree);
        transaction.Commit();
    }

    private static void Insert(Pager pager, long first, long last, bool createTree = false)
    {
        // On a new file the first tree created gets root page 2, the page number every helper
        // below hard-codes.
        if (createTree)
            Assert.Equal(2u, Tree.Create(pager, BTreeKind.Table));
        var tree = new Tree(pager, 2, BTreeKind.Table);
        for (var row = first; row <= last; row++)
            tree.Insert(Key(row), RecordEncoder.Encode([DravonixValue.FromText("row " + row)]));
    }

    private static string? Read(DravonixDatabase db, long row)
    {
        using var transaction = db.BeginRead();
        return Read(transaction, row);
    }

    private static string? Read(Transaction transaction, long row)
    {
        var record = new Tree(transaction.Pager, 2, BTreeKind.Table).GetValue(Key(row));
        // The descriptor array holds one default entry, which is enough for the single text column
        // each record carries.
        return record is null ? null : new RecordReader(record, new RecordColumn[1]).GetValue(0).AsString();
    }

    private static void WriteBoth(DravonixDatabase first, DravonixDatabase second, long row)
    {
        // Each SessionDatabase pairs a name with its own open write transaction. The finally
        // disposes both whether the commit succeeds or throws.
        SessionDatabase[] writers = [new("main", first, true) { Transaction = first.BeginWrite() }, new("b", second, true) { Transaction = second.BeginWrite() }];
        try
        {
            foreach (var writer in writers)
                Insert(writer.Transaction!.Pager, row, row);
            MultiFileCommit.Commit(writers);
        }
        finally
        {
            foreach (var writer in writers)
                writer.Transaction!.Dispose();
        }
    }

    private static string?[] ReadBoth(string a, string b, long row)
    {
        using var first = Open(a);
        using var second = Open(b);
        return [Read(first, row), Read(second, row)];
    }

    private static byte[] Key(long row)
    {
        // Every key has the fixed length KeyEncoder.RowIdLength.
        var key = new byte[KeyEncoder.RowIdLength];
        KeyEncoder.EncodeRowId(row, key);
        return key;
    }

    /// <summary>
    /// Compares against the EngineMessages text, so each refusal is told apart by its message, not
    /// its exception type.
    /// </summary>
    private static void AssertFails(string message, Action action)
        => Assert.Equal(message, Assert.Throws<EngineException>(action).Message);
}
