using TalleLin.Studio.Services;

namespace TalleLin.Studio.Tests;

/// <summary>A temporary folder and a fresh database file in it for each Studio test.</summary>
public abstract class StudioTest : IDisposable
{
    protected StudioTest()
    {
        Directory.CreateDirectory(Folder);
        Db = StudioDatabase.Create(PathOf("main.tallelin"), null);
    }

    protected string Folder { get; } = Path.Combine(Path.GetTempPath(), "tallelin-studio-" + Guid.NewGuid().ToString("N"));

    protected StudioDatabase Db { get; }

    protected string PathOf(string name) => Path.Combine(Folder, name);

    /// <summary>Runs a script the way the query tab does, with every callback run at once.</summary>
    protected async Task<(List<ResultSet> Results, QueryOutcome Outcome)> RunAsync(string sql, long maxRows = 1000, int lineOffset = 0)
    {
        var results = new List<ResultSet>();
        var outcome = await QueryRunner.RunAsync(Db.Connection, sql, lineOffset, results.Add,
            (result, rows) => result.Rows.AddRange(rows), action => action(), maxRows, CancellationToken.None);
        return (results, outcome);
    }

    protected SchemaTable Table(string name) => Db.LoadSchema().AllTables.Single(t => t.Name == name);

    public void Dispose()
    {
        Db.Dispose();
        Directory.Delete(Folder, true);
        GC.SuppressFinalize(this);
    }
}
