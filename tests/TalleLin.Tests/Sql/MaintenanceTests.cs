/*
 * Checks that maintenance statements leave a file whose rows and index give the same answers after
 * a reopen. It also checks that ANALYZE stores statistics and raises the schema version, and that
 * VACUUM INTO writes a new file that opens on its own. Each test builds its own file database from
 * a setup script and reads results back as text or single values.
 */
using TalleLin.Data;
using TalleLin.Tests.Provider;
using Xunit;

namespace TalleLin.Tests.Sql;

public class MaintenanceTests
{
    /// <summary>
    /// The recursive query yields i = 1 to 1000 and stores b = i % 50, giving ids 1 to 1000.
    /// Deleting ids above 100 leaves 100 rows, of which ids 7 and 57 have b = 7. The 900 deleted
    /// rows leave the file larger than its data, and the VACUUM INTO copy's page count is compared
    /// against it.
    /// </summary>
    private const string Setup = "CREATE TABLE t (id INTEGER PRIMARY KEY, b INTEGER); CREATE INDEX tb ON t(b);"
        + "INSERT INTO t (b) WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 1000) SELECT i % 50 FROM n;"
        + "DELETE FROM t WHERE id > 100";

    [Theory]
    [InlineData("VACUUM")]
    [InlineData("VACUUM main")]
    [InlineData("REINDEX")]
    [InlineData("REINDEX tb")]
    [InlineData("CHECKPOINT")]
    public void MaintenanceKeepsRowsAndIndexes(string sql)
    {
        using var db = new FileDb(Setup);
        db.Connection.Run(sql);
        // Reopening makes the count and the integrity check read the file as the statement left
        // it, not the old connection's state.
        db.Reopen();
        Assert.Equal("100|2", db.Rows("SELECT COUNT(*), (SELECT COUNT(*) FROM t WHERE b = 7) FROM t"));
        Assert.Equal("ok", db.Rows("PRAGMA integrity_check"));
    }

    [Fact]
    public void AnalyzeWritesStatisticsAndVacuumIntoWritesAFileThatOpens()
    {
        using var db = new FileDb(Setup);
        var version = (long)db.Connection.Scalar("PRAGMA schema_version")!;
        db.Connection.Run("ANALYZE");
        // The table row gives 100 rows. The index row gives 100 entries and 2, which is 100 rows
        // over 50 distinct b values.
        Assert.Equal("t|NULL|100;t|tb|100 2", db.Rows("SELECT * FROM dravonix_stat"));
        Assert.True((long)db.Connection.Scalar("PRAGMA schema_version")! > version);

        var copy = Path.Combine(Path.GetDirectoryName(db.Connection.DataSource)!, "copy.tl");
        db.Connection.Run($"VACUUM INTO '{copy}'");
        // A second VACUUM INTO onto a file that now exists is refused.
        Assert.Throws<TalleLinException>(() => db.Connection.Run($"VACUUM INTO '{copy}'"));
        using var opened = new TalleLinConnection("Data Source=" + copy);
        opened.Open();
        Assert.Equal(2L, opened.Scalar("SELECT COUNT(*) FROM t WHERE b = 7"));
        Assert.True((long)opened.Scalar("PRAGMA page_count")! < (long)db.Connection.Scalar("PRAGMA page_count")!);
    }

    [Fact]
    public void VacuumIntoCopiesViewsAndTriggers()
    {
        // The trigger is created after the two inserts, so log starts empty. In the copy, the
        // insert of 3 fires it, so log holds just 3 and the view counts 2 and 3.
        using var db = new FileDb("CREATE TABLE t (a INTEGER); CREATE TABLE log (a INTEGER); INSERT INTO t VALUES (1), (2);"
            + "CREATE VIEW big AS SELECT a FROM t WHERE a > 1;"
            + "CREATE TRIGGER tlog AFTER INSERT ON t BEGIN INSERT INTO log VALUES (NEW.a); END");
        var copy = Path.Combine(Path.GetDirectoryName(db.Connection.DataSource)!, "copy.tl");
        db.Connection.Run($"VACUUM INTO '{copy}'");

        using var opened = new TalleLinConnection("Data Source=" + copy);
        opened.Open();
        opened.Run("INSERT INTO t VALUES (3)");
        Assert.Equal(2L, opened.Scalar("SELECT COUNT(*) FROM big"));
        Assert.Equal(3L, opened.Scalar("SELECT a FROM log"));
    }
}
