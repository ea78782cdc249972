using TalleLin.Studio.Services;
using Xunit;

namespace TalleLin.Studio.Tests;

public class QueryTests : StudioTest
{
    [Fact]
    public async Task ScriptGivesEveryResultSetCutAtTheRowLimit()
    {
        Db.Execute("CREATE TABLE t (n INTEGER); INSERT INTO t VALUES (1), (2), (3)");

        var (results, outcome) = await RunAsync("SELECT n FROM t ORDER BY n;\nSELECT 'x' AS s;", maxRows: 2);

        Assert.Equal(2, outcome.ResultCount);
        Assert.Equal(3, outcome.RowCount);
        Assert.Equal(new[] { new object[] { 1L }, new object[] { 2L } }, results[0].Rows);
        Assert.True(results[0].IsTruncated);
        Assert.Equal("x", Assert.Single(results[1].Rows)[0]);
        Assert.False(results[1].IsTruncated);
        Assert.False(outcome.Failed);
        Assert.True(outcome.Elapsed > TimeSpan.Zero);
        Assert.All(outcome.Messages, m => Assert.Equal(QueryMessageKind.Info, m.Kind));
    }

    [Fact]
    public async Task SqlErrorPointsAtItsLineInTheEditor()
    {
        var (_, outcome) = await RunAsync("SELECT 1;\nSELEC 2;", lineOffset: 10);

        var error = Assert.Single(outcome.Messages, m => m.IsError);
        Assert.Equal(12, error.Line);
        Assert.True(error.HasPosition);
        Assert.True(outcome.Failed);
    }

    [Fact]
    public async Task EditInsertAndDeleteAreSavedInOneTransaction()
    {
        Db.Execute("CREATE TABLE p (id INTEGER PRIMARY KEY, name TEXT, qty INTEGER); INSERT INTO p VALUES (1, 'a', 1), (2, 'b', 2)");
        var (results, _) = await RunAsync("SELECT rowid, * FROM p");
        var session = new RowEditSession(Table("p"), results[0]);

        // Columns: rowid, id, name, qty.
        Assert.NotNull(session.SetText(0, 3, "many"));
        Assert.False(session.CanEdit(0));
        Assert.Null(session.SetText(0, 2, "A"));
        session.ToggleDelete(1);
        int added = session.AddRow();
        Assert.Null(session.SetText(added, 1, "2"));
        Assert.Null(session.SetText(added, 2, "c"));

        // Deletes run before inserts, so the new row can take the deleted row's key.
        session.Apply(Db.Connection);

        Assert.False(session.HasChanges);
        Assert.Equal(new string?[][] { ["1", "A", "1"], ["2", "c", null] }, Db.Rows("SELECT id, name, qty FROM p ORDER BY id"));
    }

    [Fact]
    public async Task FailedSaveChangesNothingAndKeepsTheEdits()
    {
        Db.Execute("CREATE TABLE p (id INTEGER PRIMARY KEY, name TEXT); INSERT INTO p VALUES (1, 'a')");
        var (results, _) = await RunAsync("SELECT rowid, * FROM p");
        var session = new RowEditSession(Table("p"), results[0]);
        session.SetText(0, 2, "changed");
        session.SetText(session.AddRow(), 1, "1");

        Assert.ThrowsAny<TalleLin.Data.TalleLinException>(() => session.Apply(Db.Connection));

        Assert.True(session.HasChanges);
        Assert.Equal("a", Db.Scalar("SELECT name FROM p"));
    }
}
