/*
 * Checks that a failed Apply on a row edit session leaves the table unchanged and keeps the
 * session's pending edits.
 */
using TalleLin.Studio.Services;
using Xunit;

namespace TalleLin.Studio.Tests;

public class QueryTests : StudioTest
{
    [Fact]
    public async Task FailedSaveChangesNothingAndKeepsTheEdits()
    {
        Db.Execute("CREATE TABLE p (id INTEGER PRIMARY KEY, name TEXT); INSERT INTO p VALUES (1, 'a')");
        var (results, _) = await RunAsync("SELECT rowid, * FROM p");
        // Column 0 is rowid, 1 is id and 2 is name; the added row repeats primary key 1, so Apply
        // must fail even though the first edit is valid.
        var session = new RowEditSession(Table("p"), results[0]);
        session.SetText(0, 2, "changed");
        session.SetText(session.AddRow(), 1, "1");

        Assert.ThrowsAny<TalleLin.Data.TalleLinException>(() => session.Apply(Db.Connection));

        Assert.True(session.HasChanges);
        Assert.Equal("a", Db.Scalar("SELECT name FROM p"));
    }
}
