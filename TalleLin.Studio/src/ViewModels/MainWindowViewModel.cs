/*
 * Drives the main window: it holds the one open database, builds the explorer tree from that
 * database's loaded schema, and keeps the list of SQL tabs. Commands read three pieces of shared
 * state: Database, the cached Schema and SelectedNode. Commands that change the schema end with
 * RefreshExplorer, so the tree and Schema match the file again. Work that touches the engine or
 * disk goes through RunAsync, which runs it off the UI thread and turns known failures into an
 * error dialog and a false result. Opening always passes through SetDatabase. Closing clears tabs,
 * tree, schema and history before the database is disposed.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalleLin.Data;
using TalleLin.Studio.Resources;
using TalleLin.Studio.Services;
using TalleLin.Tools;

namespace TalleLin.Studio.ViewModels;

/// <summary>Main window: one database, its explorer and its SQL tabs.</summary>
public sealed partial class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Counter for default tab titles. NewQuery increments it for every tab, titled or not, and
    /// nothing resets it, so numbers keep rising after tabs close or another database opens.
    /// </summary>
    int _queryNumber;
    /// <summary>
    /// Built once, on the first read of Languages. SetLanguageAsync then moves the check marks on
    /// these same objects instead of building new ones.
    /// </summary>
    LanguageOption[]? _languages;

    /// <summary>
    /// Takes the dialog service and the settings object that every later command reads and saves
    /// through.
    /// </summary>
    public MainWindowViewModel(IDialogService dialogs, StudioSettings settings)
    {
        // Keeps the dialog service that every command uses for prompts, confirmations, file
        // pickers and child windows.
        Dialogs = dialogs;
        Settings = settings;
        // Snippets are loaded once per window and shared with the snippets window.
        Snippets = SnippetLibrary.Load();
        // The recent list is a copy of the saved one. ReloadRecent refills it after each open.
        RecentFiles = new ObservableCollection<string>(settings.RecentFiles);
        // Keeps HasNoRecent in step with every change to RecentFiles, including the
        // clear-and-refill in ReloadRecent.
        RecentFiles.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasNoRecent));
        // The window starts with the ready message, the same text that RunAsync and
        // CloseDatabaseAsync restore.
        Status = Strings.StatusReady;
    }

    /// <summary>
    /// Also handed to the child windows that show their own messages or pick files.
    /// </summary>
    public IDialogService Dialogs { get; }
    public StudioSettings Settings { get; }
    public SnippetLibrary Snippets { get; }
    /// <summary>
    /// Query history for the open file. SetDatabase takes it from the database path,
    /// CloseDatabaseAsync drops it, and it is null while nothing is open.
    /// </summary>
    public QueryHistory? History { get; private set; }
    /// <summary>
    /// Last schema read by RefreshExplorer. A failed reload leaves the previous value in place.
    /// Several commands fall back to database.LoadSchema() when it is null.
    /// </summary>
    public DatabaseSchema? Schema { get; private set; }
    /// <summary>
    /// Bound to the start screen's list. It only changes through ReloadRecent after an open.
    /// </summary>
    public ObservableCollection<string> RecentFiles { get; }
    /// <summary>
    /// Roots of the tree, one per database in the schema. RefreshExplorer rebuilds it from scratch
    /// and nothing else adds to it.
    /// </summary>
    public ObservableCollection<ExplorerNode> Explorer { get; } = new();
    /// <summary>
    /// Open query tabs in display order. CurrentProject saves that order, and OpenProjectPathAsync
    /// restores it.
    /// </summary>
    public ObservableCollection<QueryTabViewModel> Tabs { get; } = new();

    /// <summary>
    /// Changing the open database re-raises the open and start flags, the title and the encryption
    /// flag, and re-queries CanExecute for every command that needs an open database. SetDatabase
    /// and CloseDatabaseAsync dispose the old instance before they assign.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOpen), nameof(IsStartVisible), nameof(Title), nameof(IsEncrypted))]
    [NotifyCanExecuteChangedFor(nameof(NewQueryCommand), nameof(CloseDatabaseCommand), nameof(BackupCommand),
        nameof(VacuumCommand), nameof(IntegrityCheckCommand), nameof(ForeignKeyCheckCommand), nameof(CheckpointCommand),
        nameof(AnalyzeCommand), nameof(StatisticsCommand), nameof(InfoCommand), nameof(ChangePasswordCommand),
        nameof(EncryptedCopyCommand), nameof(AttachCommand), nameof(DumpCommand), nameof(RunScriptCommand),
        nameof(HistoryCommand), nameof(NewTableCommand), nameof(ImportCommand), nameof(RefreshExplorerCommand),
        nameof(OpenSqlFileCommand), nameof(ServerTransferCommand), nameof(DatabaseServerCommand), nameof(NewViewCommand),
        nameof(PragmasCommand), nameof(SaveProjectCommand), nameof(ExportCurrentCommand),
        nameof(SchemaPdfCommand), nameof(PrintSchemaCommand))]
    public partial StudioDatabase? Database { get; set; }

    /// <summary>
    /// Commands on the current tab are enabled through HasTab, which is just this property being
    /// non-null. Changing it re-queries them.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveSqlFileCommand), nameof(SaveSqlFileAsCommand), nameof(CloseTabCommand),
        nameof(ExportQueryCommand), nameof(ResultPdfCommand), nameof(PrintResultCommand))]
    public partial QueryTabViewModel? SelectedTab { get; set; }

    /// <summary>The node of the explorer that is selected.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTableSelected), nameof(IsAnyTableSelected), nameof(IsAttachedSelected),
        nameof(IsViewSelected), nameof(IsTriggerSelected), nameof(IsTriggerTargetSelected), nameof(IsViewsFolderSelected),
        nameof(IsQueryableSelected), nameof(IsScriptableSelected), nameof(IsRenameableSelected),
        nameof(IsIndexSelected), nameof(IsIndexTargetSelected))]
    [NotifyCanExecuteChangedFor(nameof(SelectTopCommand), nameof(EditRowsCommand), nameof(ScriptCreateCommand),
        nameof(DesignTableCommand), nameof(DropTableCommand), nameof(RenameTableCommand), nameof(ExportTableCommand),
        nameof(DetachCommand), nameof(CopyNameCommand), nameof(DesignViewCommand), nameof(DropViewCommand),
        nameof(NewTriggerCommand), nameof(AlterTriggerCommand), nameof(DropTriggerCommand),
        nameof(NewIndexCommand), nameof(RebuildIndexCommand), nameof(DropIndexCommand))]
    public partial ExplorerNode? SelectedNode { get; set; }

    /// <summary>The line of the status bar.</summary>
    [ObservableProperty]
    public partial string? Status { get; set; }

    /// <summary>
    /// The computed flags below have no setters. They are raised through the
    /// NotifyPropertyChangedFor lists on Database, SelectedNode and UpdateMessage.
    /// </summary>
    public bool HasNoRecent => RecentFiles.Count == 0;
    public bool IsOpen => Database is not null;
    public bool IsStartVisible => Database is null;
    public bool IsEncrypted => Database?.IsEncrypted == true;

    /// <summary>
    /// IsTableSelected covers user tables only. IsAnyTableSelected also covers system tables, which
    /// can be queried and exported but are not offered to the design, drop, edit or rename
    /// commands.
    /// </summary>
    public bool IsTableSelected => SelectedNode?.IsUserTable == true;
    public bool IsAnyTableSelected => SelectedNode?.IsAnyTable == true;
    /// <summary>
    /// True only on a root node for an attached database, the node that DetachAsync reads its alias
    /// from.
    /// </summary>
    public bool IsAttachedSelected => SelectedNode?.IsAttachedDatabase == true;
    public bool IsViewSelected => SelectedNode?.IsView == true;
    public bool IsTriggerSelected => SelectedNode?.IsTrigger == true;

    /// <summary>La tabla de usuario sobre la que se puede crear un disparador, sea un nodo o algo de dentro suyo.</summary>
    public bool IsTriggerTargetSelected =>
        SelectedNode?.Table is { IsSystem: false }
            && (SelectedNode.IsUserTable || SelectedNode.FolderOf == "Triggers" || SelectedNode.IsTrigger);

    /// <summary>Si el nodo elegido es la carpeta Vistas o algo de dentro suyo.</summary>
    public bool IsViewsFolderSelected => SelectedNode?.FolderOf == "Views" || IsViewSelected;

    /// <summary>Si se puede abrir una pestaña sobre lo que hay elegido: una tabla o una vista.</summary>
    public bool IsQueryableSelected => IsAnyTableSelected || IsViewSelected;

    /// <summary>True if the selected index can be edited with TalleLin.</summary>
    public bool IsIndexSelected => SelectedNode is { IsIndex: true, Index: { } index, Table: { IsSystem: false } }
        && IndexSql.IsEditable(index);

    /// <summary>Whether the selected node is the table a new index goes on.</summary>
    public bool IsIndexTargetSelected => SelectedNode?.Table is { IsSystem: false }
        && (SelectedNode.IsUserTable || SelectedNode.FolderOf == "Indexes" || SelectedNode.IsIndex);

    /// <summary>Si el nodo elegido se puede volcar a SQL: una tabla, una vista o un disparador.</summary>
    public bool IsScriptableSelected => IsAnyTableSelected || IsViewSelected || IsTriggerSelected || IsIndexSelected;

    /// <summary>Si el nodo elegido se puede renombrar con ALTER: una tabla o una vista.</summary>
    public bool IsRenameableSelected => IsTableSelected || IsViewSelected || IsIndexSelected;

    /// <summary>
    /// Example: with a database shown as 'shop.db', the title is that name, an em dash and the app
    /// title. With nothing open, it is the app title alone.
    /// </summary>
    public string Title => Database is null
        ? Strings.AppTitle
        : Database.DisplayName + " — " + Strings.AppTitle;

    /// <summary>
    /// Localized welcome texts, exposed as properties so the start screen can bind to them.
    /// </summary>
    public string WelcomeTitle => Strings.WelcomeTitle;
    public string WelcomeSubtitle => Strings.WelcomeSubtitle;

    /// <summary>Whether the app looks for updates when it starts.</summary>
    public bool CheckForUpdates
    {
        // Read straight from the settings object, so the value is whatever was last saved.
        get => Settings.CheckForUpdates;
        set
        {
            // Each change is saved at once and then announced, so a bound menu check follows it.
            Settings.CheckForUpdates = value;
            Settings.Save();
            OnPropertyChanged();
        }
    }

    /// <summary>Whether the explorer is visible.</summary>
    public bool IsExplorerVisible
    {
        // Backed by the settings, so the explorer's visibility is kept between runs.
        get => Settings.ShowExplorer;
        set
        {
            // Returns early when nothing changed, so a binding that writes back its own value
            // causes no save and no change event.
            if (Settings.ShowExplorer == value)
                return;
            Settings.ShowExplorer = value;
            Settings.Save();
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Set by CheckForUpdatesAsync when a newer version turns up. HasUpdate follows it, and setting
    /// it to null hides the notice.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUpdate))]
    public partial string? UpdateMessage { get; set; }

    /// <summary>
    /// Link for the update notice. It is only set together with UpdateMessage.
    /// </summary>
    public string? UpdateUrl { get; private set; }
    public bool HasUpdate => UpdateMessage is not null;

    /// <summary>
    /// Goes through the property, so the flip is saved and announced like a direct change.
    /// </summary>
    [RelayCommand]
    void ToggleExplorer() => IsExplorerVisible = !IsExplorerVisible;

    // ------------------------------------------------------------------------
    // Databases
    // ------------------------------------------------------------------------

    [RelayCommand]
    public async Task NewDatabaseAsync()
    {
        // A null request means the dialog was cancelled, and nothing changes.
        var request = await Dialogs.AskNewDatabaseAsync();
        if (request is null)
            return;

        try
        {
            // Creates the file with the optional password and the open options from the settings.
            // SetDatabase then replaces whatever was open.
            SetDatabase(StudioDatabase.Create(request.Path, request.Password, Settings.OpenOptions()));
        }
        catch (Exception e) when (e is TalleLinException or IOException or UnauthorizedAccessException)
        {
            // Only engine, I/O and access failures are shown here. Because SetDatabase never ran,
            // the current database stays open.
            await Dialogs.ShowMessageAsync(Strings.ErrorTitle, e.Message, isError: true);
        }
    }

    [RelayCommand]
    public async Task OpenDatabaseAsync()
    {
        // A cancelled picker returns null, and nothing is opened.
        var path = await Dialogs.OpenFileAsync(Strings.OpenDatabaseTitle, FileKind.Database);
        if (path is not null)
            await OpenPathAsync(path);
    }

    [RelayCommand]
    public void OpenMemory() => SetDatabase(StudioDatabase.Open(StudioDatabase.MemoryPath, null, Settings.OpenOptions()));

    /// <summary>
    /// A null parameter from the menu binding does nothing.
    /// </summary>
    [RelayCommand]
    public Task OpenRecentAsync(string? path) => path is null ? Task.CompletedTask : OpenPathAsync(path);

    /// <summary>
    /// Opens a file, asking for the password when it is encrypted. True when it ended well.
    /// </summary>
    public async Task<bool> OpenPathAsync(string path, string? password = null)
    {
        // Every outcome ends in true or false. No engine exception leaves this method, so callers
        // such as OpenProjectPathAsync can stop cleanly on false.
        try
        {
            // SetDatabase runs only when Open succeeds, so a failed open keeps the current
            // database.
            SetDatabase(StudioDatabase.Open(path, password, Settings.OpenOptions()));
            return true;
        }
        catch (DatabaseLockedException e)
        {
            // A lock timeout is reported without the error flag and gives false.
            await Dialogs.ShowMessageAsync(Strings.ErrorTitle, e.Message);
            return false;
        }
        catch (KeyRequiredException e) when (password is null)
        {
            // The filter limits the password prompt to the first try. On the retry with a typed
            // password, the exception no longer matches this branch. The prompt shows the engine's
            // message plus a line naming the file.
            var typed = await Dialogs.AskPasswordAsync(Strings.PasswordTitle,
                e.Message + "\n\n" + string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Strings.PasswordPrompt, Path.GetFileName(path)));
            // Retries once with the typed text. Cancel gives false without another attempt.
            return typed is not null && await OpenPathAsync(path, typed);
        }
        catch (TalleLinException e)
        {
            // Any other engine failure is shown as an error and gives false.
            await Dialogs.ShowMessageAsync(Strings.ErrorTitle, e.Message, isError: true);
            return false;
        }
    }

    [RelayCommand(CanExecute = nameof(IsOpen))]
    public async Task CloseDatabaseAsync()
    {
        // Nothing is closed unless the user agrees to lose unsaved tab text.
        if (!await ConfirmDiscardAsync())
            return;

        // Tabs, tree, schema and history are cleared before the database is disposed. Setting
        // Database to null then raises IsOpen and disables the database commands.
        Tabs.Clear();
        Explorer.Clear();
        Schema = null;
        History = null;
        Database?.Dispose();
        Database = null;
        // Restores the ready message, which SetDatabase replaced with the opened one.
        Status = Strings.StatusReady;
    }

    /// <summary>Asks before dropping the unsaved text of the tabs. True when it may go on.</summary>
    public async Task<bool> ConfirmDiscardAsync()
    {
        // One question covers every tab. The first dirty tab with text triggers it, and its answer
        // is the result. A dirty tab with empty text counts as nothing to lose, and with no such
        // tab the method gives true.
        foreach (var tab in Tabs)
            if (tab.IsDirty && tab.Text.Length > 0)
                return await Dialogs.ConfirmAsync(Strings.AppTitle, Strings.DiscardAll);
        return true;
    }

    /// <summary>
    /// Disposes only the database connection. Tabs and the tree are left as they are.
    /// </summary>
    public void Dispose() => Database?.Dispose();

    /// <summary>Puts an already open database in the window, with its tab.</summary>
    public void SetDatabase(StudioDatabase database)
    {
        // The old database's tabs are dropped without asking.
        Tabs.Clear();
        // The previous database is disposed before the new one is assigned, so the window holds
        // one connection at a time.
        Database?.Dispose();
        Database = database;
        // History is looked up by path, so each file keeps its own statements.
        History = QueryHistory.For(database.Path);

        // In-memory databases have no file to reopen, so they stay off the recent list.
        if (!database.IsMemory)
        {
            Settings.AddRecent(database.Path);
            // Refills the bound list from the settings instead of inserting one entry, so it shows
            // whatever order AddRecent left.
            ReloadRecent();
        }

        // Builds the tree and Schema, then opens one empty tab and selects it, before the status
        // names the database.
        RefreshExplorer();
        NewQuery();
        Status = string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.StatusOpened, database.DisplayName);
    }

    // ------------------------------------------------------------------------
    // Explorer
    // ------------------------------------------------------------------------

    [RelayCommand(CanExecute = nameof(IsOpen))]
    public void RefreshExplorer()
    {
        // The tree is emptied first. A load failure therefore leaves it empty with the error in
        // the status bar, while Schema keeps its previous value.
        Explorer.Clear();
        if (Database is null)
            return;

        try
        {
            Schema = Database.LoadSchema();
        }
        catch (TalleLinException e)
        {
            Status = e.Message;
            return;
        }

        // One root per entry in Schema.Databases. Under each root come Tables, then Views, then
        // System tables when there are any.
        foreach (var database in Schema.Databases)
        {
            // The main database uses the display name. An attached one shows its alias and file
            // name, so alias 'arch' on '/data/old.db' reads 'arch (old.db)'.
            var label = database.Alias == "main"
                ? Database.DisplayName
                : database.Alias + " (" + Path.GetFileName(database.File) + ")";
            // The root's detail text combines the engine version with the full path: the database
            // path for main, the attached file otherwise. Alias is set only on these root nodes.
            var root = new ExplorerNode(ExplorerNodeKind.Database, label, null,
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Strings.ExplorerRootDetail, Database.Connection.ServerVersion,
                    database.Alias == "main" ? Database.Path : database.File))
            { Alias = database.Alias, IsExpanded = true };

            // User tables open expanded. System tables get their own folder, which is added later
            // only if it has children.
            var tables = new ExplorerNode(ExplorerNodeKind.Folder, Strings.ExplorerTables) { IsExpanded = true };
            var system = new ExplorerNode(ExplorerNodeKind.Folder, Strings.ExplorerSystemTables);

            foreach (var table in database.Tables)
            {
                // Every table node carries its SchemaTable. Child nodes built below carry the same
                // table, so table commands also work from a column, folder or key.
                var node = new ExplorerNode(table.IsSystem ? ExplorerNodeKind.SystemTable : ExplorerNodeKind.Table,
                    table.Name, table);
                // The column folder starts expanded, so a table shows its columns as soon as it is
                // opened.
                var columns = new ExplorerNode(ExplorerNodeKind.Folder, Strings.ExplorerColumns, table) { IsExpanded = true };

                foreach (var column in table.Columns)
                {
                    // Example: an INTEGER primary key with NOT NULL shows '(INTEGER, PK, NOT
                    // NULL)'. A plain TEXT column shows '(TEXT)'.
                    var detail = column.Type
                        + (column.IsPrimaryKey ? ", PK" : string.Empty)
                        + (column.NotNull ? ", NOT NULL" : string.Empty);
                    columns.Children.Add(new ExplorerNode(ExplorerNodeKind.Column, column.Name, table, "(" + detail + ")"));
                }

                // Columns always come first under a table, then indexes, foreign keys and
                // triggers, in the order the blocks below add them.
                node.Children.Add(columns);

                // User tables always get an Indexes folder, even an empty one. Its FolderOf tag is
                // what lets IsIndexTargetSelected enable NewIndex there. System tables only get
                // the folder when they have indexes.
                if (table.Indexes.Count > 0 || !table.IsSystem)
                {
                    var indexes = new ExplorerNode(ExplorerNodeKind.Folder, Strings.ExplorerIndexes, table)
                    { FolderOf = "Indexes" };
                    foreach (var index in table.Indexes)
                    {
                        // Origin 'pk' and 'u' are labelled PRIMARY KEY and UNIQUE. Other indexes
                        // show UNIQUE only when the index itself is unique. Example: a unique
                        // index on (a, b) reads '(UNIQUE a, b)'.
                        var kind = index.Origin switch
                        {
                            "pk" => "PRIMARY KEY ",
                            "u" => "UNIQUE ",
                            _ => index.IsUnique ? "UNIQUE " : string.Empty,
                        };
                        // The index object rides on the node. IsIndexSelected and the index
                        // commands read it back from SelectedNode.Index.
                        indexes.Children.Add(new ExplorerNode(ExplorerNodeKind.Index, index.Name, table,
                            "(" + kind + string.Join(", ", index.Columns) + ")") { Index = index });
                    }

                    node.Children.Add(indexes);
                }

                // The foreign key folder appears only when keys exist. Each entry reads 'from
                // columns → parent table' with the parent columns as detail, for example
                // 'customer_id → customers' with '(id)'.
                if (table.ForeignKeys.Count > 0)
                {
                    var keys = new ExplorerNode(ExplorerNodeKind.Folder, Strings.ExplorerForeignKeys, table);
                    foreach (var key in table.ForeignKeys)
                        keys.Children.Add(new ExplorerNode(ExplorerNodeKind.ForeignKey,
                            string.Join(", ", key.From) + " → " + key.Table,
                            table, "(" + string.Join(", ", key.To) + ")"));
                    node.Children.Add(keys);
                }

                // Only user tables get a Triggers folder, present even when empty so FolderOf can
                // enable NewTrigger. It lists the triggers that this database ties to the table's
                // name.
                if (!table.IsSystem)
                {
                    var triggers = new ExplorerNode(ExplorerNodeKind.Folder, Strings.ExplorerTriggers, table)
                    { FolderOf = "Triggers" };
                    foreach (var trigger in database.TriggersOf(table.Name))
                        triggers.Children.Add(new ExplorerNode(ExplorerNodeKind.Trigger, trigger.Name, table,
                            "(" + trigger.Timing + " " + trigger.Event + ")") { Trigger = trigger });
                    node.Children.Add(triggers);
                }

                (table.IsSystem ? system : tables).Children.Add(node);
            }

            // The Tables folder is always added, even with no tables, so every root has the same
            // first child.
            root.Children.Add(tables);

            // The Views folder opens expanded only when there are views. Its FolderOf tag counts
            // for IsViewsFolderSelected.
            var views = new ExplorerNode(ExplorerNodeKind.Folder, Strings.ExplorerViews)
            { FolderOf = "Views", IsExpanded = database.Views.Count > 0 };
            foreach (var view in database.Views)
            {
                // View nodes and their children carry View but no Table. Table commands therefore
                // stay disabled on them, and view commands read SelectedNode.View.
                var node = new ExplorerNode(ExplorerNodeKind.View, view.Name) { View = view };
                var columns = new ExplorerNode(ExplorerNodeKind.Folder, Strings.ExplorerColumns) { View = view };
                foreach (var column in view.Columns)
                    columns.Children.Add(new ExplorerNode(ExplorerNodeKind.Column, column.Name,
                        null, "(" + column.Type + ")") { View = view });
                node.Children.Add(columns);
                views.Children.Add(node);
            }

            root.Children.Add(views);

            // The System tables folder is skipped when no system table was found.
            if (system.Children.Count > 0)
                root.Children.Add(system);

            Explorer.Add(root);
        }
    }

    [RelayCommand(CanExecute = nameof(IsQueryableSelected))]
    public Task SelectTopAsync()
    {
        // Views are tested first, because a view node has no Table to fall back on.
        if (SelectedNode is { IsView: true, View: { } view })
        {
            // Opens up to 1000 rows and runs at once. EditTable stays unset for a view.
            var tab = NewQuery("SELECT * FROM " + view.QualifiedName + " LIMIT 1000;", view.Name);
            // The Table branch below also clears the flag for the same reason, so closing the tab
            // never asks to save.
            tab.IsDirty = false; // A suggestion, not something the user wrote.
            return tab.ExecuteAsync();
        }

        // Any other node tied to a table, including columns and folders, queries that table.
        if (SelectedNode?.Table is not { } current)
            return Task.CompletedTask;

        // The table query puts rowid in front of the columns, the same shape EditRowsAsync uses. A
        // system table still runs, but gets no EditTable.
        var started = NewQuery("SELECT rowid, * FROM " + current.QualifiedName + " LIMIT 1000;", current.Name);
        started.IsDirty = false;
        started.EditTable = current.IsSystem ? null : current;   // Un sistema no se puede escribir.
        return started.ExecuteAsync();
    }

    /// <summary>Opens a tab that edits the selected table: one row per line, ready to write.</summary>
    [RelayCommand(CanExecute = nameof(IsTableSelected))]
    public Task EditRowsAsync()
    {
        // Only a user table qualifies, and at most 200 rows are loaded. The tab gets EditTable, so
        // its grid is bound to this table.
        if (SelectedNode is not { IsUserTable: true, Table: { } table })
            return Task.CompletedTask;

        var tab = NewQuery("SELECT rowid, * FROM " + table.QualifiedName + " LIMIT 200;", table.Name);
        tab.IsDirty = false;
        tab.EditTable = table;
        return tab.ExecuteAsync();
    }

    [RelayCommand(CanExecute = nameof(IsScriptableSelected))]
    public void ScriptCreate()
    {

        // The view: its definition, as it was written, ready to edit and run again.
        if (SelectedNode is { IsView: true, View: { } view })
        {
            // Trailing whitespace and every trailing semicolon are stripped, then exactly one ';'
            // and a newline are added. So 'CREATE VIEW v AS SELECT 1;;  ' becomes 'CREATE VIEW v
            // AS SELECT 1;'.
            var tab = NewQuery(view.Sql.TrimEnd().TrimEnd(';') + ";\n", view.Name);
            tab.IsDirty = false;
            return;
        }

        // The trigger: its definition, as it was written, ready to edit and run again.
        if (SelectedNode is { IsTrigger: true, Trigger: { } trigger })
        {
            // Same normalising as for views, applied to the trigger's stored text.
            var tab = NewQuery(trigger.Sql.TrimEnd().TrimEnd(';') + ";\n", trigger.Name);
            tab.IsDirty = false;
            return;
        }

        // The index: its own definition, as it was written.
        if (SelectedNode is { IsIndex: true, Index: { Sql: { } indexSql } index })
        {
            // An index whose Sql is null fails this pattern and falls through to the table branch,
            // so the whole table is scripted instead.
            var tab = NewQuery(indexSql.TrimEnd().TrimEnd(';') + ";\n", index.Name);
            tab.IsDirty = false;
            return;
        }

        // Any other node tied to a table (the table, its columns, folders or keys) scripts the
        // whole table.
        if (SelectedNode?.Table is not { } table)
            return;

        // The table, with its indexes and triggers, as far as the catalogue builds them.
        var sql = new StringBuilder();
        // A table with no stored SQL is written as a '-- name' line followed by ';'.
        sql.Append(table.Sql ?? "-- " + table.Name).AppendLine(";");
        // Only indexes that have their own SQL are appended, each ending in ';'. The others are
        // skipped.
        foreach (var tableIndex in table.Indexes)
            if (tableIndex.Sql is not null)
                sql.Append(tableIndex.Sql).AppendLine(";");
        // Triggers come from the database whose alias matches the table's schema, ignoring case,
        // and are separated by blank lines. With Schema null, they are left out.
        if (Schema is not null)
            foreach (var database in Schema.Databases)
                if (database.Alias.Equals(table.Schema, StringComparison.OrdinalIgnoreCase))
                    foreach (var tableTrigger in database.TriggersOf(table.Name))
                        sql.AppendLine().Append(tableTrigger.Sql.TrimEnd().TrimEnd(';')).AppendLine(";");

        // The script opens as a clean tab titled with the table name and is not run.
        var tabScript = NewQuery(sql.ToString(), table.Name);
        tabScript.IsDirty = false;
    }

    /// <summary>
    /// Copies the qualified name of what is selected, plain — not as SQL target, so a
    /// name with a dot in it stays one.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsQueryableSelected))]
    public Task CopyNameAsync() => SelectedNode is { IsView: true, View: { } view }
        ? Dialogs.SetClipboardAsync(view.QualifiedName)
        : SelectedNode?.Table is { } table
            ? Dialogs.SetClipboardAsync(table.QualifiedName)
            : Task.CompletedTask;

    // ------------------------------------------------------------------------
    // Views
    // ------------------------------------------------------------------------

    /// <summary>Opens the window for designing a view.</summary>
    [RelayCommand(CanExecute = nameof(IsOpen))]
    public Task NewViewAsync() => OpenViewDesignerAsync(null);

    /// <summary>Opens the window with the view selected, to edit it.</summary>
    [RelayCommand(CanExecute = nameof(IsViewSelected))]
    public Task DesignViewAsync() =>
        SelectedNode?.View is { } view ? OpenViewDesignerAsync(view) : Task.CompletedTask;

    /// <summary>Opens the view designer, over <paramref name="view"/> or over a new one.</summary>
    async Task OpenViewDesignerAsync(SchemaView? view)
    {
        // Database is copied to a local, so the null check and the designer see the same instance.
        var database = Database;
        if (database is null)
            return;

        // Falls back to a fresh load when no schema is cached. RefreshExplorer is handed to the
        // designer as a callback.
        var schema = Schema ?? database.LoadSchema();
        await Dialogs.ShowWindowAsync(new ViewDesignerViewModel(database, schema, view, RefreshExplorer));
    }

    /// <summary>Drops the selected view, when nothing else depends on it.</summary>
    [RelayCommand(CanExecute = nameof(IsViewSelected))]
    public async Task DropViewAsync()
    {
        // Works on a local copy of Database, as the other drop commands do.
        var database = Database;
        if (database is null || SelectedNode?.View is not { } view)
            return;

        // UsedBy lists the objects that name this view. Any hit stops the drop and names them.
        var used = TableRename.UsedBy(Schema ?? database.LoadSchema(), view.Schema, view.Name);
        if (used.Count > 0)
        {
            await Dialogs.ShowMessageAsync(Strings.DropViewTitle, string.Format(
                System.Globalization.CultureInfo.CurrentCulture, Strings.DropViewUsed, view.Name, string.Join(", ", used)), isError: true);
            return;
        }

        // The statement is shown in the confirmation and only runs if the user accepts it.
        var script = "DROP VIEW " + view.QualifiedName + ";";
        if (!await Dialogs.ConfirmSqlAsync(Strings.DropViewTitle, string.Format(
            System.Globalization.CultureInfo.CurrentCulture, Strings.DropViewMessage, view.Name), script))
            return;

        // The tree is refreshed whether or not the drop succeeded. RunAsync has already reported
        // any failure.
        await RunAsync(() => database.Execute(script));
        RefreshExplorer();
    }

    /// <summary>
    /// Writes the ALTER TABLE for renaming the selected table, when nothing references it.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsRenameableSelected))]
    public async Task RenameTableAsync()
    {
        // One command serves three kinds of node. A view goes to RenameViewAsync, an editable
        // index to RenameIndexAsync, and only a user table reaches the table path below.
        var current = Database;
        if (current is not null && SelectedNode is { IsView: true, View: { } viewToRename })
        {
            await RenameViewAsync(current, viewToRename);
            return;
        }

        var indexed = Database;
        // IsIndexSelected also demands an editable index on a non-system table, so the index path
        // is never taken for other index nodes.
        if (indexed is not null && IsIndexSelected && SelectedNode is { Table: { } onTable, Index: { } chosen })
        {
            await RenameIndexAsync(indexed, onTable, chosen);
            return;
        }

        var database = Database;
        if (database is null || SelectedNode is not { IsUserTable: true, Table: { } table })
            return;

        // Uses the cached schema when there is one, and loads it otherwise, for both the reference
        // check and the name validation.
        var schema = Schema ?? database.LoadSchema();
        // ReferencedBy lists what refers to this table. If anything does, the rename is refused
        // before a name is even asked for.
        var dependents = TableRename.ReferencedBy(schema, table);
        if (dependents.Count > 0)
        {
            await Dialogs.ShowMessageAsync(Strings.RenameTableTitle, string.Format(
                System.Globalization.CultureInfo.CurrentCulture, Strings.RenameReferenced,
                table.Name, string.Join(", ", dependents)), isError: true);
            return;
        }

        // The prompt starts on the current name. After a rejected try, it starts on the last typed
        // name so that name can be corrected.
        var name = table.Name;
        while (true)
        {
            var typed = await Dialogs.AskTextAsync(Strings.RenameTableTitle,
                string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.RenameTableLabel, table.Name), name);

            // The comparison is ordinal, so a change of case alone counts as a new name and goes
            // on to validation.
            if (typed is null || typed.Trim().Equals(table.Name, StringComparison.Ordinal))
                return; // Cancelado o sin cambio: no hay nada que escribir.

            name = typed.Trim();
            // Validate returns a message for an unusable name or null for a usable one. On a
            // message, the loop shows it and asks again.
            string? problem = TableRename.Validate(schema, table, name);
            if (problem is null)
                break;
            await Dialogs.ShowMessageAsync(Strings.RenameTableTitle, problem, isError: true);
        }

        // TableRename builds the ALTER statement. It is shown for confirmation, and only a
        // successful run refreshes the tree.
        var sql = TableRename.Sql(table, name);
        if (!await Dialogs.ConfirmSqlAsync(Strings.RenameTableTitle, string.Format(
            System.Globalization.CultureInfo.CurrentCulture, Strings.RenameTableMessage, table.Name, name), sql))
            return;

        if (await RunAsync(() => database.Execute(sql)))
            RefreshExplorer();
    }

    /// <summary>Renames <paramref name="view"/>, when nothing uses it.</summary>
    async Task RenameViewAsync(StudioDatabase database, SchemaView view)
    {
        // Same flow as the table rename, but the blocking check is UsedBy, and validation goes by
        // name within the view's schema.
        var schema = Schema ?? database.LoadSchema();
        var dependents = TableRename.UsedBy(schema, view.Schema, view.Name);
        if (dependents.Count > 0)
        {
            await Dialogs.ShowMessageAsync(Strings.RenameViewTitle, string.Format(
                System.Globalization.CultureInfo.CurrentCulture, Strings.RenameViewUsed,
                view.Name, string.Join(", ", dependents)), isError: true);
            return;
        }

        // Same retry loop as the table rename: cancel or an unchanged name ends it, and an invalid
        // name asks again.
        var name = view.Name;
        while (true)
        {
            var typed = await Dialogs.AskTextAsync(Strings.RenameViewTitle,
                string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.RenameTableLabel, view.Name), name);

            if (typed is null || typed.Trim().Equals(view.Name, StringComparison.Ordinal))
                return; // Cancelado o sin cambio: no hay nada que escribir.

            name = typed.Trim();
            string? problem = TableRename.ValidateName(schema, view.Schema, view.Name, name);
            if (problem is null)
                break;
            await Dialogs.ShowMessageAsync(Strings.RenameViewTitle, problem, isError: true);
        }

        // TableRename.Sql has an overload for views. The result is confirmed and run like the
        // table rename.
        var sql = TableRename.Sql(view, name);
        if (!await Dialogs.ConfirmSqlAsync(Strings.RenameViewTitle, string.Format(
            System.Globalization.CultureInfo.CurrentCulture, Strings.RenameViewMessage, view.Name, name), sql))
            return;

        if (await RunAsync(() => database.Execute(sql)))
            RefreshExplorer();
    }

    // ------------------------------------------------------------------------
    // Triggers
    // ------------------------------------------------------------------------

    /// <summary>Drafts a CREATE TRIGGER over the selected table, for the user to finish.</summary>
    [RelayCommand(CanExecute = nameof(IsTriggerTargetSelected))]
    public void NewTrigger()
    {
        // Only fills a new tab with a template for the target table. Nothing runs until the user
        // executes it, and NewQuery leaves the tab clean.
        if (SelectedNode?.Table is { IsSystem: false } target)
            NewQuery(TriggerSql.Template(target), Strings.NewTriggerTab);
    }

    /// <summary>Opens the selected trigger in a tab, ready to edit and run again.</summary>
    [RelayCommand(CanExecute = nameof(IsTriggerSelected))]
    public void AlterTrigger()
    {
        // TriggerSql.Alter builds the text shown in the tab. It is not run here.
        if (SelectedNode?.Trigger is { } trigger)
            NewQuery(TriggerSql.Alter(trigger), trigger.Name);
    }

    /// <summary>Drops the selected trigger, once confirmed.</summary>
    [RelayCommand(CanExecute = nameof(IsTriggerSelected))]
    public async Task DropTriggerAsync()
    {
        // Works on a local copy of Database; the trigger itself comes from the selected node.
        var database = Database;
        if (database is null || SelectedNode?.Trigger is not { } trigger)
            return;

        // The confirmation names both the trigger and its table. The tree refreshes whether or not
        // the drop ran.
        var sql = "DROP TRIGGER " + trigger.QualifiedName + ";";
        if (!await Dialogs.ConfirmSqlAsync(Strings.DropTriggerTitle, string.Format(
            System.Globalization.CultureInfo.CurrentCulture, Strings.DropTriggerMessage, trigger.Name, trigger.Table), sql))
            return;

        await RunAsync(() => database.Execute(sql));
        RefreshExplorer();
    }

    /// <summary>Opens the index designer over the selected table.</summary>
    [RelayCommand(CanExecute = nameof(IsIndexTargetSelected))]
    public async Task NewIndexAsync()
    {
        // System tables are excluded here as well as by CanExecute, since the pattern requires
        // IsSystem to be false.
        var database = Database;
        if (database is null || SelectedNode?.Table is not { IsSystem: false } table)
            return;

        // The designer gets the schema and RefreshExplorer, in the same way the view designer
        // does.
        var schema = Schema ?? database.LoadSchema();
        await Dialogs.ShowWindowAsync(new IndexDesignerViewModel(database, schema, table, RefreshExplorer));
    }

    /// <summary>Renames the selected index.</summary>
    async Task RenameIndexAsync(StudioDatabase database, SchemaTable table, SchemaIndex index)
    {
        // Index names are checked with ValidateName against the table's schema, the same check
        // used for views.
        var schema = Schema ?? database.LoadSchema();

        // Prompt and retry work as in the table rename: cancel or an unchanged name ends it, and a
        // rejected name is offered again.
        var name = index.Name;
        while (true)
        {
            var typed = await Dialogs.AskTextAsync(Strings.RenameIndexTitle,
                string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.RenameTableLabel, index.Name), name);

            if (typed is null || typed.Trim().Equals(index.Name, StringComparison.Ordinal))
                return;

            name = typed.Trim();
            string? problem = TableRename.ValidateName(schema, table.Schema, index.Name, name);
            if (problem is null)
                break;
            await Dialogs.ShowMessageAsync(Strings.RenameIndexTitle, problem, isError: true);
        }

        // IndexSql builds the rename from table, index and new name. It is confirmed and run like
        // the others, refreshing only on success.
        var sql = IndexSql.Rename(table, index, name);
        if (!await Dialogs.ConfirmSqlAsync(Strings.RenameIndexTitle, string.Format(
            System.Globalization.CultureInfo.CurrentCulture, Strings.RenameIndexMessage, index.Name, name), sql))
            return;

        if (await RunAsync(() => database.Execute(sql)))
            RefreshExplorer();
    }

    /// <summary>Rebuilds the selected index.</summary>
    [RelayCommand(CanExecute = nameof(IsIndexSelected))]
    public async Task RebuildIndexAsync()
    {
        // Works on a local copy of Database, with table and index both taken from the selected
        // node.
        var database = Database;
        if (database is null || SelectedNode is not { Table: { } table, Index: { } index })
            return;

        // The rebuild statement comes from IndexSql and is shown before it runs. The tree
        // refreshes only on success.
        var sql = IndexSql.Rebuild(table, index);
        if (!await Dialogs.ConfirmSqlAsync(Strings.RebuildIndexTitle, string.Format(
            System.Globalization.CultureInfo.CurrentCulture, Strings.RebuildIndexMessage, index.Name), sql))
            return;

        if (await RunAsync(() => database.Execute(sql)))
            RefreshExplorer();
    }

    /// <summary>Drops the selected index, once confirmed.</summary>
    [RelayCommand(CanExecute = nameof(IsIndexSelected))]
    public async Task DropIndexAsync()
    {
        // Works on a local copy of Database; the pattern needs both a table and an index on the
        // selected node.
        var database = Database;
        if (database is null || SelectedNode is not { Table: { } table, Index: { } index })
            return;

        // Unlike the table and view drops, this one refreshes the tree only when the statement
        // succeeded.
        var sql = IndexSql.Drop(table, index);
        if (!await Dialogs.ConfirmSqlAsync(Strings.DropIndexTitle, string.Format(
            System.Globalization.CultureInfo.CurrentCulture, Strings.DropIndexMessage, index.Name, table.Name), sql))
            return;

        if (await RunAsync(() => database.Execute(sql)))
            RefreshExplorer();
    }

    // ------------------------------------------------------------------------
    // Tablas
    // ------------------------------------------------------------------------

    /// <summary>Opens the Design Table window to create a table.</summary>
    [RelayCommand(CanExecute = nameof(IsOpen))]
    public Task NewTableAsync() => OpenDesignerAsync(TableDesign.New());

    /// <summary>Opens the Design Table window to edit the selected table.</summary>
    [RelayCommand(CanExecute = nameof(IsTableSelected))]
    public Task DesignTableAsync() => SelectedNode?.Table is { } table
        ? OpenDesignerAsync(TableDesign.From(table))
        : Task.CompletedTask;

    /// <summary>
    /// The designer gets the names of user tables in main only, taken from the cached Schema. With
    /// Schema null, that list is empty.
    /// </summary>
    async Task OpenDesignerAsync(TableDesign design)
    {
        if (Database is null)
            return;
        var tables = new List<string>();
        if (Schema is not null)
            foreach (var table in Schema.AllTables)
                if (!table.IsSystem && table.Schema == "main")
                    tables.Add(table.Name);

        // The database, the design and RefreshExplorer as a callback go into the designer window.
        await Dialogs.ShowWindowAsync(new TableDesignerViewModel(Database, design, tables, RefreshExplorer));
    }

    /// <summary>Runs DROP TABLE on the selected table, after confirming it.</summary>
    [RelayCommand(CanExecute = nameof(IsTableSelected))]
    public async Task DropTableAsync()
    {
        // Works on a local copy of Database; the table comes from the selected node.
        var database = Database;
        if (database is null || SelectedNode?.Table is not { } table)
            return;

        // Uses the table's qualified name, as the other statements built from the tree do.
        var sql = "DROP TABLE " + table.QualifiedName + ";";
        if (!await Dialogs.ConfirmSqlAsync(Strings.DropTableTitle,
            string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.DropTableMessage, table.Name), sql))
            return;

        // The tree is refreshed whether or not the drop succeeded.
        await RunAsync(() => database.Execute(sql));
        RefreshExplorer();
    }

    // ------------------------------------------------------------------------
    // Attached databases
    // ------------------------------------------------------------------------

    /// <summary>Detaches the selected attached database.</summary>
    [RelayCommand(CanExecute = nameof(IsAttachedSelected))]
    public async Task DetachAsync()
    {
        // The alias comes from the selected root node, the only node kind that sets Alias in
        // RefreshExplorer.
        var database = Database;
        if (database is null || SelectedNode?.Alias is not { } alias)
            return;

        await RunAsync(() => database.Detach(alias));
        RefreshExplorer();
    }

    /// <summary>Attaches another database file, as ATTACH DATABASE does.</summary>
    [RelayCommand(CanExecute = nameof(IsOpen))]
    public async Task AttachAsync()
    {
        if (Database is null)
            return;

        // The file is picked first, then the alias.
        var path = await Dialogs.OpenFileAsync(Strings.AttachTitle, FileKind.Database);
        if (path is null)
            return;

        // SuggestedAlias gives a default the user can change. An empty or blank answer cancels.
        var alias = await Dialogs.AskTextAsync(Strings.AttachTitle, Strings.AttachAlias, SuggestedAlias(path));
        if (string.IsNullOrWhiteSpace(alias))
            return;

        // AttachPathAsync handles password prompts and errors. The tree is only rebuilt after a
        // successful attach.
        if (await AttachPathAsync(path, alias))
            RefreshExplorer();
    }

    // ------------------------------------------------------------------------
    // Pestañas
    // ------------------------------------------------------------------------

    [RelayCommand(CanExecute = nameof(IsOpen))]
    public void NewQuery() => NewQuery(string.Empty, null);

    /// <summary>Adds a tab with the given text and shows it. Used from history.</summary>
    public QueryTabViewModel NewQuery(string text, string? title)
    {
        // Counts every tab, so the number in a default title is the total of tabs opened so far in
        // the window.
        _queryNumber++;
        // Every new tab starts clean. Callers that load text decide its dirtiness afterwards.
        var tab = new QueryTabViewModel(this, title ?? string.Format(
            System.Globalization.CultureInfo.CurrentCulture, Strings.QueryTitle, _queryNumber), text)
        { IsDirty = false };
        // Adding and then selecting makes the new tab current, which also re-queries the tab
        // commands.
        Tabs.Add(tab);
        SelectedTab = tab;
        return tab;
    }

    [RelayCommand(CanExecute = nameof(HasTab))]
    public async Task CloseTabAsync(QueryTabViewModel? tab)
    {
        // With no argument, the current tab is the one closed.
        tab ??= SelectedTab;
        if (tab is null)
            return;

        // Asks only when the tab is dirty and has text; the question names the tab.
        if (tab.IsDirty && tab.Text.Length > 0
            && !await Dialogs.ConfirmAsync(Strings.AppTitle,
                string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.DiscardTab, tab.Title)))
            return;

        // The index is read before removal. The tab that slides into that place is selected, or
        // the new last one. Example: closing index 2 of 3 tabs selects index 1.
        var index = Tabs.IndexOf(tab);
        Tabs.Remove(tab);
        if (Tabs.Count > 0)
            SelectedTab = Tabs[Math.Min(index, Tabs.Count - 1)];
    }

    // ------------------------------------------------------------------------
    // Archivos SQL, historial y ejecución de scripts
    // ------------------------------------------------------------------------

    [RelayCommand(CanExecute = nameof(IsOpen))]
    public async Task OpenSqlFileAsync()
    {
        // A cancelled picker returns null and nothing happens.
        var path = await Dialogs.OpenFileAsync(Strings.OpenSqlTitle, FileKind.Sql);
        if (path is null)
            return;

        try
        {
            // The whole file becomes the tab text. The tab keeps the path for later saves and
            // starts clean.
            var text = await File.ReadAllTextAsync(path);
            var tab = NewQuery(text, Path.GetFileName(path));
            tab.FilePath = path;
            tab.IsDirty = false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Read failures are shown, and no tab is opened.
            await Dialogs.ShowMessageAsync(Strings.ErrorTitle, e.Message, isError: true);
        }
    }

    /// <summary>
    /// HasTab guards the non-null assertion, so SelectedTab is set whenever these run.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasTab))]
    public Task SaveSqlFileAsync() => SaveTabAsync(SelectedTab!, saveAs: false);

    [RelayCommand(CanExecute = nameof(HasTab))]
    public Task SaveSqlFileAsAsync() => SaveTabAsync(SelectedTab!, saveAs: true);

    /// <summary>Writes the text of a tab to its file, asking for one when it has none or when asked to.</summary>
    async Task SaveTabAsync(QueryTabViewModel? tab, bool saveAs)
    {
        // The null check covers callers outside the commands.
        if (tab is null)
            return;

        // A tab with no path, or Save As, asks for one. The suggestion is the tab title for a new
        // tab, or the current file name without extension, plus '.sql'.
        var path = tab.FilePath;
        if (saveAs || path is null)
        {
            path = await Dialogs.SaveFileAsync(Strings.SaveSqlTitle, FileKind.Sql,
                (tab.FilePath is null ? tab.Title : Path.GetFileNameWithoutExtension(tab.FilePath)) + ".sql");
            if (path is null)
                return;
        }

        try
        {
            // Writes UTF-8 without a byte-order mark. Path, title and dirty flag only change after
            // the write succeeds.
            await File.WriteAllTextAsync(path, tab.Text, new UTF8Encoding(false));
            tab.FilePath = path;
            tab.Title = Path.GetFileName(path);
            tab.IsDirty = false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            await Dialogs.ShowMessageAsync(Strings.ErrorTitle, e.Message, isError: true);
        }
    }

    /// <summary>Runs a script file in a new tab and shows its results there.</summary>
    [RelayCommand(CanExecute = nameof(IsOpen))]
    public async Task RunScriptAsync()
    {
        // Runs a file chosen by the user in a tab of its own.
        var path = await Dialogs.OpenFileAsync(Strings.RunScriptTitle, FileKind.Sql);
        if (path is null)
            return;

        // The script is loaded, shown with its file path, run at once, and then the tree is
        // rebuilt.
        string text;
        try
        {
            text = await File.ReadAllTextAsync(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            await Dialogs.ShowMessageAsync(Strings.ErrorTitle, e.Message, isError: true);
            return;
        }
        var tab = NewQuery(text, Path.GetFileName(path));
        tab.FilePath = path;
        tab.IsDirty = false;
        await tab.ExecuteAsync();
        RefreshExplorer();
    }

    /// <summary>Opens the history window; pasting one of its statements opens a tab.</summary>
    [RelayCommand(CanExecute = nameof(IsOpen))]
    public Task HistoryAsync()
    {
        // Without an open database, there is no history to show.
        if (History is null)
            return Task.CompletedTask;

        // Each statement taken from the history window opens in a new tab with a default title.
        var window = new HistoryViewModel(History, sql => NewQuery(sql, null));
        return Dialogs.ShowWindowAsync(window);
    }

    /// <summary>Opens the snippets window; pasting one of them writes it at the caret.</summary>
    [RelayCommand]
    public Task SnippetsAsync()
    {
        // InsertInEditor is the callback, so a snippet lands at the caret of whichever tab is
        // current at that moment.
        var window = new SnippetsViewModel(Snippets, InsertInEditor);
        return Dialogs.ShowWindowAsync(window);
    }

    /// <summary>Writes a block of SQL at the caret of the current tab, opening one when there is none.</summary>
    public void InsertInEditor(string text)
    {
        // Inserts at the caret of the current tab. With no tab, it opens one only while a database
        // is open, and otherwise the text is dropped.
        if (SelectedTab is { } tab)
        {
            tab.Insert(text);
            return;
        }

        if (IsOpen)
            NewQuery(text, null);
    }

    // ------------------------------------------------------------------------
    // Import and Export
    // ------------------------------------------------------------------------

    /// <summary>
    /// Writes the rows of a data file into a table.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsOpen))]
    public async Task ImportAsync()
    {
        // Works on a local copy of Database, checked for null before the file picker opens.
        var database = Database;
        if (database is null)
            return;

        // Offers the data file kinds that the import accepts.
        var path = await Dialogs.OpenFileAsync(Strings.ImportTitle, FileKind.ImportData);
        if (path is null)
            return;

        // The suggested target is the selected user table, or else the file name without
        // extension.
        string suggestion = SelectedNode is { IsUserTable: true, Table: { } selected }
            ? selected.Name : Path.GetFileNameWithoutExtension(path);
        var table = await Dialogs.AskTextAsync(Strings.ImportTitle, Strings.ImportTable, suggestion);
        if (string.IsNullOrWhiteSpace(table))
            return;

        // The name is trimmed before it is used, both for the import and for the final status.
        var target = table.Trim();
        // Connection and target are captured in locals before RunAsync moves the work to another
        // thread.
        var connection = database.Connection;
        var rows = 0L;
        var created = false;
        // Progress callbacks arrive on the worker thread, so each status update is posted to the
        // UI thread. Rows and created are assigned inside the lambda and read once it completes.
        var succeeded = await RunAsync(() => rows = DataTransfer.Import(connection, path, target, out created,
            n => Ui.Post(() => Status = string.Format(
                System.Globalization.CultureInfo.CurrentCulture, Strings.StatusImporting, n))));

        // A failed import has already been reported by RunAsync.
        if (!succeeded)
            return;

        // The message says whether the import created the table or added rows to an existing one.
        Status = string.Format(System.Globalization.CultureInfo.CurrentCulture,
            created ? Strings.ImportDoneCreated : Strings.ImportDone, rows, target);
        RefreshExplorer();
    }

    /// <summary>Exports the selected table.</summary>
    [RelayCommand(CanExecute = nameof(IsAnyTableSelected))]
    public Task ExportTableAsync()
    {
        // Exports the whole table, system tables included, as CSV by default.
        if (SelectedNode?.Table is not { } table)
            return Task.CompletedTask;
        return ExportAsync("SELECT * FROM " + table.QualifiedName, table.Name);
    }

    [RelayCommand(CanExecute = nameof(HasTab))]
    public Task ExportQueryAsync()
    {
        // Nothing happens when no tab is current.
        var tab = SelectedTab;
        if (tab is null)
            return Task.CompletedTask;

        // Solo lo que se ejecutaría al darle: la selección o lo que queda bajo el marcador.
        var (sql, _) = tab.SqlToRun();
        // Exports what the tab would run. Blank text does nothing; otherwise whitespace and
        // trailing semicolons are trimmed and a fixed base name is used for the file.
        return string.IsNullOrWhiteSpace(sql)
            ? Task.CompletedTask
            : ExportAsync(sql.Trim().TrimEnd(';'), "resultado");
    }

    /// <summary>
    /// The extension only shapes the suggested file name. DataTransfer.Export receives the chosen
    /// path and the name.
    /// </summary>
    public async Task ExportAsync(string sql, string name, string extension = ".csv")
    {
        var database = Database;
        if (database is null)
            return;

        // A cancelled save dialog ends the export before anything runs.
        var path = await Dialogs.SaveFileAsync(Strings.ExportTitle, FileKind.ExportData, name + extension);
        if (path is null)
            return;

        var connection = database.Connection;
        var rows = 0L;
        // The row count is assigned in the worker and only read when it succeeded.
        var succeeded = await RunAsync(() => rows = DataTransfer.Export(connection, sql, name, path));

        if (succeeded)
            Status = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Strings.ExportDone, rows, Path.GetFileName(path));
    }

    // ------------------------------------------------------------------------
    // Backup, dump, maintenance and diagnostics
    // ------------------------------------------------------------------------

    /// <summary>Writes a SQL dump of the open database, schema and data.</summary>
    [RelayCommand(CanExecute = nameof(IsOpen))]
    public async Task DumpAsync()
    {
        // Works on a local copy of Database, as the other maintenance commands do.
        var database = Database;
        if (database is null)
            return;

        // The suggestion is the display name without extension plus '.sql'.
        var path = await Dialogs.SaveFileAsync(Strings.DumpTitle, FileKind.Sql,
            Path.GetFileNameWithoutExtension(database.DisplayName) + ".sql");
        if (path is null)
            return;

        var connection = database.Connection;
        var succeeded = await RunAsync(() =>
        {
            // The writer is created and disposed inside the worker, so the file is closed before
            // RunAsync reports success. The existing file is overwritten, not appended.
            using var writer = new StreamWriter(path, false, new UTF8Encoding(false));
            Dumper.Dump(connection, null, writer);
        });

        if (succeeded)
            Status = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Strings.DumpDone, Path.GetFileName(path));
    }

    [RelayCommand(CanExecute = nameof(IsOpen))]
    public async Task BackupAsync()
    {
        var database = Database;
        if (database is null)
            return;

        // The suggestion is the name, a dash, the date as yyyyMMdd, a dash, the time as HHmm, then
        // the database extension. Invariant culture keeps the digits plain.
        var suggestion = Path.GetFileNameWithoutExtension(database.DisplayName)
            + "-" + DateTime.Now.ToString("yyyyMMdd-HHmm", System.Globalization.CultureInfo.InvariantCulture)
            + ".tallelin";
        var path = await Dialogs.SaveFileAsync(Strings.BackupTitle, FileKind.Database, suggestion);
        if (path is null)
            return;

        // The status says when the backup was taken of an encrypted database.
        var succeeded = await RunAsync(() => database.Backup(path));
        if (succeeded)
            Status = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                database.IsEncrypted ? Strings.BackupDoneEncrypted : Strings.BackupDone, Path.GetFileName(path));
    }

    [RelayCommand(CanExecute = nameof(IsOpen))]
    public async Task VacuumAsync()
    {
        var database = Database;
        // The && skips RunAsync when nothing is open, and succeeded is then false.
        var succeeded = database is not null && await RunAsync(() => database.Execute("VACUUM"));
        if (succeeded)
            Status = Strings.VacuumDone;
    }

    [RelayCommand(CanExecute = nameof(IsOpen))]
    public async Task CheckpointAsync()
    {
        var database = Database;
        // Same pattern as VacuumAsync, sending a different statement to the engine.
        var succeeded = database is not null && await RunAsync(() => database.Execute("CHECKPOINT"));
        if (succeeded)
            Status = Strings.CheckpointDone;
    }

    [RelayCommand(CanExecute = nameof(IsOpen))]
    public async Task IntegrityCheckAsync()
    {
        var database = Database;
        if (database is null)
            return;

        var problems = new List<string>();
        // The list is replaced inside the worker. Any list that comes back opens the report, one
        // row per entry.
        if (!await RunAsync(() => problems = database.IntegrityCheck()))
            return;

        var rows = new List<ReportRow>();
        // Rows are numbered from 1 in the current culture.
        for (var i = 0; i < problems.Count; i++)
            rows.Add(new ReportRow((i + 1).ToString(System.Globalization.CultureInfo.CurrentCulture), problems[i]));
        await Dialogs.ShowWindowAsync(new ReportViewModel(Strings.IntegrityTitle, "#", Strings.IntegrityResult, rows));
    }

    [RelayCommand(CanExecute = nameof(IsOpen))]
    public async Task ForeignKeyCheckAsync()
    {
        var database = Database;
        if (database is null)
            return;

        var problems = new List<string[]>();
        // Each problem is read as at least three fields: p[0] and p[1] fill the row label, and
        // p[2] fills the parent text.
        if (!await RunAsync(() => problems = database.ForeignKeyCheck()))
            return;

        var rows = new List<ReportRow>();
        foreach (var p in problems)
            rows.Add(new ReportRow(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Strings.ForeignKeyCheckRow, p[0], p[1]),
                string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.ForeignKeyCheckParent, p[2])));
        // A clean check gets one 'ok' row, so the report is never blank.
        if (rows.Count == 0)
            rows.Add(new ReportRow("ok", Strings.ForeignKeyCheckOk));
        await Dialogs.ShowWindowAsync(new ReportViewModel(Strings.ForeignKeyCheckTitle,
            Strings.ForeignKeyCheckRowHeader, Strings.ForeignKeyCheckParentHeader, rows));
    }

    [RelayCommand(CanExecute = nameof(IsOpen))]
    public async Task AnalyzeAsync()
    {
        var database = Database;
        // After a successful ANALYZE, the statistics report opens straight away.
        var succeeded = database is not null && await RunAsync(() => database.Execute("ANALYZE"));
        if (succeeded)
        {
            Status = Strings.AnalyzeDone;
            await StatisticsAsync();
        }
    }

    [RelayCommand(CanExecute = nameof(IsOpen))]
    public Task StatisticsAsync()
    {
        var database = Database;
        if (database is null)
            return Task.CompletedTask;

        var rows = new List<ReportRow>();
        // Each entry is labelled with its table, or table.index when it belongs to an index.
        foreach (var s in database.Statistics())
            rows.Add(new ReportRow(s.Index is null ? s.Table : s.Table + "." + s.Index, s.Stat));

        // An empty set becomes one explanatory row.
        if (rows.Count == 0)
            rows.Add(new ReportRow(string.Empty, Strings.StatisticsEmpty));

        return Dialogs.ShowWindowAsync(new ReportViewModel(
            Strings.StatisticsTitle, Strings.StatisticsObject, Strings.StatisticsValue, rows));
    }

    /// <summary>
    /// Shows the database metadata the engine exposes, plus whether the file is encrypted.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsOpen))]
    public Task InfoAsync()
    {
        var database = Database;
        if (database is null)
            return Task.CompletedTask;

        // The encryption flag comes from the database object and is always the first row. Engine
        // properties follow, and a failure to read them adds one error row instead of a dialog.
        var rows = new List<ReportRow>
        {
            new(Strings.InfoEncrypted, database.IsEncrypted ? Strings.Yes : Strings.No),
        };
        try
        {
            foreach (var (property, value) in database.Info())
                rows.Add(new ReportRow(property, value));
        }
        catch (TalleLinException e)
        {
            rows.Add(new ReportRow(Strings.ErrorTitle, e.Message));
        }

        return Dialogs.ShowWindowAsync(new ReportViewModel(
            Strings.InfoTitle, Strings.InfoProperty, Strings.InfoValue, rows));
    }

    /// <summary>
    /// Asks for a new password and rekeys the open database.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsOpen))]
    public async Task ChangePasswordAsync()
    {
        var database = Database;
        if (database is null)
            return;

        // Only encrypted files can be rekeyed here. A plain file gets a message.
        if (!database.IsEncrypted)
        {
            await Dialogs.ShowMessageAsync(Strings.ChangePasswordTitle, Strings.RekeyNotEncrypted);
            return;
        }

        // Cancel gives null and stops. An empty answer is allowed and handled below.
        var typed = await Dialogs.AskPasswordAsync(Strings.ChangePasswordTitle, Strings.ChangePasswordMessage,
            confirm: true);
        if (typed is null)
            return;

        // An empty value removes the password: the file becomes unencrypted.
        if (await RunAsync(() => database.Rekey(typed.Length == 0 ? null : typed)))
        {
            // IsEncrypted is raised by hand because Database itself did not change, while removing
            // the password can flip the flag.
            Status = typed.Length == 0 ? Strings.PasswordRemoved : Strings.PasswordChanged;
            OnPropertyChanged(nameof(IsEncrypted));
        }
    }

    /// <summary>Writes an encrypted (or plain) copy of the open database.</summary>
    [RelayCommand(CanExecute = nameof(IsOpen))]
    public async Task EncryptedCopyAsync()
    {
        var database = Database;
        if (database is null)
            return;

        // The suggestion is the display name without extension plus a fixed suffix.
        var suggestion = Path.GetFileNameWithoutExtension(database.DisplayName) + "-cifrada.tallelin";
        var path = await Dialogs.SaveFileAsync(Strings.EncryptedCopyTitle, FileKind.Database, suggestion);
        if (path is null)
            return;

        // Cancel stops before anything is written.
        var typed = await Dialogs.AskPasswordAsync(Strings.EncryptedCopyTitle, Strings.EncryptedCopyMessage,
            confirm: true);
        if (typed is null)
            return;

        // An empty password writes a plain file.
        if (await RunAsync(() => database.CopyTo(path, typed.Length == 0 ? null : typed)))
            Status = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Strings.EncryptedCopyDone, Path.GetFileName(path));
    }

    // ------------------------------------------------------------------------
    // Server transfer and Database Server
    // ------------------------------------------------------------------------

    /// <summary>Opens the server transfer window, taking the selected table (if any) as default.</summary>
    [RelayCommand(CanExecute = nameof(IsOpen))]
    public Task ServerTransferAsync() => Dialogs.ShowWindowAsync(new ServerTransferViewModel(
        Database!, Settings, Dialogs, SelectedNode is { IsUserTable: true } ? SelectedNode.Text : null,
        RefreshExplorer));

    /// <summary>Opens the Database Server window.</summary>
    [RelayCommand(CanExecute = nameof(IsOpen))]
    public Task DatabaseServerAsync() => Dialogs.ShowWindowAsync(new DatabaseServerViewModel(Database!, Settings, Dialogs));

    // ------------------------------------------------------------------------
    // Idioma
    //
    // Cambiar de idioma se hace al volver a abrir la ventana.
    // ------------------------------------------------------------------------

    /// <summary>The skins the window offers, in the order of the menu.</summary>
    public IReadOnlyList<Skin> Skins => Skin.All;

    /// <summary>
    /// The key that is saved and applied is the resolved skin's Key, not the raw parameter.
    /// </summary>
    [RelayCommand]
    public void SetSkin(string? key)
    {
        var skin = Skin.For(key);
        Settings.Theme = skin.Key;
        Settings.Save();
        // Saved first, then applied to the running window, then named in the status.
        Dialogs.SetTheme(skin.Key);
        Status = string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.StatusTheme, skin.Name);
    }

    /// <summary>The languages the window offers, in the order of the menu.</summary>
    public IReadOnlyList<LanguageOption> Languages => _languages ??= new[]
    {
        new LanguageOption("auto", Strings.LanguageAuto, IsLanguage("auto")),
        new LanguageOption("es", Strings.LanguageSpanish, IsLanguage("es")),
        new LanguageOption("en", Strings.LanguageEnglish, IsLanguage("en")),
    };

    /// <summary>
    /// Compares the saved language with a menu key, ignoring case.
    /// </summary>
    bool IsLanguage(string key) => string.Equals(Settings.Language, key, StringComparison.OrdinalIgnoreCase);

    /// <summary>Raised when the window must close to be opened again in another language.</summary>
    public event EventHandler? RestartRequested;

    [RelayCommand]
    public async Task SetLanguageAsync(string? key)
    {
        // The choice is saved first, so it takes effect at the next start even if the user
        // declines the restart now.
        Settings.Language = key;
        Settings.Save();

        // The menu shows the check: move it to the language just chosen.
        foreach (var option in Languages)
            option.IsChecked = option.Key == key;

        // The status names the chosen language using the menu option's text.
        var name = Languages.First(option => option.Key == key).Name;
        Status = string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.StatusLanguage, name);

        // Only a language that resolves differently from the running one asks to restart. The menu
        // caption, with its underscore removed, becomes the dialog title.
        bool restart = UiLanguage.Resolve(key) != UiLanguage.Current && await Dialogs.ConfirmAsync(
            Strings.MenuLanguage.Replace("_", string.Empty, StringComparison.Ordinal), Strings.LanguageRestart);

        // The event only signals. Closing and reopening the window is left to the listener.
        if (restart)
            RestartRequested?.Invoke(this, EventArgs.Empty);
    }

    // ------------------------------------------------------------------------
    // Ayuda
    // ------------------------------------------------------------------------

    [RelayCommand]
    public Task AboutAsync() => Dialogs.ShowWindowAsync(new AboutViewModel());

    /// <summary>Abre el PDF de la guía de la DLL, en el idioma de la interfaz.</summary>
    [RelayCommand]
    public async Task OpenDllGuideAsync()
    {
        // An English UI picks the English guide file. Any other language gets the other file.
        bool english = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "en";
        var path = Path.Combine(AppContext.BaseDirectory, "Docs",
            english ? "TalleLin-DLL-Guide.pdf" : "TalleLin-Guia-DLL.pdf");
        try
        {
            // The viewer is built here, so a missing or unreadable file, or a missing native
            // library, is caught and reported with the path and the error text.
            Dialogs.ShowWindow(new PdfViewerViewModel(Dialogs, path, Strings.DllGuideTitle));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or InvalidDataException or DllNotFoundException or EntryPointNotFoundException)
        {
            await Dialogs.ShowMessageAsync(Strings.DllGuideTitle,
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Strings.DllGuideMissing, path, e.Message), isError: true);
        }
    }

    [RelayCommand]
    public Task OpenUpdate()
    {
        // Hides the notice before opening the update window.
        UpdateMessage = null;
        return FindUpdatesAsync();
    }

    /// <summary>
    /// Opens the update window.
    /// </summary>
    [RelayCommand]
    public Task FindUpdatesAsync() => Dialogs.ShowWindowAsync(new UpdateViewModel(Dialogs));

    [RelayCommand]
    public void DismissUpdate() => UpdateMessage = null;

    /// <summary>Looks for a newer version in the background, once the window is up.</summary>
    public async Task CheckForUpdatesAsync()
    {
        // Does nothing when turned off. A null result means no newer version, and the notice stays
        // hidden.
        if (!Settings.CheckForUpdates)
            return;
        var found = await UpdateChecker.CheckAsync(ProductInfo.Version);
        if (found is not null)
        {
            // A result without its own link falls back to a fixed address. The message shows the
            // found version.
            UpdateUrl = found.Url ?? "https://www.vendor.example";
            UpdateMessage = string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.UpdateAvailable, found.Version);
        }
    }

    // ------------------------------------------------------------------------
    // Export and print
    // ------------------------------------------------------------------------

    [RelayCommand(CanExecute = nameof(IsOpen))]
    public Task ExportCurrentAsync(string? format)
    {
        // A result wins over the explorer.
        if (SelectedTab is { } tab)
        {
            // A tab with results exports its selected result, or else its first. The format
            // defaults to csv.
            if ((tab.SelectedResult ?? (tab.Results.Count > 0 ? tab.Results[0] : null)) is { } result)
                return ExportResultAsync(result, format ?? ResultExport.Csv);
        }

        // Without a result, a table node is exported only for csv, xlsx, json or sql. Pdf, print
        // and markdown need a result.
        if (SelectedNode?.Table is { } table
            && (format == ResultExport.Csv || format == ResultExport.Excel || format == ResultExport.Json || format == ResultExport.Sql))
            return ExportAsync("SELECT * FROM " + table.QualifiedName, table.Name, "." + format);

        // The message tells apart nothing selected from a table chosen with a format that needs a
        // result.
        return Dialogs.ShowMessageAsync(Strings.ToolExport, SelectedNode?.Table is null
            ? Strings.ExportNothing : Strings.PdfNoResult);
    }

    /// <summary>Exports the shown rows of one result, in its current filtered order.</summary>
    public async Task ExportResultAsync(ResultViewModel result, string format)
    {
        // The owning tab is looked up, because the result may come from a tab that is no longer
        // current. The selected tab is the fallback.
        var tab = OwnerOf(result) ?? SelectedTab;

        // Pdf and print both need a tab, for the title. With no tab, nothing happens.
        if (format == ResultExport.Pdf)
        {
            if (tab is not null)
                await ResultPdfAsync(tab, result, print: false);
            return;
        }

        if (format == ResultExport.Print)
        {
            if (tab is not null)
                await ResultPdfAsync(tab, result, print: true);
            return;
        }

        // A Markdown table, copied to the clipboard.
        if (format == ResultExport.Markdown)
        {
            // Copies the rows as currently shown, and the status gives the visible row count.
            await Dialogs.SetClipboardAsync(ResultExport.ToMarkdown(result.Result, result.View,
                result.ViewFirstColumn));
            Status = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Strings.ExportMarkdownCopied, result.VisibleCount);
            return;
        }

        // CSV unless another known format was asked for.
        var flavour = format is ResultExport.Excel or ResultExport.Json or ResultExport.Sql ? format : ResultExport.Csv;
        // The file name comes from the result's source table, or a default name for results
        // without one.
        var name = result.SourceTable?.Name ?? Strings.ExportDefaultName;
        // An unknown format is exported as csv, and the suggested file carries that extension.
        var path = await Dialogs.SaveFileAsync(Strings.ExportTitle, FileKind.ExportData, name + "." + flavour);
        if (path is null)
            return;

        long rows = 0;
        // Writes the rows through View and ViewFirstColumn, so filters and sort order carry into
        // the file.
        bool succeeded = await RunAsync(() => rows = ResultExport.Write(
            result.Result, result.View, result.ViewFirstColumn, name, path));
        if (succeeded)
            Status = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Strings.ExportDone, rows, Path.GetFileName(path));
    }

    /// <summary>The tab a result belongs to, for a menu closed over the tab that had it.</summary>
    QueryTabViewModel? OwnerOf(ResultViewModel result)
    {
        // Linear search by reference over every tab's results. It gives null when the owning tab
        // is gone.
        foreach (var tab in Tabs)
            if (tab.Results.Contains(result))
                return tab;
        return null;
    }

    [RelayCommand(CanExecute = nameof(HasTab))]
    public Task ResultPdfAsync() => ResultToPdfAsync(print: false);

    [RelayCommand(CanExecute = nameof(HasTab))]
    public Task PrintResultAsync() => ResultToPdfAsync(print: true);

    [RelayCommand(CanExecute = nameof(IsOpen))]
    public Task SchemaPdfAsync() => SchemaToPdfAsync(print: false);

    [RelayCommand(CanExecute = nameof(IsOpen))]
    public Task PrintSchemaAsync() => SchemaToPdfAsync(print: true);

    async Task ResultToPdfAsync(bool print)
    {
        var tab = SelectedTab;
        if (tab is null)
            return;

        // Uses the selected result, or the first one. A tab with no results gets a message.
        var result = tab.SelectedResult ?? (tab.Results.Count > 0 ? tab.Results[0] : null);
        if (result is null)
        {
            await Dialogs.ShowMessageAsync(Strings.MenuResultPdf, Strings.PdfNoResult);
            return;
        }

        await ResultPdfAsync(tab, result, print);
    }

    /// <summary>Writes one result as a PDF, to save or to print.</summary>
    Task ResultPdfAsync(QueryTabViewModel tab, ResultViewModel result, bool print)
    {
        // One result among several says which it was, so they sort in order.
        var title = tab.Results.Count > 1
            ? tab.Title + " · " + string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Strings.PdfResultNumber, result.Number)
            : tab.Title;
        // The build is passed as a delegate, so WritePdfAsync runs it off the UI thread after the
        // path is known. Example: result 2 of three in tab 'Sales' gets the tab name, a middle dot
        // and the numbered label.
        return WritePdfAsync(title, print, () => PdfExports.Result(
            title, result.Result, result.View, result.ViewFirstColumn));
    }

    async Task SchemaToPdfAsync(bool print)
    {
        // Works on a local copy of Database, which is also passed into the PDF build.
        var database = Database;
        if (database is null)
            return;

        // Fresh, so the document matches what the explorer shows at that moment.
        RefreshExplorer();
        // Schema can still be null if no load ever succeeded, and then nothing is written.
        if (Schema is not { } schema)
            return;

        // The display name without extension goes into the formatted title.
        var title = Path.GetFileNameWithoutExtension(database.DisplayName);
        await WritePdfAsync(string.Format(System.Globalization.CultureInfo.CurrentCulture,
            Strings.PdfSchemaTitle, title), print, () => PdfExports.Schema(database.DisplayName, schema));
    }

    async Task WritePdfAsync(string title, bool print, Func<byte[]> build)
    {
        string path;
        if (print)
        {
            // Print writes to an app folder in the temp directory with a time suffix, with no
            // dialog. Example: title 'Report' at 09:30:15 gives 'Report-093015.pdf'.
            var folder = Path.Combine(Path.GetTempPath(), "TalleLin Studio");
            Directory.CreateDirectory(folder);
            path = Path.Combine(folder, SafeFileName(title) + "-"
                + DateTime.Now.ToString("HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".pdf");
        }
        else
        {
            // Save asks for a path, suggesting the cleaned title. Cancel stops before the PDF is
            // built.
            var saved = await Dialogs.SaveFileAsync(Strings.PdfSaveTitle, FileKind.Pdf, SafeFileName(title) + ".pdf");
            if (saved is null)
                return;
            path = saved;
        }

        // The bytes are filled inside the worker. A failed build has been reported by RunAsync,
        // and no file is written.
        var bytes = Array.Empty<byte>();
        if (!await RunAsync(() => bytes = build()))
            return;

        try
        {
            // Writing is handled separately from RunAsync, so a disk error gets its own message
            // after a successful build.
            await File.WriteAllBytesAsync(path, bytes);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            await Dialogs.ShowMessageAsync(Strings.ErrorTitle, e.Message, isError: true);
            return;
        }

        // A printed copy is the file in the right program, where Print works like any report.
        if (print)
        {
            // The file is handed to the system to open, and printing is left to that program.
            Dialogs.OpenFile(path);
            Status = Strings.PdfPrintOpened;
        }
        else
        {
            Status = string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.PdfSaved, Path.GetFileName(path));
        }
    }

    /// <summary>
    /// Replaces every character not allowed in file names with '_' and trims. Example: 'a/b: c'
    /// gives 'a_b_ c' where both are invalid. An empty result falls back to a fixed name.
    /// </summary>
    static string SafeFileName(string text)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var chars = text.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
            if (Array.IndexOf(invalid, chars[i]) >= 0)
                chars[i] = '_';

        var result = new string(chars).Trim();
        return result.Length == 0 ? "tallelin" : result;
    }

    // ------------------------------------------------------------------------
    // Log, pragmas and projects
    // ------------------------------------------------------------------------

    /// <summary>The project file last opened or saved, for the title and the default name.</summary>
    public string? ProjectPath { get; private set; }

    /// <summary>
    /// Statements picked from the shared log open in a new tab, but only while a database is open.
    /// </summary>
    [RelayCommand]
    public Task SqlLogAsync() => Dialogs.ShowWindowAsync(new SqlLogViewModel(SqlLog.Shared, Dialogs, InsertInNewTab));

    [RelayCommand(CanExecute = nameof(IsOpen))]
    public Task PragmasAsync() => Database is null ? Task.CompletedTask : Dialogs.ShowWindowAsync(new PragmasViewModel(
        Database, Settings, text => Status = text));

    [RelayCommand(CanExecute = nameof(IsOpen))]
    public async Task SaveProjectAsync()
    {
        // Works on a local copy of Database; the project is built from it by CurrentProject.
        var database = Database;
        if (database is null)
            return;

        // The suggestion reuses the last project's name, or else the database's display name
        // without extension.
        var suggestion = (ProjectPath is not null
            ? Path.GetFileNameWithoutExtension(ProjectPath)
            : Path.GetFileNameWithoutExtension(database.DisplayName)) + StudioProject.Extension;
        var path = await Dialogs.SaveFileAsync(Strings.ProjectSaveTitle, FileKind.Project, suggestion);
        if (path is null)
            return;

        // The project extension is added only when the name has no extension at all. A name with
        // another extension is kept.
        if (!path.EndsWith(StudioProject.Extension, StringComparison.OrdinalIgnoreCase)
            && Path.GetExtension(path).Length == 0)
            path += StudioProject.Extension;

        try
        {
            // ProjectPath changes only after the save succeeds.
            CurrentProject().Save(path);
            ProjectPath = path;
            Status = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Strings.ProjectSaved, Path.GetFileName(path));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or TalleLinException)
        {
            await Dialogs.ShowMessageAsync(Strings.ErrorTitle, e.Message, isError: true);
        }
    }

    [RelayCommand]
    public async Task OpenProjectAsync()
    {
        // A cancelled picker does nothing.
        var path = await Dialogs.OpenFileAsync(Strings.ProjectOpenTitle, FileKind.Project);
        if (path is not null)
            await OpenProjectPathAsync(path);
    }

    /// <summary>
    /// Opens a project: its database, its attachments, its tabs and their edit targets.
    /// </summary>
    public async Task<bool> OpenProjectPathAsync(string path)
    {
        StudioProject project;
        try
        {
            // Unreadable or malformed files stop here with a message, before any database is
            // touched.
            project = StudioProject.Load(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException)
        {
            await Dialogs.ShowMessageAsync(Strings.ErrorTitle, e.Message, isError: true);
            return false;
        }

        // May prompt for a password. On success, SetDatabase has already replaced the tabs with
        // one empty tab, which stays ahead of the project's tabs.
        if (!await OpenPathAsync(project.Database))
            return false;

        // Whatever the project left attached comes back attached; ones that will not open
        // are skipped rather than failing the whole project.
        var missed = new List<string>();
        // Each attachment is tried once without a prompt. Any TalleLinException adds its alias to
        // missed, and the loop goes on.
        foreach (var attachment in project.Attached)
        {
            try
            {
                // OpenPathAsync returned true, so Database is set here.
                Database!.Attach(attachment.Path, attachment.Alias);
            }
            catch (TalleLinException)
            {
                missed.Add(attachment.Alias);
            }
        }

        // The tree and Schema were built before the attachments; rebuilt so both show them.
        if (project.Attached.Count > 0)
            RefreshExplorer();

        // Tabs are recreated in stored order, with title, file path and dirty flag.
        foreach (var stored in project.Tabs)
        {
            var tab = NewQuery(stored.Text, stored.Title);
            tab.FilePath = stored.FilePath;
            tab.IsDirty = stored.IsDirty;
            // Edit targets are matched by schema and name, ignoring case, against the cached
            // Schema. A missing schema means main, and an unknown table leaves the tab without
            // one.
            if (stored.EditTable is not null)
                tab.EditTable = FindTable(stored.EditSchema ?? "main", stored.EditTable);
        }

        // An out-of-range stored index leaves the most recently added tab selected.
        if (project.SelectedTab >= 0 && project.SelectedTab < Tabs.Count)
            SelectedTab = Tabs[project.SelectedTab];

        ProjectPath = path;
        // The status lists, by alias, any attachments that were skipped.
        Status = missed.Count == 0
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.ProjectOpened, Path.GetFileName(path))
            : string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.ProjectOpenedSkipped,
                Path.GetFileName(path), string.Join(", ", missed));
        return true;
    }

    /// <summary>What is open now, as a project file.</summary>
    public StudioProject CurrentProject()
    {
        // Needs an open database, and throws when there is none.
        var database = Database ?? throw new InvalidOperationException();
        var project = new StudioProject { Database = database.Path };

        // Attachments are read from the live connection, not from the tree.
        foreach (var (alias, file) in database.AttachedDatabases())
            project.Attached.Add(new ProjectAttachment { Alias = alias, Path = file });

        foreach (var tab in Tabs)
        {
            // A grid knows the table it covers: that is the binding to save with it.
            var source = EditedTable(tab);
            // Each tab is saved with its title, text, file path, dirty flag and the schema and
            // name of its edit target.
            project.Tabs.Add(new ProjectTab
            {
                Title = tab.Title,
                Text = tab.Text,
                FilePath = tab.FilePath,
                IsDirty = tab.IsDirty,
                EditSchema = source?.Schema,
                EditTable = source?.Name,
            });
        }

        // -1 stores no selection, which OpenProjectPathAsync treats as out of range.
        project.SelectedTab = SelectedTab is null ? -1 : Tabs.IndexOf(SelectedTab);
        return project;
    }

    static SchemaTable? EditedTable(QueryTabViewModel tab)
    {
        // The table being edited, or else the table the first grid came from.
        return tab.EditTable ?? (tab.Results.Count > 0 ? tab.Results[0].SourceTable : null);
    }

    /// <summary>
    /// Attaches a file that might be under a key: asks for it and tries again, until it
    /// opens, the user cancels, or the page says something else is wrong.
    /// </summary>
    async Task<bool> AttachPathAsync(string path, string alias)
    {
        // Works on a local copy of Database and gives false when nothing is open.
        var database = Database;
        if (database is null)
            return false;

        // The first try has no password.
        string? password = null;
        while (true)
        {
            try
            {
                // The alias is trimmed here, so the typed value with spaces never reaches the
                // engine.
                database.Attach(path, alias.Trim(), password);
                return true;
            }
            catch (SqlException e)
            {
                // A SqlException ends the attempt with an error shown.
                await Dialogs.ShowMessageAsync(Strings.ErrorTitle, e.Message, isError: true);
                return false;
            }
            catch (TalleLinException e)
            {
                // Any other engine error leads to a password prompt and another try. A wrong
                // password just asks again, until the attach works or the user cancels.
                password = await Dialogs.AskPasswordAsync(Strings.PasswordTitle,
                    e.Message + "\n\n" + string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        Strings.PasswordPrompt, Path.GetFileName(path)));
                if (password is null)
                    return false;
                // And around again: the same call, with the password now.
            }
        }
    }

    /// <summary>The real schema of a table, named as the project file stored it.</summary>
    SchemaTable? FindTable(string schema, string name)
    {
        // With no schema loaded, no table can be matched.
        if (Schema is null)
            return null;
        foreach (var table in Schema.AllTables)
            if (string.Equals(table.Schema, schema, StringComparison.OrdinalIgnoreCase)
                && string.Equals(table.Name, name, StringComparison.OrdinalIgnoreCase))
                return table;
        return null;
    }

    /// <summary>
    /// Callback for the SQL log window, and a no-op while nothing is open.
    /// </summary>
    void InsertInNewTab(string sql)
    {
        if (Database is not null)
            NewQuery(sql, null);
    }

    // ------------------------------------------------------------------------
    // Utilidades
    // ------------------------------------------------------------------------

    /// <summary>Runs <paramref name="action"/> off the UI thread, showing "working" while it goes.</summary>
    async Task<bool> RunAsync(Action action)
    {
        // Shows the working status, then awaits the action on the thread pool, so callers resume
        // here with the values their lambda assigned.
        Status = Strings.StatusWorking;
        try
        {
            await Task.Run(action);
            Status = Strings.StatusReady;
            return true;
        }
        catch (Exception e) when (e is TalleLinException or ToolException or IOException
            or UnauthorizedAccessException or InvalidOperationException or FormatException
            or System.Text.Json.JsonException or InvalidDataException)
        {
            // Only the listed exception types become a dialog and false. Any other type reaches
            // the caller.
            Status = Strings.StatusReady;
            await Dialogs.ShowMessageAsync(Strings.ErrorTitle, e.Message, isError: true);
            return false;
        }
    }

    void ReloadRecent()
    {
        // Clears and refills instead of diffing, so the list matches the settings exactly.
        RecentFiles.Clear();
        foreach (var recent in Settings.RecentFiles)
            RecentFiles.Add(recent);
    }

    /// <summary>An alias made from the file name: letters and digits, never starting with a digit.</summary>
    static string SuggestedAlias(string path)
    {
        // Example: '9 lives.db' gives '9_lives', which starts with a digit and so becomes
        // 'db_9_lives'. An empty name gives 'db_'.
        var builder = new StringBuilder();
        var name = Path.GetFileNameWithoutExtension(path);
        foreach (var ch in name)
            builder.Append(char.IsLetterOrDigit(ch) ? ch : '_');
        return builder.Length == 0 || char.IsDigit(builder[0]) ? "db_" + builder : builder.ToString();
    }

    /// <summary>
    /// CanExecute for every command that needs a current tab.
    /// </summary>
    bool HasTab() => SelectedTab is not null;
}
