using TalleLin.Studio.Services;
using TalleLin.Studio.ViewModels;

namespace TalleLin.Studio.Tests;

/// <summary>A temporary folder for each Studio test, and a fresh database file in it once a test asks for one.</summary>
public abstract class StudioTest : IDisposable
{
    private StudioDatabase? _db;

    protected StudioTest() => Directory.CreateDirectory(Folder);

    protected string Folder { get; } = Path.Combine(Path.GetTempPath(), "tallelin-studio-" + Guid.NewGuid().ToString("N"));

    protected StudioDatabase Db => _db ??= StudioDatabase.Create(PathOf("main.tallelin"), null);

    protected string PathOf(string name) => Path.Combine(Folder, name);

    /// <summary>Runs a script the way the query tab does, with every callback run at once.</summary>
    protected async Task<(List<ResultSet> Results, QueryOutcome Outcome)> RunAsync(string sql)
    {
        var results = new List<ResultSet>();
        var outcome = await QueryRunner.RunAsync(Db.Connection, sql, 0, results.Add,
            (result, rows) => result.Rows.AddRange(rows), action => action(), 1000, CancellationToken.None);
        return (results, outcome);
    }

    protected SchemaTable Table(string name) => Db.LoadSchema().AllTables.Single(t => t.Name == name);

    /// <summary>Every explorer node under <paramref name="nodes"/>, each before its children.</summary>
    protected static IEnumerable<ExplorerNode> All(IEnumerable<ExplorerNode> nodes) => nodes.SelectMany(n => All(n.Children).Prepend(n));

    public virtual void Dispose()
    {
        _db?.Dispose();
        Directory.Delete(Folder, true);
        GC.SuppressFinalize(this);
    }
}
