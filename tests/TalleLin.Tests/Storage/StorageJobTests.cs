/*
 * Checks file, memory, password, write-ahead log and attached-file behaviour through connection
 * strings and SQL, the way a program uses TalleLinConnection. Each test opens connections through
 * Open and works in its own temporary folder. The attached-file test sets the static
 * MultiFileCommit.AfterPrepare hook and clears it before going on.
 */
using TalleLin.Data;
using TalleLin.Engine;
using TalleLin.Resources;
using TalleLin.Storage;
using TalleLin.Tests.Provider;
using TalleLin.Transactions;
using Xunit;

namespace TalleLin.Tests;

/// <summary>
/// The storage jobs as a program meets them, through TalleLinConnection.
/// </summary>
public sealed class StorageJobTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test has its own folder, deleted with its
    /// contents in Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("tallelin-jobs-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Theory]
    [InlineData("Full")]
    [InlineData("Normal")]
    [InlineData("Off")]
    public void FileDatabase_ReopensWithItsRows_AndLocksOutOthers(string synchronous)
    {
        // Runs once per Synchronous value. Each run writes two rows, closes, and reopens the file
        // with default settings to read row 2 back.
        var path = Path.Combine(_dir, "a.db");
        using (var connection = Open($"Data Source={path};Synchronous={synchronous}"))
        {
            connection.Run("CREATE TABLE t (id INTEGER PRIMARY KEY, name TEXT); INSERT INTO t VALUES (1, 'uno'), (2, 'dos')");
            // The lock sidecar keeps any other process out while the file is open.
            Assert.Equal(EngineErrorKind.Locked, Assert.Throws<EngineException>(() => LockFile.Acquire(path, false, TimeSpan.Zero)).Kind);
        }
        using (var connection = Open($"Data Source={path}"))
            Assert.Equal("dos", connection.Scalar("SELECT name FROM t WHERE id = 2"));
    }

    [Fact]
    public void Memory_PrivateIsItsOwn_SharedCacheLastsUntilTheLastClose()
    {
        // Two plain :memory: connections each get their own database, so the table made in the
        // first is missing in the second.
        using (var first = Open("Data Source=:memory:"))
        using (var second = Open("Data Source=:memory:"))
        {
            first.Run("CREATE TABLE t (id INTEGER)");
            Assert.Throws<SqlException>(() => second.Scalar("SELECT COUNT(*) FROM t"));
        }
        const string shared = "Data Source=jobs-shared;Mode=Memory;Cache=Shared";
        // one is outside a using because it is closed by hand while two is still open. The data
        // outlives it, and once two closes too, a new connection to the same name finds no table.
        var one = Open(shared);
        using (var two = Open(shared))
        {
            one.Run("CREATE TABLE t (id INTEGER); INSERT INTO t VALUES (7)");
            one.Dispose();
            Assert.Equal(7L, two.Scalar("SELECT id FROM t"));
        }
        using var again = Open(shared);
        Assert.Throws<SqlException>(() => again.Scalar("SELECT id FROM t"));
    }

    [Fact]
    public void Password_OnlyTheKeyOpensTheFile_RekeyChangesAndRemovesIt()
    {
        var path = Path.Combine(_dir, "secret.db");
        using (var connection = Open($"Data Source={path};Password=uno"))
        {
            connection.Run("CREATE TABLE t (name TEXT); INSERT INTO t VALUES ('oculto')");
            // A second connection to the open file must bring the same password.
            AssertRefused(EngineMessages.WrongPassword, $"Data Source={path};Password=dos");
        }
        // The file's bytes, read as text, must not contain the stored value.
        Assert.DoesNotContain("oculto", File.ReadAllText(path));
        AssertRefused(EngineMessages.WrongPassword, $"Data Source={path};Password=dos");
        AssertRefused(EngineMessages.PasswordRequired, $"Data Source={path}");
        using (var connection = Open($"Data Source={path};Password=uno"))
        {
            // After rekeying to 'dos', a new connection with that password opens while this one is
            // still open.
            connection.Run("PRAGMA rekey = 'dos'");
            Open($"Data Source={path};Password=dos").Dispose();
        }
        AssertRefused(EngineMessages.WrongPassword, $"Data Source={path};Password=uno");
        using (var connection = Open($"Data Source={path};Password=dos"))
        {
            Assert.Equal("oculto", connection.Scalar("SELECT name FROM t"));
            // Rekeying to the empty string removes the password. After that, giving one is refused
            // with DatabaseNotEncrypted, and opening without one reads the row.
            connection.Run("PRAGMA rekey = ''");
        }
        AssertRefused(EngineMessages.DatabaseNotEncrypted, $"Data Source={path};Password=dos");
        using (var connection = Open($"Data Source={path}"))
            Assert.Equal("oculto", connection.Scalar("SELECT name FROM t"));
    }

    [Fact]
    public void Wal_CommitsGoToTheLog_CheckpointCopiesBack_CrashedFileKeepsEveryCommit()
    {
        var path = Path.Combine(_dir, "wal.db");
        var crash = Path.Combine(_dir, "crash.db");
        using var connection = Open($"Data Source={path}");
        connection.Run("CREATE TABLE t (id INTEGER); INSERT INTO t VALUES (1); INSERT INTO t VALUES (2)");
        // The commits went to path + "-wal", so it is longer than a bare log header.
        Assert.True(new FileInfo(path + "-wal").Length > Wal.HeaderSize);
        // The files as a process that died now would leave them, before any checkpoint.
        File.Copy(path, crash);
        File.Copy(path + "-wal", crash + "-wal");
        // The checkpoint copies the log back and cuts it to its header. The copies made before it
        // still show both rows when opened fresh.
        connection.Run("CHECKPOINT");
        Assert.Equal(Wal.HeaderSize, new FileInfo(path + "-wal").Length);
        Assert.Equal(2L, connection.Scalar("SELECT COUNT(*) FROM t"));
        using var recovered = Open($"Data Source={crash}");
        Assert.Equal(2L, recovered.Scalar("SELECT COUNT(*) FROM t"));
    }

    [Fact]
    public void AttachedFile_CommitsWithTheMainFileOrNotAtAll()
    {
        var main = Path.Combine(_dir, "main.db");
        var other = Path.Combine(_dir, "other.db");
        using var connection = Open($"Data Source={main}");
        using (var attach = connection.CreateCommand())
        {
            // The file path is passed as a command parameter rather than written into the SQL
            // text.
            attach.CommandText = "ATTACH DATABASE @file AS other";
            attach.Parameters.AddWithValue("@file", other);
            attach.ExecuteNonQuery();
        }
        connection.Run("CREATE TABLE t (id INTEGER); CREATE TABLE other.t (id INTEGER)");
        const string both = "BEGIN; INSERT INTO t VALUES (1); INSERT INTO other.t VALUES (1); COMMIT";
        // The commit fails once the first file is prepared.
        var prepared = 0;
        // The hook counts and throws on its first call, so only the first file is prepared when
        // the commit fails. A count of 1 and a sum of 0 show that neither file kept its row.
        MultiFileCommit.AfterPrepare = _ => { prepared++; throw new IOException(); };
        Assert.ThrowsAny<Exception>(() => connection.Run(both));
        MultiFileCommit.AfterPrepare = null;
        Assert.Equal(1, prepared);
        Assert.Equal(0L, connection.Scalar("SELECT (SELECT COUNT(*) FROM t) + (SELECT COUNT(*) FROM other.t)"));
        // Without the hook, the same script commits one row into each file, for a total of 2.
        connection.Run(both);
        Assert.Equal(2L, connection.Scalar("SELECT (SELECT COUNT(*) FROM t) + (SELECT COUNT(*) FROM other.t)"));
    }

    private static TalleLinConnection Open(string connectionString)
    {
        var connection = new TalleLinConnection(connectionString);
        connection.Open();
        return connection;
    }

    /// <summary>
    /// ThrowsAny accepts types derived from TalleLinException; the message tells which refusal
    /// came.
    /// </summary>
    private static void AssertRefused(string message, string connectionString)
        => Assert.Equal(message, Assert.ThrowsAny<TalleLinException>(() => Open(connectionString)).Message);
}
