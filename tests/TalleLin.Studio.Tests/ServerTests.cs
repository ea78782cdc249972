/*
 * Runs the server transfer and database server view models against live MariaDB and PostgreSQL
 * servers. Tests are skipped when the connection strings are not in the environment. Each test
 * builds a local database with RunAsync and sets the view model's properties. It then runs
 * commands as their buttons do, pumps the UI dispatcher and checks both the view model and the
 * server itself. A random per-instance name keeps server tables and databases apart. Dispose drops
 * the MariaDB database only when DatabaseServerAsync created one.
 */
using System.Data.Common;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using TalleLin.Studio.Interop;
using TalleLin.Studio.Resources;
using TalleLin.Studio.Services;
using TalleLin.Studio.ViewModels;
using Xunit;
using Xunit.Sdk;

namespace TalleLin.Studio.Tests;

/// <summary>An [AvaloniaTheory] skipped only where the servers' connection strings are not set; .ci/run starts both servers and sets them.</summary>
[XunitTestCaseDiscoverer("Avalonia.Headless.XUnit.AvaloniaTheoryDiscoverer", "Avalonia.Headless.XUnit")]
public sealed class ServerTheoryAttribute : TheoryAttribute
{
    /// <summary>
    /// Both strings are needed because each theory has one case per engine.
    /// </summary>
    public ServerTheoryAttribute()
    {
        if (ServerTests.Maria is null || ServerTests.Postgres is null)
            Skip = "TALLELIN_TEST_MARIADB or TALLELIN_TEST_POSTGRES is not set";
    }
}

/// <summary>An [AvaloniaFact] against MariaDB, skipped only where TALLELIN_TEST_MARIADB is not set.</summary>
[XunitTestCaseDiscoverer("Avalonia.Headless.XUnit.AvaloniaUIFactDiscoverer", "Avalonia.Headless.XUnit")]
public sealed class ServerFactAttribute : FactAttribute
{
    /// <summary>
    /// Only MariaDB is needed: the database-server facts run against MySql alone.
    /// </summary>
    public ServerFactAttribute()
    {
        if (ServerTests.Maria is null) Skip = "TALLELIN_TEST_MARIADB is not set";
    }
}

/// <summary>The server windows' jobs through their view models, against the MariaDB and PostgreSQL servers .ci/run starts.</summary>
public sealed class ServerTests : StudioTest
{
    /// <summary>
    /// Read once per process. Null means the server is unavailable, and the attributes then skip
    /// the tests.
    /// </summary>
    public static readonly string? Maria = Environment.GetEnvironmentVariable("TALLELIN_TEST_MARIADB");
    public static readonly string? Postgres = Environment.GetEnvironmentVariable("TALLELIN_TEST_POSTGRES");

    readonly FakeDialogs _dialogs = new();
    readonly StudioSettings _settings = new() { CheckForUpdates = false };
    /// <summary>
    /// "t" plus ten hex digits of a new GUID gives a name starting with a letter, unique per test
    /// instance. It names both the exported server table and the server database.
    /// </summary>
    readonly string _name = "t" + Guid.NewGuid().ToString("N")[..10];

    /// <summary>
    /// The null-forgiving operators rely on the attributes having skipped any test whose string is
    /// missing.
    /// </summary>
    static string ConnectionStringOf(ServerEngine engine) => engine == ServerEngine.MySql ? Maria! : Postgres!;

    /// <summary>
    /// Opens its own connection for each call, so checks read server state independently of the
    /// view model under test.
    /// </summary>
    static object? Scalar(ServerEngine engine, string connectionString, string sql)
    {
        using var connection = Dialects.For(engine).CreateConnection(connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar();
    }

    /// <summary>The MariaDB test server's string aimed at a database of this test's own, missing until a run creates it.</summary>
    string MariaDatabase => new DbConnectionStringBuilder { ConnectionString = Maria, ["Database"] = _name }.ConnectionString;

    /// <summary>
    /// Set only by DatabaseServerAsync, so Dispose leaves the server alone after the transfer
    /// tests.
    /// </summary>
    bool _dropDatabase;

    /// <summary>The database server window's model over a file the SQL fills, aimed at <see cref="MariaDatabase"/> (dropped after the test).</summary>
    async Task<DatabaseServerViewModel> DatabaseServerAsync(string sql)
    {
        // The SQL runs before the flag is set, so a failing setup drops nothing it never created.
        await RunAsync(sql);
        _dropDatabase = true;
        return new DatabaseServerViewModel(Db, _settings, _dialogs) { ConnectionString = MariaDatabase };
    }

    /// <summary>Runs a command as its button does, then the UI updates it posted.</summary>
    static async Task Run(IAsyncRelayCommand command)
    {
        await command.ExecuteAsync(null);
        // Processes the updates the command posted to the UI thread, so the assertions that follow
        // see them.
        Dispatcher.UIThread.RunJobs();
    }

    [ServerTheory]
    [InlineData(ServerEngine.MySql, "Access denied")]
    [InlineData(ServerEngine.PostgreSql, "password authentication failed")]
    public async Task ASavedConnectionIsTestedStoredWithoutItsPasswordAndRemoved(ServerEngine engine, string refusal)
    {
        // The real password is taken from the full string, and the view model gets the string
        // without it plus a separate Password.
        var password = (string)new DbConnectionStringBuilder { ConnectionString = ConnectionStringOf(engine) }["Password"];
        var vm = new ServerTransferViewModel(Db, _settings, _dialogs, null, () => { }) { SelectedDialect = Dialects.For(engine) };
        vm.ConnectionString = ConnectionStrings.WithoutPassword(ConnectionStringOf(engine));
        vm.Password = "wrong";
        await Run(vm.TestConnectionCommand);
        // A wrong password must surface the engine's own refusal text.
        Assert.Contains(refusal, vm.Error);

        vm.Password = password;
        await Run(vm.TestConnectionCommand);
        // Queued as the reply to the name prompt the save command shows.
        _dialogs.Answer("local");
        await Run(vm.Connections.SaveCommand);

        Assert.Null(vm.Error);
        Assert.NotNull(vm.ConnectionStatus);
        Assert.Equal("★ local", vm.Connections.Selected?.Display);
        // The saved server entry must not put the password into settings.json.
        Assert.DoesNotContain(password, File.ReadAllText(Path.Combine(StudioPaths.Root, "settings.json")));
        vm.Connections.RemoveCommand.Execute(null);
        Assert.Empty(_settings.SavedServers);
    }

    [ServerTheory]
    [InlineData(ServerEngine.MySql)]
    [InlineData(ServerEngine.PostgreSql)]
    public async Task ATableIsExportedToAServerTableAndImportedBackIntoACreatedOrEmptiedTable(ServerEngine engine)
    {
        // Three rows, so a batch size of 2 needs two batches.
        await RunAsync("CREATE TABLE sale (id INTEGER PRIMARY KEY, name TEXT, price DECIMAL(10,2)); INSERT INTO sale VALUES (1, 'a', 1.5), (2, 'b', 2.5), (3, 'c', 3.5)");
        var imported = 0;
        var vm = new ServerTransferViewModel(Db, _settings, _dialogs, null, () => imported++) { SelectedDialect = Dialects.For(engine), IsExport = true };
        await Run(vm.RunCommand);
        // Running with no source table chosen reports the choose-source error instead of
        // connecting.
        Assert.Equal(Strings.InteropChooseSource, vm.Error);
        vm.SelectedSourceTable = "sale";
        vm.ConnectionString = ConnectionStringOf(engine);
        try
        {
            await Run(vm.MapColumnsCommand);
            Assert.Null(vm.Error);
            // Leaves price out, so the server table gets only id and name.
            vm.Columns[2].Include = false;
            vm.TargetTable = _name;
            vm.BatchSize = 2;
            await Run(vm.RunCommand);
            Assert.Null(vm.Error);
            Assert.NotNull(vm.Progress);
            Assert.Equal(3L, Convert.ToInt64(Scalar(engine, ConnectionStringOf(engine), "SELECT COUNT(*) FROM " + _name)));

            vm.IsImport = true;
            await Run(vm.LoadTablesCommand);
            // Matches by suffix, since the listed name may carry a prefix before the table name.
            vm.SelectedSourceTable = vm.SourceTables.Single(t => t.EndsWith(_name));
            await Run(vm.MapColumnsCommand);
            Assert.Equal(["id", "name"], vm.Columns.Select(c => c.TargetName));
            vm.TargetTable = "back";
            // The first import creates table back. The second, with CreateTable off and Truncate
            // on, empties it first, so the count is 3 and not 6. The callback runs once per
            // import, giving 2.
            await Run(vm.RunCommand);
            vm.CreateTable = false;
            vm.Truncate = true;
            await Run(vm.RunCommand);
            var (results, _) = await RunAsync("SELECT COUNT(*) FROM back");
            Assert.Equal(3L, Convert.ToInt64(results[0].Rows[0][0]));
            Assert.Equal(2, imported);

            // Cancelling straight after the start reports the cancelled summary with 0 rows.
            var running = vm.RunCommand.ExecuteAsync(null);
            vm.Cancel();
            await running;
            Assert.Equal(string.Format(Strings.InteropCancelled, 0), vm.Summary);
        }
        finally
        {
            // Runs even when an assertion fails, so the server table never outlives the test.
            Scalar(engine, ConnectionStringOf(engine), "DROP TABLE IF EXISTS " + _name);
        }
    }

    [ServerFact]
    public async Task TheWholeDatabaseGoesToANewServerDatabaseInKeyOrderAndAFailedTableIsRetried()
    {
        // orders is created before the customer table it references; the script and the run must
        // still create customer first.
        var vm = await DatabaseServerAsync("CREATE TABLE orders (id INTEGER PRIMARY KEY, customer_id INTEGER REFERENCES customer(id), note TEXT); CREATE TABLE customer (id INTEGER PRIMARY KEY, name TEXT); CREATE INDEX ix_note ON orders(note); INSERT INTO customer VALUES (1, 'ann'), (2, 'bob'); INSERT INTO orders VALUES (1, 1, 'x'), (2, 2, 'y'), (3, 1, 'z')");
        vm.ShowScript();
        Assert.True(vm.Script.IndexOf("CREATE TABLE `customer`") < vm.Script.IndexOf("CREATE TABLE `orders`"));
        Assert.Contains("FOREIGN KEY", vm.Script);

        var fail = true;
        // Throws once while the second table is copied, and the flag makes the retry succeed.
        vm.ProgressHook = p => { if (p.TableNumber == 2 && fail) { fail = false; throw new IOException("cable cut"); } };
        // Answers the confirmation prompt the run shows.
        _dialogs.Answer(true);
        await Run(vm.RunCommand);
        Assert.Contains("cable cut", vm.Error);
        Assert.Equal([ServerStepState.Done, ServerStepState.Failed], vm.Steps.Select(s => s.State));
        Assert.Equal(TransferState.Failed, vm.RunState);

        await Run(vm.RetryCommand);
        Assert.Null(vm.Error);
        Assert.Equal(TransferState.Done, vm.RunState);
        Assert.Equal(["customer", "orders"], vm.Outcomes.Select(o => o.Table));
        Assert.Equal("3", vm.Outcomes[1].Rows);
        Assert.Equal(3L, Convert.ToInt64(Scalar(ServerEngine.MySql, MariaDatabase, "SELECT COUNT(*) FROM orders")));
        // The foreign key and the ix_note index must both exist on the server after the retry.
        Assert.Equal(1L, Convert.ToInt64(Scalar(ServerEngine.MySql, MariaDatabase, $"SELECT COUNT(*) FROM information_schema.REFERENTIAL_CONSTRAINTS WHERE CONSTRAINT_SCHEMA = '{_name}'")));
        Assert.Equal(1L, Convert.ToInt64(Scalar(ServerEngine.MySql, MariaDatabase, $"SELECT COUNT(*) FROM information_schema.STATISTICS WHERE TABLE_SCHEMA = '{_name}' AND INDEX_NAME = 'ix_note'")));
    }

    [ServerFact]
    public async Task SyncMatchesRowsByKeyADryRunChangesNothingAndKeylessTablesAreSkipped()
    {
        // log has no primary key, so sync cannot match its rows.
        var vm = await DatabaseServerAsync("CREATE TABLE customer (id INTEGER PRIMARY KEY, name TEXT); CREATE TABLE log (msg TEXT); INSERT INTO customer VALUES (1, 'ann'), (2, 'bob')");
        // The first run copies both tables. After that, one update, one delete and one insert
        // locally give sync one change of each kind.
        vm.IsSync = true;
        vm.SyncDelete = true;
        _dialogs.Answer(true);
        await Run(vm.RunCommand);
        await RunAsync("UPDATE customer SET name = 'amy' WHERE id = 1; DELETE FROM customer WHERE id = 2; INSERT INTO customer VALUES (3, 'cy')");

        await Run(vm.PreviewCommand);
        // The preview reports its counts while the server still holds ann,bob.
        Assert.Equal(string.Format(Strings.DbServerPreviewSummary, 1, 1, 1, 1), vm.Summary);
        Assert.Equal("ann,bob", Scalar(ServerEngine.MySql, MariaDatabase, "SELECT GROUP_CONCAT(name ORDER BY id) FROM customer"));
        Assert.Equal(Strings.DbServerSkipNoKey, vm.Outcomes.Single(o => o.Table == "log").Note);

        await Run(vm.RunCommand);
        Assert.Equal(string.Format(Strings.DbServerSyncSummary, 1, 1, 1, 1), vm.Summary);
        // The real run replaces ann with amy, deletes bob because SyncDelete is on and adds cy.
        Assert.Equal("amy,cy", Scalar(ServerEngine.MySql, MariaDatabase, "SELECT GROUP_CONCAT(name ORDER BY id) FROM customer"));
    }

    public override void Dispose()
    {
        // Uses the server-level string rather than MariaDatabase, whose database is the one being
        // dropped.
        if (_dropDatabase) Scalar(ServerEngine.MySql, Maria!, "DROP DATABASE IF EXISTS " + _name);
        base.Dispose();
    }
}
