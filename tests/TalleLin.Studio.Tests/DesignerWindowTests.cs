using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using TalleLin.Data;
using TalleLin.Studio.Resources;
using TalleLin.Studio.Services;
using TalleLin.Studio.ViewModels;
using TalleLin.Studio.Views;
using Xunit;

namespace TalleLin.Studio.Tests;

/// <summary>
/// The designer, maintenance and security jobs from the main window's commands: designers in their real windows
/// over the main window, file and password prompts answered by FakeDialogs.
/// </summary>
public sealed class DesignerWindowTests : StudioTest
{
    /// <summary>
    /// Two tables joined by orders.customer_id referencing customers (id). There are three
    /// customers, two of them in Lima, and three orders, two belonging to Ana. Later asserts count
    /// on these rows: one suggested join, two distinct Lima names, three imported rows.
    /// </summary>
    const string Shop = "CREATE TABLE customers (id INTEGER PRIMARY KEY, name TEXT NOT NULL, city TEXT);"
        + "CREATE TABLE orders (id INTEGER PRIMARY KEY, customer_id INTEGER REFERENCES customers (id), total DECIMAL(10,2));"
        + "INSERT INTO customers (name, city) VALUES ('Ana', 'Lima'), ('Bob', 'Quito'), ('Cid', 'Lima');"
        + "INSERT INTO orders (customer_id, total) VALUES (1, 10.5), (1, 20), (2, 7);";

    /// <summary>
    /// Used by tests that build the view model over FakeDialogs; each test queues its own answers
    /// before the commands that prompt.
    /// </summary>
    readonly FakeDialogs _dialogs = new();
    /// <summary>
    /// Assigned by OpenAsync or by the test itself. Dispose calls it without a null check, so every
    /// test must set it.
    /// </summary>
    MainWindowViewModel _vm = null!;
    /// <summary>
    /// Set only by OpenAsync(window: true); Show dereferences it, so Show works only after that
    /// call.
    /// </summary>
    Window? _main;

    public override void Dispose()
    {
        // The view model goes first, before base.Dispose deletes the folder that holds the
        // database it opened.
        _vm.Dispose();
        base.Dispose();
    }

    /// <summary>The shop database opened by the main window's view model, over a real main window or FakeDialogs.</summary>
    async Task<MainWindowViewModel> OpenAsync(bool window = false)
    {
        // The file is created, filled and disposed before the view model opens the same path.
        using (var db = StudioDatabase.Create(PathOf("shop.tallelin"), null))
            db.Execute(Shop);
        if (window)
            (_main, _vm) = MainWindowTests.Open();
        else
            _vm = new MainWindowViewModel(_dialogs, new StudioSettings { CheckForUpdates = false });
        // The path is passed as the command parameter, so opening consumes no queued dialog
        // answer.
        await _vm.OpenRecentCommand.ExecuteAsync(PathOf("shop.tallelin"));
        return _vm;
    }

    (TWindow Window, TViewModel Vm, Task Shown) Show<TWindow, TViewModel>(IAsyncRelayCommand command) where TWindow : Window
    {
        // Not awaited here: the task stays pending while the designer window is open and completes
        // only after the window closes.
        var shown = command.ExecuteAsync(null);
        // Pumps the UI queue so the command gets as far as opening its window before the owned
        // windows are read.
        Dispatcher.UIThread.RunJobs();
        // The newest owned window; IsType fails the test if the command opened a different kind of
        // window.
        var window = Assert.IsType<TWindow>(_main!.OwnedWindows[^1]);
        return (window, (TViewModel)window.DataContext!, shown);
    }

    /// <summary>
    /// First match in pre-order, so a table node is found before any child with the same text.
    /// </summary>
    ExplorerNode Node(string text) => All(_vm.Explorer).First(n => n.Text == text);

    /// <summary>
    /// Hides StudioTest.Table, which reads the base class's main.tallelin; this version reads the
    /// shop database the view model has open.
    /// </summary>
    new SchemaTable Table(string name) => _vm.Database!.LoadSchema().AllTables.Single(t => t.Name == name);

    /// <summary>
    /// The &amp;&amp; checks bind tighter than ||, so each side tests one control type for an exact
    /// text match anywhere in the visual tree.
    /// </summary>
    static bool Shows(Visual window, string? text) => window.GetVisualDescendants()
        .Any(v => v is TextBox box && box.Text == text || v is TextBlock block && block.Text == text);

    [AvaloniaFact]
    public async Task TableDesignerCreatesATableWithKeysAndIndexThenAltersItInOneTransaction()
    {
        var vm = await OpenAsync(window: true);
        var (window, designer, shown) = Show<TableDesignerWindow, TableDesignerViewModel>(vm.NewTableCommand);
        designer.TableName = "items";
        designer.AddColumn();
        // The designer already holds an id column, since the created table ends with id before
        // customer_id; AddColumn makes the new column the selected one.
        designer.SelectedColumn!.Name = "customer_id";
        designer.SelectedColumn.Type = "INTEGER";
        designer.AddForeignKey();
        // Only the referenced column is set. The referenced table defaults to customers, one of
        // the two tables offered in the combo box (customers and orders).
        designer.SelectedForeignKey!.ReferencedColumns = "id";
        designer.AddIndex();
        // Selects the second tab before checking that the window shows the preview text.
        window.GetVisualDescendants().OfType<TabControl>().First().SelectedIndex = 1;
        Dispatcher.UIThread.RunJobs();

        Assert.Contains("FOREIGN KEY (\"customer_id\") REFERENCES \"customers\" (\"id\")", designer.Preview);
        Assert.Contains("CREATE INDEX", designer.Preview);
        Assert.True(Shows(window, designer.Preview));
        Assert.Contains(window.GetVisualDescendants().OfType<ComboBox>(), c => c.ItemCount == 2 && (string?)c.SelectedItem == "customers");
        // Apply runs synchronously and closes the window, which completes the task returned by
        // Show.
        designer.ApplyCommand.Execute(null);
        await shown;
        Assert.Equal("customers", Table("items").ForeignKeys.Single().Table);
        Assert.Contains(Table("items").Indexes, i => i.Origin == "c");

        vm.SelectedNode = Node("items");
        (_, designer, shown) = Show<TableDesignerWindow, TableDesignerViewModel>(vm.DesignTableCommand);
        // Columns[1] is customer_id, after id.
        designer.Design.Columns[1].Name = "client_id";
        designer.AddColumn();
        // A clashing new column fails the apply, and the rename before it is rolled back with it.
        designer.SelectedColumn!.Name = "id";
        designer.ApplyCommand.Execute(null);
        // The failed apply leaves the window open with Error set, so the same designer is
        // corrected and applied again.
        Assert.NotNull(designer.Error);
        Assert.Equal(["id", "customer_id"], Table("items").Columns.Select(c => c.Name));
        designer.SelectedColumn.Name = "note";
        designer.ApplyCommand.Execute(null);
        await shown;
        Assert.Equal(["id", "client_id", "note"], Table("items").Columns.Select(c => c.Name));
    }

    /// <summary>
    /// Presses on the list item of the named source and releases over the diagram at x, with both
    /// points converted into window coordinates. A short move comes first, then a move to the
    /// target, and RunJobs lets the drop be handled.
    /// </summary>
    static void Drag(Window window, string source, double x)
    {
        var item = window.GetVisualDescendants().OfType<ListBoxItem>().Single(i => i.DataContext is DesignSource s && s.Name == source);
        var from = item.TranslatePoint(new Point(20, 8), window)!.Value;
        var to = window.FindControl<ScrollViewer>("DiagramScroller")!.TranslatePoint(new Point(x, 60), window)!.Value;
        window.MouseDown(from, MouseButton.Left);
        window.MouseMove(from + new Point(12, 12));
        window.MouseMove(to);
        window.MouseUp(to, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task ViewDesignerSavesAViewOfTwoDraggedTablesThatReopensInTheDesigner()
    {
        var vm = await OpenAsync(window: true);
        var (window, designer, shown) = Show<ViewDesignerWindow, ViewDesignerViewModel>(vm.NewViewCommand);
        // customers lands at x 40 and orders at x 400 in the diagram.
        Drag(window, "customers", 40);
        Drag(window, "orders", 400);
        // The foreign key suggests the join; all rows of customers makes it a right join.
        designer.SelectedJoin = Assert.Single(designer.Design.Joins);
        designer.JoinIsRight = true;
        // Outputs follow this order: name, city, total. Outputs[1] is city, which is why the
        // reopened SQL filters customers.city.
        foreach (var column in designer.Design.Tables.SelectMany(t => t.Columns).Where(c => c.Name is "name" or "city" or "total"))
            column.IsSelected = true;
        designer.Design.Outputs[1].Filter = "= 'Lima'";
        designer.Distinct = true;
        designer.LimitText = "10";
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(2, designer.Design.Tables.Count);
        // The last radio button reflects JoinIsRight.
        Assert.True(window.GetVisualDescendants().OfType<RadioButton>().Last().IsChecked);
        // Clicks the remove button of the last output row, total, leaving name and city as the
        // reopened view shows.
        var remove = window.GetVisualDescendants().OfType<ViewDesignerOutputRow>().Last().GetVisualDescendants().OfType<Button>().Single(b => b.Classes.Contains("tool"));
        remove.Command!.Execute(remove.CommandParameter);

        designer.RunPreviewCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        // Lima customers are Ana (two orders) and Cid (none). With total removed and Distinct on,
        // Ana's two rows collapse, giving 2.
        Assert.Equal(2, designer.Preview!.Result.Rows.Count);
        Assert.Same(designer.Preview, window.GetVisualDescendants().OfType<ResultGrid>().Single().Result);
        designer.Sql = designer.Sql.Replace("LIMIT 10", "LIMIT 5", StringComparison.Ordinal);
        // Applying hand-edited SQL reads the new LIMIT back into LimitText.
        designer.ApplySqlCommand.Execute(null);
        Assert.Equal("5", designer.LimitText);
        designer.ViewName = "lima_customers";
        designer.SaveCommand.Execute(null);
        await shown;

        vm.SelectedNode = Node("lima_customers");
        (window, designer, shown) = Show<ViewDesignerWindow, ViewDesignerViewModel>(vm.DesignViewCommand);
        Assert.Equal(["name", "city"], designer.Design.Outputs.Select(o => o.ColumnName));
        // The right join saved from customers is read back as customers LEFT JOIN orders.
        Assert.Contains("LEFT JOIN orders", designer.Sql);
        Assert.True(designer.Distinct);
        Assert.Contains("WHERE customers.city = 'Lima'", designer.Sql);
        // An extra aliased customers and a CROSS JOIN are given; after applying, the
        // customers-to-orders join is still in the rebuilt SQL.
        designer.Sql = "SELECT orders.total FROM customers AS other CROSS JOIN customers JOIN orders ON customers.id = orders.customer_id";
        designer.ApplySqlCommand.Execute(null);
        Assert.Contains("JOIN orders ON customers.id = orders.customer_id", designer.Sql);
        designer.Sql = "SELECT SUM(total) FROM orders GROUP BY customer_id";
        // A grouped query cannot be shown in the designer, so Message reports that only the SQL
        // applies.
        designer.ApplySqlCommand.Execute(null);
        Assert.Equal(Strings.DesignerSqlOnly, designer.Message);
        // Closing without saving still completes the command's task.
        window.Close();
        await shown;
    }

    [AvaloniaFact]
    public async Task IndexDesignerSuggestsTheNameAndCreatesAUniqueIndexInTheChosenOrder()
    {
        var vm = await OpenAsync(window: true);
        vm.SelectedNode = Node("customers");
        var (window, designer, shown) = Show<IndexDesignerWindow, IndexDesignerViewModel>(vm.NewIndexCommand);
        // Columns[0] is id, so these include name and city, with city marked descending.
        designer.Columns[1].Included = true;
        designer.Columns[2].Included = true;
        designer.Columns[2].Descending = true;
        designer.SelectedColumn = designer.Columns[2];
        // Moving city up puts it before name. The suggested name follows that order:
        // ux_customers_city_name.
        designer.MoveUpCommand.Execute(null);
        designer.Unique = true;
        Dispatcher.UIThread.RunJobs();

        Assert.Equal("ux_customers_city_name", designer.IndexName);
        Assert.Contains("(\"city\" DESC, \"name\")", designer.Preview);
        Assert.True(Shows(window, designer.Preview));
        // Four checked boxes: two Included, one Descending and Unique.
        Assert.Equal(4, window.GetVisualDescendants().OfType<CheckBox>().Count(c => c.IsChecked == true));
        designer.CreateCommand.Execute(null);
        await shown;
        var index = Table("customers").Indexes.Single(i => i.Name == "ux_customers_city_name");
        Assert.True(index.IsUnique);
        Assert.Equal(["city", "name"], index.Columns);
    }

    [AvaloniaFact]
    public async Task TriggerIsWrittenFromTheTemplateAlteredAndDropped()
    {
        var vm = await OpenAsync();
        vm.SelectedNode = Node("customers");
        vm.NewTriggerCommand.Execute(null);
        // NewTriggerCommand only opens a query tab with a template; running the tab creates the
        // trigger, and RefreshExplorer makes its node findable.
        await vm.SelectedTab!.ExecuteAsync();
        vm.RefreshExplorer();
        vm.SelectedNode = Node("tr_customers_ai");
        // The alter tab's script holds a DROP TRIGGER; running it must succeed and leave one
        // trigger, which is dropped next.
        vm.AlterTriggerCommand.Execute(null);
        Assert.Contains("DROP TRIGGER", vm.SelectedTab.Text);
        await vm.SelectedTab.ExecuteAsync();
        vm.RefreshExplorer();

        vm.SelectedNode = Node("tr_customers_ai");
        // The drop asks for a confirmation, answered yes.
        _dialogs.Answer(true);
        await vm.DropTriggerCommand.ExecuteAsync(null);
        Assert.Empty(vm.Database!.LoadSchema().AllTriggers);
        // No message shown means no command reported an error.
        Assert.Empty(_dialogs.Messages);
    }

    [AvaloniaFact]
    public async Task MaintenanceWritesBackupAndDumpAndItsReportsCopyToTheClipboard()
    {
        var vm = await OpenAsync();
        // Backup takes the first path and Dump the second. The later commands ask nothing, or the
        // empty queue would throw.
        _dialogs.Answer(PathOf("backup.tallelin"), PathOf("dump.sql"));
        await vm.BackupCommand.ExecuteAsync(null);
        await vm.DumpCommand.ExecuteAsync(null);
        await vm.VacuumCommand.ExecuteAsync(null);
        await vm.CheckpointCommand.ExecuteAsync(null);
        await vm.AnalyzeCommand.ExecuteAsync(null);
        await vm.IntegrityCheckCommand.ExecuteAsync(null);
        await vm.ForeignKeyCheckCommand.ExecuteAsync(null);
        await vm.InfoCommand.ExecuteAsync(null);

        Assert.Empty(_dialogs.Messages);
        using (var backup = StudioDatabase.Open(PathOf("backup.tallelin"), null))
            Assert.Equal(2, backup.LoadSchema().AllTables.Count(t => !t.IsSystem));
        Assert.Contains("INSERT INTO \"orders\"", File.ReadAllText(PathOf("dump.sql")));
        // Only Analyze, IntegrityCheck, ForeignKeyCheck and Info open report windows; Vacuum and
        // Checkpoint add none.
        var reports = _dialogs.Windows.Cast<ReportViewModel>().ToList();
        Assert.Equal([Strings.StatisticsTitle, Strings.IntegrityTitle, Strings.ForeignKeyCheckTitle, Strings.InfoTitle], reports.Select(r => r.Title));
        Assert.Equal("ok", reports[1].Rows.Single().Value);
        Assert.Equal(Strings.ForeignKeyCheckOk, reports[2].Rows.Single().Value);

        var window = new ReportWindow { DataContext = reports[3] };
        window.Show();
        // The first button copies the report. The clipboard text has one property and value per
        // line, separated by a tab.
        window.GetVisualDescendants().OfType<Button>().First().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.True(Shows(window, Strings.InfoProperty));
        Assert.StartsWith(Strings.InfoEncrypted + "\t" + Strings.No + Environment.NewLine, await window.Clipboard!.GetTextAsync());
        window.Close();
    }

    [AvaloniaFact]
    public async Task PragmasSetForeignKeysNowAndSynchronousAndCacheForTheNextOpen()
    {
        var vm = await OpenAsync(window: true);
        var (window, pragmas, shown) = Show<PragmasWindow, PragmasViewModel>(vm.PragmasCommand);
        var foreignKeys = vm.Database!.ForeignKeysEnabled;
        // Foreign keys are flipped on the open database at once. The Open values take effect at
        // the next open.
        pragmas.ForeignKeys = !foreignKeys;
        pragmas.OpenSynchronous = "NORMAL";
        pragmas.OpenCacheSize = "4000";
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(pragmas.Values.Count, window.GetVisualDescendants().OfType<ListBox>().Single().ItemCount);
        Assert.True(Shows(window, "4000") && Shows(window, "NORMAL"));

        pragmas.SaveCommand.Execute(null);
        await shown;
        Assert.Equal(!foreignKeys, vm.Database.ForeignKeysEnabled);
        Assert.Equal(Strings.PragmasSavedReopen, vm.Status);
        await vm.CloseDatabaseCommand.ExecuteAsync(null);
        await vm.OpenRecentCommand.ExecuteAsync(PathOf("shop.tallelin"));
        Assert.Contains(("synchronous", "NORMAL"), vm.Database!.Pragmas());
        Assert.Contains(("cache_size", "4000"), vm.Database.Pragmas());
    }

    [AvaloniaFact]
    public async Task PasswordIsChangedThenRemovedAndAnEncryptedCopyTakesItsOwn()
    {
        _vm = new MainWindowViewModel(_dialogs, new StudioSettings { CheckForUpdates = false });
        var locked = PathOf("locked.tallelin");
        // Consumed in order: the new database with password old, then new for the first change.
        // Next come the copy's path and its password copy, and finally an empty password for the
        // second change, which removes encryption.
        _dialogs.Answer(new NewDatabaseRequest(locked, "old"), "new", PathOf("copy.tallelin"), "copy", "");
        await _vm.NewDatabaseCommand.ExecuteAsync(null);
        await _vm.ChangePasswordCommand.ExecuteAsync(null);
        await _vm.EncryptedCopyCommand.ExecuteAsync(null);
        Assert.True(_vm.IsEncrypted);
        await _vm.CloseDatabaseCommand.ExecuteAsync(null);
        Assert.ThrowsAny<TalleLinException>(() => StudioDatabase.Open(locked, "old"));
        StudioDatabase.Open(locked, "new").Dispose();

        // The password is passed directly, so no queued answer is used.
        await _vm.OpenPathAsync(locked, "new");
        await _vm.ChangePasswordCommand.ExecuteAsync(null);
        Assert.False(_vm.IsEncrypted);
        await _vm.CloseDatabaseCommand.ExecuteAsync(null);
        // After the empty password the file opens without a key, while the copy keeps its own
        // password.
        StudioDatabase.Open(locked, null).Dispose();
        StudioDatabase.Open(PathOf("copy.tallelin"), "copy").Dispose();
        Assert.Throws<KeyRequiredException>(() => StudioDatabase.Open(PathOf("copy.tallelin"), null));
    }

    [AvaloniaTheory]
    [InlineData("csv")]
    [InlineData("json")]
    [InlineData("xlsx")]
    public async Task TableExportedFromTheExplorerImportsBackIntoANewTable(string extension)
    {
        var vm = await OpenAsync();
        vm.SelectedNode = Node("customers");
        // The same path is the export's save target and the import's source. The third answer
        // names the new table.
        _dialogs.Answer(PathOf("customers." + extension), PathOf("customers." + extension), "imported");
        await vm.ExportTableCommand.ExecuteAsync(null);
        await vm.ImportCommand.ExecuteAsync(null);

        Assert.Empty(_dialogs.Messages);
        // 3 is the customers row count carried through the file.
        Assert.Equal(string.Format(Strings.ImportDoneCreated, 3, "imported"), vm.Status);
        using var command = vm.Database!.Connection.CreateCommand();
        command.CommandText = "SELECT name FROM imported WHERE city = 'Lima'";
        using var reader = command.ExecuteReader();
        // Exactly two Lima rows come back, Ana read first.
        Assert.True(reader.Read() && reader.GetString(0) == "Ana" && reader.Read() && !reader.Read());
    }
}
