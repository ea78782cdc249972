/*
 * Drives MainWindowViewModel's commands against real database files in the test folder.
 * FakeDialogs supplies the answers to file pickers, prompts and confirmations in the order the
 * command asks for them. The tests then read the view model's state and what FakeDialogs recorded:
 * messages, shown SQL and clipboard text. CreateAsync and CreateShopAsync are the shared setup:
 * the first makes and opens a new database, and the second adds one object of each kind.
 */
using Avalonia.Headless.XUnit;
using TalleLin.Studio.Services;
using TalleLin.Studio.ViewModels;
using Xunit;

namespace TalleLin.Studio.Tests;

/// <summary>The main window's jobs through MainWindowViewModel, with the prompts answered by FakeDialogs.</summary>
public sealed class MainWindowViewModelTests : StudioTest
{
    readonly FakeDialogs _dialogs = new();
    readonly MainWindowViewModel _vm;

    public MainWindowViewModelTests() => _vm = new MainWindowViewModel(_dialogs, new StudioSettings { CheckForUpdates = false });

    /// <summary>
    /// The view model, which holds the open Database, is disposed before the base class's cleanup
    /// runs.
    /// </summary>
    public override void Dispose()
    {
        _vm.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Searches the flattened explorer tree, so nested nodes such as indexes and columns are found
    /// as well as roots. The first node with the text wins.
    /// </summary>
    ExplorerNode Node(string text) => All(_vm.Explorer).First(n => n.Text == text);

    /// <summary>
    /// The answer is taken by the new-database dialog; a null password creates an unencrypted file.
    /// </summary>
    async Task CreateAsync(string name, string? password = null)
    {
        _dialogs.Answer(new NewDatabaseRequest(PathOf(name), password));
        await _vm.NewDatabaseCommand.ExecuteAsync(null);
    }

    [AvaloniaTheory]
    [InlineData(null)]
    [InlineData("secret")]
    public async Task NewDatabaseOpensItWithATabAndPutsItFirstInTheRecentList(string? password)
    {
        await CreateAsync("shop.tallelin", password);

        Assert.True(_vm.IsOpen);
        Assert.Equal(password is not null, _vm.IsEncrypted);
        Assert.Single(_vm.Tabs);
        Assert.Equal(PathOf("shop.tallelin"), _vm.RecentFiles[0]);
        Assert.Contains("shop.tallelin", _vm.Title);
    }

    [AvaloniaTheory]
    [InlineData("secret", true)]
    [InlineData("wrong", false)]
    public async Task OpeningAnEncryptedFileAsksItsPasswordAndRefusesAWrongOne(string typed, bool opens)
    {
        StudioDatabase.Create(PathOf("locked.tallelin"), "secret").Dispose();

        // The file picker takes the path and the password prompt takes the typed text. A wrong
        // password shows one message and leaves nothing open.
        _dialogs.Answer(PathOf("locked.tallelin"), typed);
        await _vm.OpenDatabaseCommand.ExecuteAsync(null);

        Assert.Equal(opens, _vm.IsOpen);
        Assert.Equal(opens ? 0 : 1, _dialogs.Messages.Count);
    }

    [AvaloniaFact]
    public async Task InMemoryStaysOffTheRecentListAndARecentFileReopens()
    {
        StudioDatabase.Create(PathOf("recent.tallelin"), null).Dispose();
        await _vm.OpenRecentCommand.ExecuteAsync(PathOf("recent.tallelin"));
        // The in-memory database replaces the file-backed one but is not added, so the recent list
        // still holds just the one file.
        _vm.OpenMemoryCommand.Execute(null);

        Assert.True(_vm.Database!.IsMemory);
        Assert.Equal([PathOf("recent.tallelin")], _vm.RecentFiles);
    }

    [AvaloniaTheory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task CloseAsksBeforeDroppingTypedText(bool discard)
    {
        await CreateAsync("close.tallelin");
        _vm.SelectedTab!.Text = "SELECT 1;";

        // The answer goes to the discard confirmation: true closes the database and its tab, false
        // keeps both.
        _dialogs.Answer(discard);
        await _vm.CloseDatabaseCommand.ExecuteAsync(null);

        Assert.Equal(!discard, _vm.IsOpen);
        Assert.Equal(discard ? 0 : 1, _vm.Tabs.Count);
    }

    async Task CreateShopAsync()
    {
        await CreateAsync("explorer.tallelin");
        _vm.Database!.Execute("CREATE TABLE customers (id INTEGER PRIMARY KEY, name TEXT NOT NULL);"
            + "CREATE TABLE orders (id INTEGER PRIMARY KEY, customer_id INTEGER REFERENCES customers (id));"
            + "CREATE INDEX ix_orders_customer ON orders (customer_id);"
            + "CREATE VIEW big_orders AS SELECT id FROM orders;"
            + "CREATE TRIGGER orders_ai AFTER INSERT ON orders BEGIN SELECT 1; END;"
            + "CREATE TABLE notes (id INTEGER PRIMARY KEY, body TEXT);");
        // The SQL went straight to Database, so the explorer is rebuilt by hand before the tests
        // look at it.
        _vm.RefreshExplorer();
    }

    [AvaloniaFact]
    public async Task ExplorerShowsTablesViewsTriggersIndexesColumnsAndForeignKeys()
    {
        await CreateShopAsync();

        var orders = Node("orders");
        Assert.Equal(ExplorerNodeKind.Table, orders.Kind);
        Assert.Contains(All(orders.Children), n => n.Kind == ExplorerNodeKind.Column && n.Text == "customer_id");
        Assert.Contains(All(orders.Children), n => n.Kind == ExplorerNodeKind.Index && n.Text == "ix_orders_customer");
        Assert.Contains(All(orders.Children), n => n.Kind == ExplorerNodeKind.ForeignKey && n.Text == "customer_id → customers");
        Assert.Contains(All(orders.Children), n => n.Kind == ExplorerNodeKind.Trigger && n.Text == "orders_ai");
        Assert.Equal(ExplorerNodeKind.View, Node("big_orders").Kind);
        Assert.Equal("(TEXT, NOT NULL)", All(Node("customers").Children).First(n => n.Text == "name").Detail);
    }

    [AvaloniaFact]
    public async Task ContextMenuActionsWorkOnTheSelectedNode()
    {
        await CreateShopAsync();

        _vm.SelectedNode = Node("orders");
        await _vm.SelectTopCommand.ExecuteAsync(null);
        Assert.Single(_vm.SelectedTab!.Results);
        // Scripting a table also scripts its index and trigger, so both CREATE statements land in
        // the tab.
        _vm.ScriptCreateCommand.Execute(null);
        Assert.Contains("CREATE INDEX", _vm.SelectedTab!.Text);
        Assert.Contains("CREATE TRIGGER", _vm.SelectedTab.Text);
        await _vm.CopyNameCommand.ExecuteAsync(null);
        Assert.Equal(_vm.SelectedNode.Table!.QualifiedName, _dialogs.Clipboard);

        _vm.SelectedNode = Node("ix_orders_customer");
        _dialogs.Answer(true);
        await _vm.RebuildIndexCommand.ExecuteAsync(null);

        _vm.SelectedNode = Node("notes");
        // The first answer is the new name and the second confirms the ALTER that is shown, which
        // the last entry of _dialogs.Sql records.
        _dialogs.Answer("memo", true);
        await _vm.RenameTableCommand.ExecuteAsync(null);
        Assert.Contains("ALTER TABLE", _dialogs.Sql[^1]);

        _vm.SelectedNode = Node("memo");
        _dialogs.Answer(true);
        await _vm.DropTableCommand.ExecuteAsync(null);

        // The whole chain raised no messages, and the renamed table was then dropped, so neither
        // name is left.
        Assert.Empty(_dialogs.Messages);
        Assert.DoesNotContain(All(_vm.Explorer), n => n.Text is "memo" or "notes");
    }

    [AvaloniaFact]
    public async Task RenameShowsTheAlterAndWritesNothingWhenRefused()
    {
        await CreateShopAsync();
        _vm.SelectedNode = Node("notes");

        _dialogs.Answer("memo", false);
        await _vm.RenameTableCommand.ExecuteAsync(null);

        // Refusing the shown ALTER leaves the table under its old name.
        Assert.Equal(ExplorerNodeKind.Table, Node("notes").Kind);
    }

    [AvaloniaFact]
    public async Task AttachAddsARootAndDetachRemovesIt()
    {
        StudioDatabase.Create(PathOf("archive.tallelin"), null).Dispose();
        await CreateAsync("main.tallelin");

        // The answers are the path of the file to attach and its alias. The attached database
        // becomes a second root in the explorer.
        _dialogs.Answer(PathOf("archive.tallelin"), "arch");
        await _vm.AttachCommand.ExecuteAsync(null);
        Assert.Equal(2, _vm.Explorer.Count);

        _vm.SelectedNode = _vm.Explorer.Single(n => n.Alias == "arch");
        await _vm.DetachCommand.ExecuteAsync(null);
        Assert.Single(_vm.Explorer);
    }

    [AvaloniaFact]
    public async Task ProjectReopensItsDatabaseAttachmentsAndTabs()
    {
        StudioDatabase.Create(PathOf("archive.tallelin"), null).Dispose();
        await CreateAsync("project.tallelin");
        _dialogs.Answer(PathOf("archive.tallelin"), "arch");
        await _vm.AttachCommand.ExecuteAsync(null);
        _vm.SelectedTab!.Text = "SELECT 42;";
        _dialogs.Answer(PathOf("work" + StudioProject.Extension));
        await _vm.SaveProjectCommand.ExecuteAsync(null);

        // A second view model with its own FakeDialogs reads the saved project back. The database,
        // the attachment and the tab text must all be restored.
        using var reopened = new MainWindowViewModel(new FakeDialogs().Answer(PathOf("work" + StudioProject.Extension)), new StudioSettings());
        await reopened.OpenProjectCommand.ExecuteAsync(null);

        Assert.Equal(PathOf("project.tallelin"), reopened.Database!.Path);
        Assert.Equal(2, reopened.Explorer.Count);
        Assert.Contains(reopened.Tabs, t => t.Text == "SELECT 42;");
    }

    [AvaloniaFact]
    public async Task SqlFilesSaveOpenCloseAndRunInTabs()
    {
        _vm.OpenMemoryCommand.Execute(null);
        _vm.SelectedTab!.Text = "CREATE TABLE from_script (x INTEGER);";
        _dialogs.Answer(PathOf("script.sql"));
        await _vm.SaveSqlFileCommand.ExecuteAsync(null);
        Assert.Equal("script.sql", _vm.SelectedTab.Title);

        _dialogs.Answer(PathOf("script.sql"));
        await _vm.OpenSqlFileCommand.ExecuteAsync(null);
        // Opening the saved file adds a second tab with the same text and selects it, so CloseTab
        // then closes that tab.
        Assert.Equal(2, _vm.Tabs.Count);
        Assert.Equal(_vm.Tabs[0].Text, _vm.SelectedTab!.Text);
        await _vm.CloseTabCommand.ExecuteAsync(null);
        Assert.Single(_vm.Tabs);

        _dialogs.Answer(PathOf("script.sql"));
        // RunScript executes the chosen file against the open database; the table appearing in the
        // explorer shows that it ran.
        await _vm.RunScriptCommand.ExecuteAsync(null);
        Assert.Equal(ExplorerNodeKind.Table, Node("from_script").Kind);
    }

    [AvaloniaTheory]
    [InlineData("es", true)]
    [InlineData("en", false)]
    public async Task LanguageIsSavedCheckedAndAsksToRestartWhenItChanges(string key, bool restarts)
    {
        // The UI culture is pinned to English, so choosing "es" is a change and "en" is not. The
        // queued true answers a confirmation if one is asked, and RestartRequested fires only on a
        // change.
        System.Globalization.CultureInfo.CurrentUICulture = new("en");
        var restarted = false;
        _vm.RestartRequested += (_, _) => restarted = true;

        _dialogs.Answer(true);
        await _vm.SetLanguageCommand.ExecuteAsync(key);

        Assert.Equal(key, _vm.Settings.Language);
        Assert.True(_vm.Languages.Single(l => l.Key == key).IsChecked);
        Assert.Equal(restarts, restarted);
    }
}
