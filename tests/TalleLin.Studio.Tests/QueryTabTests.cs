/*
 * Runs the query tab against a small shop database in a temporary folder. RunAsync types SQL into
 * the selected tab and executes it, and the tests then work through the editor, the result grid
 * and the dialogs opened from a result. Views are shown in headless windows and driven by key
 * presses, clicks and text. Dialogs opened through the view model are read back from
 * FakeDialogs.Windows as their view models.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using TalleLin.Studio.Resources;
using TalleLin.Studio.Services;
using TalleLin.Studio.ViewModels;
using TalleLin.Studio.Views;
using Xunit;

namespace TalleLin.Studio.Tests;

/// <summary>The query tab's jobs on a small shop database, through its view models and, where the job lives there, its views.</summary>
public sealed class QueryTabTests : IDisposable
{
    readonly FakeDialogs _dialogs = new();
    readonly MainWindowViewModel _vm;
    /// <summary>
    /// Each test gets its own folder, which Dispose deletes with everything in it.
    /// </summary>
    readonly string _folder = Directory.CreateTempSubdirectory("tallelin-studio-query-").FullName;

    public QueryTabTests() => _vm = new MainWindowViewModel(_dialogs, new StudioSettings { CheckForUpdates = false });

    public void Dispose()
    {
        // The view model is disposed first so the database file is closed before its folder is
        // deleted.
        _vm.Dispose();
        Directory.Delete(_folder, true);
    }

    QueryTabViewModel Tab => _vm.SelectedTab!;

    async Task OpenAsync()
    {
        var path = Path.Combine(_folder, "shop.tallelin");
        StudioDatabase.Create(path, null).Dispose();
        await _vm.OpenPathAsync(path);
        // Customer 1 has JSON in info and customer 2 has an 8-byte photo; the cell editor test
        // reads both. Orders 1 to 5 are pear, apple, plum, fig and kiwi, in that rowid order.
        _vm.Database!.Execute("""
            CREATE TABLE customers (id INTEGER PRIMARY KEY, name TEXT NOT NULL, info TEXT, photo BLOB);
            CREATE TABLE orders (id INTEGER PRIMARY KEY, customer_id INTEGER REFERENCES customers(id), product TEXT, qty INTEGER);
            INSERT INTO customers VALUES (1, 'Ana', '{"vip":[1,2]}', NULL), (2, 'Bruno', NULL, X'89504E470D0A1A0A');
            INSERT INTO orders VALUES (1, 1, 'pear', 3), (2, 2, 'apple', 10), (3, 2, 'plum', 2), (4, 1, 'fig', 7), (5, 1, 'kiwi', 5);
            """);
        _vm.RefreshExplorer();
    }

    async Task<ResultViewModel> RunAsync(string sql, string? editTable = null)
    {
        // EditTable is set to the schema table that grid edits are written to, or cleared when
        // none is named. The method returns the first result, which is null when the SQL produced
        // none.
        Tab.EditTable = editTable is null ? null : _vm.Schema!.AllTables.Single(t => t.Name == editTable);
        Tab.Text = sql;
        await Tab.ExecuteCommand.ExecuteAsync(null);
        return Tab.Results.FirstOrDefault()!;
    }

    /// <summary>
    /// A control is wrapped in a 1000 by 700 window so it is laid out at a usable size; a window is
    /// shown as it is.
    /// </summary>
    static T Show<T>(T content) where T : Control
    {
        (content as Window ?? new Window { Content = content, Width = 1000, Height = 700 }).Show();
        Dispatcher.UIThread.RunJobs();
        return content;
    }

    /// <summary>
    /// The grid's ItemsSource holds the rows as displayed, after the grid's filters and sorting.
    /// </summary>
    static IList<ResultGrid.GridRow> Rows(ResultGrid grid) =>
        (IList<ResultGrid.GridRow>)grid.FindControl<DataGrid>("Grid")!.ItemsSource;

    static void Click(Control button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task RunShowsResultsMessagesTheErrorLineRunsTheCaretStatementAndCancels()
    {
        await OpenAsync();
        Tab.Text = "SELECT product FROM orders;\nSELECT 2 AS two;";
        await Tab.ExecuteCommand.ExecuteAsync(null);

        Assert.Equal([5, 1], Tab.Results.Select(r => r.Result.Rows.Count));
        // Only the part of the localized elapsed-time message before its first placeholder is
        // compared, since the time varies.
        Assert.StartsWith(Strings.MessageElapsed.Split('{')[0], Tab.Messages[^1].Text);
        Tab.SelectionStart = Tab.Text.IndexOf("two", StringComparison.Ordinal);
        // With the caret inside the second statement, only that statement runs, which leaves one
        // result.
        await Tab.ExecuteCurrentLineCommand.ExecuteAsync(null);
        Assert.Equal("two", Assert.Single(Tab.Results).Result.Columns[0]);

        await RunAsync("SELECT 1;\n\nSELEC 3;");
        var error = Assert.Single(Tab.Messages, m => m.IsError);
        Assert.Equal(3, error.Line);
        QueryMessage? jumped = null;
        Tab.NavigateRequested += (_, m) => jumped = m;
        Tab.NavigateToCommand.Execute(error);
        Assert.Same(error, jumped);

        // The recursive count runs long enough that cancelling after 300 ms catches it mid-run.
        Tab.Text = "WITH RECURSIVE n(x) AS (SELECT 1 UNION ALL SELECT x + 1 FROM n WHERE x < 5000000) SELECT COUNT(*) FROM n;";
        var endless = Tab.ExecuteCommand.ExecuteAsync(null);
        await Task.Delay(300);
        Tab.CancelCommand.Execute(null);
        await endless;
        Assert.Contains(Tab.Messages, m => m.Text == Strings.MessageCancelled);
    }

    [AvaloniaFact]
    public async Task EditorExplainsFindsAndReplacesCompletesAliasColumnsAndExpandsSnippets()
    {
        await OpenAsync();
        var view = Show(new QueryTabView { DataContext = Tab });
        var editor = view.FindControl<TextEditor>("Editor")!;
        editor.Text = "SELECT qty FROM orders WHERE qty > 2";

        Tab.ExplainCommand.Execute(null);
        Assert.NotEmpty(Tab.Plan!);
        // Explain fills Plan and switches the tab's output pane to the plan.
        Assert.Equal(QueryTabViewModel.PlanOutput, Tab.SelectedOutputIndex);

        Tab.ReplaceCommand.Execute(null);
        view.FindControl<TextBox>("FindText")!.Text = "qty";
        view.FindControl<TextBox>("ReplaceText")!.Text = "amount";
        Click(view.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, Strings.ReplaceAll)));
        Assert.Equal("SELECT amount FROM orders WHERE amount > 2", Tab.Text);

        // Offset 9 is just after "o.", and the alias resolves to orders, so the items are its
        // columns in table order. Offset 14 with the prefix "cu" offers table names such as
        // customers.
        var items = SqlCompletion.Items(_vm.Schema, new TextDocument("SELECT o. FROM orders AS o"), 9, "");
        Assert.Equal(["id", "customer_id", "product", "qty"], items.Select(i => i.Text));
        Assert.Contains(SqlCompletion.Items(_vm.Schema, new TextDocument("SELECT * FROM cu"), 14, "cu"), i => i.Text == "customers");

        editor.Text = "sel";
        editor.CaretOffset = 3;
        // Focus lets the Tab press below reach the editor, which expands the shortcut "sel" before
        // the caret into the snippet's SQL.
        editor.TextArea.Focus();
        ((Window)view.GetVisualRoot()!).KeyPress(Key.Tab, RawInputModifiers.None, PhysicalKey.Tab, null);
        Assert.Equal(_vm.Snippets.FindByShortcut("sel")!.Sql, editor.Text);
    }

    [AvaloniaFact]
    public async Task GridShowsTheViewOrderFiltersSortsAndFlagsATruncatedResult()
    {
        await OpenAsync();
        // Four of the five order rows are kept, so the Truncated notice shows and kiwi never
        // reaches the grid.
        _vm.Settings.MaxGridRows = 4;
        var grid = Show(new ResultGrid { Result = await RunAsync("SELECT product, qty FROM orders") });

        Assert.True(grid.FindControl<TextBlock>("Truncated")!.IsVisible);
        var filters = grid.GetVisualDescendants().OfType<TextBox>().ToList();
        filters[0].Text = "p";
        Dispatcher.UIThread.RunJobs();
        // The first column's filter box keeps the rows whose product contains "p", which drops
        // fig.
        Assert.Equal(["pear", "apple", "plum"], Rows(grid).Select(r => r[0]));

        var header = grid.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "qty");
        var window = (Window)grid.GetVisualRoot()!;
        var point = header.TranslatePoint(new Point(4, 4), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        // Clicking the qty header sorts the filtered rows by qty ascending: plum 2, pear 3, apple
        // 10.
        Assert.Equal(["plum", "pear", "apple"], Rows(grid).Select(r => r[0]));
    }

    [AvaloniaFact]
    public async Task GridEditsAddsAndDeletesRowsShowsTheSqlSavesAndDiscards()
    {
        await OpenAsync();
        var grid = Show(new ResultGrid { Result = await RunAsync("SELECT rowid, * FROM orders", "orders") });
        var data = grid.FindControl<DataGrid>("Grid")!;

        // Typed key by key: "-" alone does not parse, and must not undo what is being typed.
        data.SelectedItem = Rows(grid)[0];
        // Column 4 is qty, since the columns are rowid, id, customer_id, product and qty.
        data.CurrentColumn = data.Columns[4];
        data.BeginEdit();
        var window = (Window)grid.GetVisualRoot()!;
        window.KeyPress(Key.A, RawInputModifiers.Control, PhysicalKey.A, "a");
        foreach (var key in "-30") window.KeyTextInput(key.ToString());
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        // "many" is not an integer, so the error text shows, and the save below leaves apple at
        // 10.
        Rows(grid)[1][4] = "many";
        Assert.True(grid.FindControl<TextBlock>("ErrorText")!.IsVisible);
        data.SelectedItem = Rows(grid)[2];
        data.CurrentColumn = data.Columns[3];
        Click(grid.FindControl<Button>("DeleteButton")!);
        Click(grid.FindControl<Button>("NewRowButton")!);
        // The new row is the sixth, at index 5, with only its product set, so its qty is saved as
        // null.
        Rows(grid)[5][3] = "lime";
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(grid.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "-30");
        Assert.Single(grid.GetVisualDescendants().OfType<DataGridRow>(), r => r.Classes.Contains("deleted"));
        _dialogs.Answer(true);
        await Tab.SaveChangesCommand.ExecuteAsync(null);

        // The single confirmation shows the deletion of plum first, then the qty update, then the
        // insert.
        Assert.Equal(["DELETE", "UPDATE", "INSERT"], _dialogs.Sql.Single().Split('\n').Select(s => s.Split(' ')[0]));
        Assert.Equal(new string?[][] { ["pear", "-30"], ["apple", "10"], ["fig", "7"], ["kiwi", "5"], ["lime", null] },
            _vm.Database!.Rows("SELECT product, qty FROM orders ORDER BY rowid"));

        // The grid is pointed at the tab's current result again, and Discard rolls back the edit
        // made on it.
        grid.Result = Tab.Results[0];
        Rows(grid)[0][3] = "quince";
        await Tab.DiscardChangesCommand.ExecuteAsync(null);
        Assert.Equal("pear", Tab.Results[0].Result.Rows[0][3]);
    }

    [AvaloniaFact]
    public async Task CellEditorShowsJsonHexAndImagesAndAppliesNull()
    {
        await OpenAsync();
        var result = await RunAsync("SELECT rowid, * FROM customers", "customers");

        // Column 3 is info. The JSON is shown reformatted with two-space indentation, and hex mode
        // shows the bytes of that text.
        await Tab.OpenCellEditorCommand.ExecuteAsync(new CellRef(result, 0, 3));
        var editor = Assert.IsType<CellEditorViewModel>(_dialogs.Windows[^1]);
        Assert.True(editor.IsJson);
        Assert.Equal("{\n  \"vip\": [\n    1,\n    2\n  ]\n}", editor.Text.ReplaceLineEndings("\n"));
        editor.ModeIndex = CellEditorViewModel.HexMode;
        Assert.StartsWith("7B 0A 20 20 22 76 69 70 22", editor.Text);
        editor.Text = "7B Z";
        editor.ApplyCommand.Execute(null);
        // Text that is not hex is refused with an error. SetNull followed by Apply stores null in
        // the row and marks the cell as changed in the edit session.
        Assert.Equal(Strings.CellInvalidHex, editor.Error);
        editor.SetNullCommand.Execute(null);
        editor.ApplyCommand.Execute(null);
        Assert.Null(result.Result.Rows[0][3]);
        Assert.True(result.EditSession!.IsChanged(0, 3));

        await Tab.OpenCellEditorCommand.ExecuteAsync(new CellRef(result, 1, 4));
        var image = Assert.IsType<CellEditorViewModel>(_dialogs.Windows[^1]);
        Assert.True(image.IsImage);
        Assert.Equal(8, image.ImageBytes!.Length);
    }

    [AvaloniaFact]
    public async Task ForeignKeyOpensTheParentRowAndAFilteredResultSavesAsAView()
    {
        await OpenAsync();
        var orders = await RunAsync("SELECT rowid, * FROM orders", "orders");

        // Row 1, column 2 is the customer_id of the apple order, which is 2. Following it opens
        // customer 2's row, where column 2 is name.
        await Tab.FollowForeignKeyCommand.ExecuteAsync(new CellRef(orders, 1, 2));
        Assert.Equal("Bruno", Assert.Single(Tab.Results[0].Result.Rows)[2]);

        var result = await RunAsync("SELECT product, qty FROM orders");
        // The view keeps qty above 4 and sorts by product, giving apple, fig and kiwi; the saved
        // view must return exactly those rows.
        result.View.SetFilter(1, ">4");
        result.View.ToggleSort(0);
        result.ApplyView();
        _dialogs.Answer("big_orders", true);
        await Tab.SaveAsViewCommand.ExecuteAsync(result);
        Assert.Equal(new string?[][] { ["apple", "10"], ["fig", "7"], ["kiwi", "5"] }, _vm.Database!.Rows("SELECT * FROM big_orders"));
    }

    [AvaloniaFact]
    public async Task ChartDrawsEachKindAndExportsAPng()
    {
        await OpenAsync();
        await Tab.OpenChartCommand.ExecuteAsync(await RunAsync("SELECT product, qty FROM orders"));
        var chart = Assert.IsType<ChartViewModel>(_dialogs.Windows[^1]);
        Show(new ChartWindow { DataContext = chart });

        Assert.Equal("product", chart.XColumns[chart.SelectedXIndex]);
        // By default product is the x column and, of the two columns, only qty is a y series.
        Assert.Equal([false, true], chart.YColumns.Select(c => c.IsSelected));
        foreach (var kind in new[] { ChartKind.Bar, ChartKind.Line, ChartKind.Pie })
        {
            chart.SelectedKindIndex = (int)kind;
            Assert.Equal(5, chart.Chart!.Count);
        }
        // Scatter needs a numeric x, so it reports an error until x moves to qty.
        chart.SelectedKindIndex = (int)ChartKind.Scatter;
        Assert.Equal(Strings.ChartScatterNeedsNumber, chart.Error);
        chart.SelectedXIndex = 1;
        Assert.True(chart.CanExport);

        var png = Path.Combine(_folder, "chart.png");
        _dialogs.Answer(png);
        await chart.ExportCommand.ExecuteAsync(null);
        // The exported file must start with the PNG signature bytes.
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, File.ReadAllBytes(png)[..4]);
    }

    [AvaloniaTheory]
    [InlineData("csv")]
    [InlineData("xlsx")]
    [InlineData("json")]
    [InlineData("sql")]
    [InlineData("markdown")]
    public async Task ResultExportsToAFileOrTheClipboard(string format)
    {
        await OpenAsync();
        var result = await RunAsync("SELECT product, qty FROM orders");
        var file = Path.Combine(_folder, "result." + format);
        _dialogs.Answer(file);

        await result.ExportCommand.ExecuteAsync(format);

        // Markdown goes to the clipboard, not the file; every other format must write a non-empty
        // file.
        if (format == "markdown") Assert.StartsWith("| product | qty |", _dialogs.Clipboard);
        else Assert.True(new FileInfo(file).Length > 0);
    }

    [AvaloniaFact]
    public async Task HistoryMarksFailuresSearchesOpensInATabAndClears()
    {
        await OpenAsync();
        await RunAsync("SELECT 1 AS ok");
        await RunAsync("SELEC 2");
        await _vm.HistoryCommand.ExecuteAsync(null);
        var history = Assert.IsType<HistoryViewModel>(_dialogs.Windows[^1]);
        var window = Show(new HistoryWindow { DataContext = history });

        // Of the two runs, only the failed one shows the ✖ mark.
        Assert.Single(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "✖" && t.IsVisible);
        history.SearchText = "ok";
        history.SelectedEntry = Assert.Single(history.Entries);
        history.OpenCommand.Execute(null);
        Assert.Equal("SELECT 1 AS ok", Tab.Text);
        history.ClearCommand.Execute(null);
        Assert.Empty(_vm.History!.Entries);
    }

    [AvaloniaFact]
    public async Task SnippetsAreAddedEditedInsertedAndRemoved()
    {
        await OpenAsync();
        await _vm.SnippetsCommand.ExecuteAsync(null);
        var snippets = Assert.IsType<SnippetsViewModel>(_dialogs.Windows[^1]);
        snippets.AddCommand.Execute(null);
        snippets.SelectedSnippet!.Shortcut = "top";
        snippets.SelectedSnippet.Sql = "SELECT * FROM orders LIMIT 1;";
        snippets.InsertCommand.Execute(null);

        Assert.Equal("SELECT * FROM orders LIMIT 1;", Tab.Text);
        // SnippetLibrary.Load finds the new snippet before SaveCommand has run; removing it, by
        // contrast, is followed by Save.
        Assert.NotNull(SnippetLibrary.Load().FindByShortcut("top"));
        await _vm.SnippetsCommand.ExecuteAsync(null);
        snippets = Assert.IsType<SnippetsViewModel>(_dialogs.Windows[^1]);
        snippets.SelectedSnippet = snippets.Snippets.Single(s => s.Shortcut == "top");
        snippets.RemoveCommand.Execute(null);
        snippets.SaveCommand.Execute(null);
        Assert.Null(SnippetLibrary.Load().FindByShortcut("top"));
    }

    [AvaloniaFact]
    public async Task SqlLogFiltersCopiesAndClears()
    {
        await OpenAsync();
        await RunAsync("SELECT 'logged' AS l");
        await _vm.SqlLogCommand.ExecuteAsync(null);
        var log = Assert.IsType<SqlLogViewModel>(_dialogs.Windows[^1]);

        // Filter index 1 keeps only the statements the user ran.
        log.FilterIndex = 1;
        Assert.All(log.Entries, e => Assert.True(e.IsUser));
        log.SelectedEntry = log.Entries.First(e => e.Sql.Contains("logged", StringComparison.Ordinal));
        await log.CopyCommand.ExecuteAsync(null);
        Assert.Equal("SELECT 'logged' AS l", _dialogs.Clipboard);
        await log.CopyAllCommand.ExecuteAsync(null);
        // Copy gives the selected SQL as it ran, and Copy all writes that statement followed by a
        // semicolon.
        Assert.Contains("SELECT 'logged' AS l;", _dialogs.Clipboard);
        log.ClearCommand.Execute(null);
        Assert.Empty(log.Entries);
    }
}
