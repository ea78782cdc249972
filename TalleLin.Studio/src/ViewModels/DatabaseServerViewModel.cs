/*
 * Drives a screen that sends the chosen local tables to a server engine, either creating them
 * there (export) or reconciling a server copy (sync). Every server action goes through BusyAsync,
 * which asks for a missing password, offers to create a missing database, runs the work on the
 * thread pool and turns failures into Error or a resumable stop. Progress reports come back off
 * the UI thread and are posted to ShowProgress, which matches them to Steps by one-based table
 * number. When a ServerRunException stops a run, StopRun stores a closure in _retry that reruns
 * the same options carrying the library's resume point, so a retry skips Begin and keeps the step
 * list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using TalleLin.Studio.Interop;
using TalleLin.Studio.Resources;
using TalleLin.Studio.Services;
using TalleLin.Tools;

namespace TalleLin.Studio.ViewModels;

/// <summary>
/// Ships the tables of an Dravonix database to a SQL server, or brings a server's copy of them up to
/// date, in the selected engine's dialect.
/// </summary>
public sealed partial class DatabaseServerViewModel : ObservableObject
{
    /// <summary>
    /// The open local database: the source of the table list, the row counts and the exported data.
    /// </summary>
    private readonly StudioDatabase _database;
    private readonly StudioSettings _settings;
    private readonly IDialogService _dialogs;
    /// <summary>
    /// Exists only while BusyAsync is running; Cancel and Close signal it, and BusyAsync disposes
    /// it and sets it back to null.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// The resume closure built by StopRun; StartRun, Begin and a change of connection string clear
    /// it, and RetryCommand can run only while it is set.
    /// </summary>
    private Func<Task>? _retry;
    /// <summary>
    /// Local row totals for the running tables, in Steps order, so index TableNumber - 1 gives the
    /// size of the current table.
    /// </summary>
    private long[] _rowCounts = [];

    public DatabaseServerViewModel(StudioDatabase database, StudioSettings settings, IDialogService dialogs)
    {
        _database = database;
        _settings = settings;
        _dialogs = dialogs;

        // Connections is created before SelectedDialect is set, because setting SelectedDialect
        // calls OnSelectedDialectChanged, which reads from Connections; the lambda reads the
        // engine and string each time it runs.
        Connections = new ServerConnectionList(settings, dialogs, ApplyConnection, () => new(SelectedDialect.Engine.ToString(), ConnectionString));

        var dialects = new List<IDatabaseDialect>();
        foreach (var dialect in Interop.Dialects.All)
        {
            // Only engines that DatabaseExport supports are offered.
            if (DatabaseExport.Supports(dialect.Engine)) dialects.Add(dialect);
        }

        Dialects = dialects;
        // This needs at least one supported engine, since an empty list has no first item; the
        // assignment also loads that engine's saved connection string.
        SelectedDialect = dialects[0];

        foreach (var table in DravonixSchema.Tables(database.Connection)) Tables.Add(new(table));
    }

    /// <summary>The engines this studio can ship databases to.</summary>
    public IReadOnlyList<IDatabaseDialect> Dialects { get; }

    /// <summary>The server history this screen reads and remembers, one list per engine.</summary>
    public ServerConnectionList Connections { get; }

    /// <summary>The name of the database being exported.</summary>
    public string FileName => _database.DisplayName;

    /// <summary>Which of the waiting, running, failed or finished look the dialog is showing for a move.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsRunVisible), nameof(IsWaiting))]
    private TransferState _runState = TransferState.Idle;

    /// <summary>Whether the animated server-move display is on screen, whatever it is in.</summary>
    public bool IsRunVisible => RunState != TransferState.Idle;

    /// <summary>Whether the server is still being worked out, which reads as waiting rather than moving.</summary>
    public bool IsWaiting => IsBusy && RunState != TransferState.Running;

    /// <summary>The name on the server icon, after the engine it was told to use.</summary>
    [ObservableProperty] private string _serverName = string.Empty;

    /// <summary>The server the move goes to, as suggested from the connection string.</summary>
    [ObservableProperty] private string _serverHost = string.Empty;

    /// <summary>What the animation line is saying right now.</summary>
    [ObservableProperty] private string? _animationText;

    /// <summary>Overall progress of the transfer, between zero and one hundred.</summary>
    [ObservableProperty] private double _overallProgress;

    /// <summary>The label on the retry button when there is a stopped table to resume from.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(RetryCommand))] private string? _retryText;

    /// <summary>
    /// Runs on the reporting thread, before the UI update is posted, with every progress report.
    /// </summary>
    internal Action<ExportProgress>? ProgressHook { get; set; }

    /// <summary>
    /// The engine to ship to or sync with, and with it the sample connection string.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SampleConnectionString))]
    private IDatabaseDialect _selectedDialect = null!;

    /// <summary>The connection-string template for the selected engine, shown under the field.</summary>
    public string SampleConnectionString => SelectedDialect.SampleConnectionString;

    /// <summary>The server connection string.</summary>
    [ObservableProperty] private string _connectionString = string.Empty;

    /// <summary>The password entered apart; it is added to the connection string when sent.</summary>
    [ObservableProperty] private string? _password;

    /// <summary>What the test connection button last found, shown under the connection string.</summary>
    [ObservableProperty] private string? _connectionStatus;

    /// <summary>Where the tables go; left empty, an engine's connection default is used.</summary>
    [ObservableProperty] private string _schema = string.Empty;

    /// <summary>
    /// What the move does: an export creates tables on a server, a sync changes a server that
    /// already holds them.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSync), nameof(FirstCountHeader))]
    private bool _isExport = true;

    /// <summary>The results grid's first count column, which an export names differently.</summary>
    public string FirstCountHeader => IsExport ? Strings.DbServerColRows : Strings.DbServerColInserted;

    /// <summary>The other way round, which is what the radio buttons bind to.</summary>
    public bool IsSync
    {
        // Both directions map onto IsExport, so IsExport is the one stored value and its change
        // notifications also refresh IsSync.
        get => !IsExport;
        set => IsExport = !value;
    }

    /// <summary>The rows travel too; off, only the schema is shipped.</summary>
    [ObservableProperty] private bool _includeData = true;

    /// <summary>Indexes are created too.</summary>
    [ObservableProperty] private bool _indexes = true;

    /// <summary>Foreign keys are created too.</summary>
    [ObservableProperty] private bool _foreignKeys = true;

    /// <summary>The rows moved per round trip.</summary>
    [ObservableProperty] private int _batchSize = 5000;

    /// <summary>Rows the server lacks are added (keyed tables only).</summary>
    [ObservableProperty] private bool _syncInsert = true;

    /// <summary>Rows the server holds under the same key are overwritten (keyed tables only).</summary>
    [ObservableProperty] private bool _syncUpdate = true;

    /// <summary>Rows the server has that the file no longer does are removed (keyed tables only; dangerous).</summary>
    [ObservableProperty] private bool _syncDelete;

    /// <summary>Tables the server does not have are created in its dialect.</summary>
    [ObservableProperty] private bool _createMissing = true;

    /// <summary>The generated SQL, for checking by eye.</summary>
    [ObservableProperty] private string _script = string.Empty;

    /// <summary>Whether an export, sync or preview is running, so the controls take a pause.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(TestConnectionCommand), nameof(ShowScriptCommand), nameof(PreviewCommand), nameof(RunCommand), nameof(CancelCommand), nameof(RetryCommand))]
    [NotifyPropertyChangedFor(nameof(IsWaiting))]
    private bool _isBusy;

    /// <summary>
    /// Every local table with an Include flag; the chosen ones, in this order, are what export,
    /// sync and script act on.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<ServerTableChoice> Tables { get; } = [];

    /// <summary>
    /// One row per finished table, rebuilt in full by ShowExport or ShowSync.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<ServerTableOutcome> Outcomes { get; } = [];

    /// <summary>One row per selected table while a server move is running.</summary>
    public System.Collections.ObjectModel.ObservableCollection<ServerRunStep> Steps { get; } = [];

    /// <summary>The progress line for the table being shipped right now.</summary>
    [ObservableProperty] private string? _progress;

    /// <summary>The outcome of the run.</summary>
    [ObservableProperty] private string? _summary;

    /// <summary>A connection or SQL failure, which keeps its message until the next run.</summary>
    [ObservableProperty] private string? _error;

    /// <summary>The connection string with the password applied.</summary>
    private string EffectiveConnectionString =>
        ConnectionStrings.WithPassword(SelectedDialect, ConnectionString.Trim(), Password);

    /// <summary>
    /// A blank or whitespace-only schema becomes null, which leaves the choice to the engine's
    /// connection default.
    /// </summary>
    private string? TargetSchema => string.IsNullOrWhiteSpace(Schema) ? null : Schema.Trim();

    /// <summary>
    /// CanExecute for the commands that must not start while work is running; IsBusy notifies each
    /// of them when it changes.
    /// </summary>
    private bool IsIdle => !IsBusy;

    /// <summary>
    /// Sets or clears Include on every table, as the bound argument says.
    /// </summary>
    [RelayCommand]
    public void SelectAll(bool include)
    {
        foreach (var table in Tables) table.Include = include;
    }

    /// <summary>
    /// Runs through BusyAsync without start or failed hooks, so the password prompt and
    /// missing-database check still happen but RunState stays as it was.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    public Task TestConnectionAsync() => BusyAsync(async (connectionString, ct) =>
    {
        // After ConfigureAwait(false) the rest runs off the UI thread, which is why the status
        // line is set through Ui.Post.
        var version = await ServerTransfer.TestConnectionAsync(SelectedDialect, connectionString, ct).ConfigureAwait(false);

        Remember();
        Ui.Post(() => ConnectionStatus = string.Format(Strings.InteropConnected, SelectedDialect.DisplayName, version));
    });

    /// <summary>Writes the generated statements out without opening a connection.</summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    public void ShowScript()
    {
        // Only the error is cleared; no connection and no BusyAsync are involved.
        Error = null;

        var statements = DatabaseExport.Script(SelectedDialect, Chosen(), ExportOptions(), TargetSchema);
        var builder = new System.Text.StringBuilder();

        // Statements are joined with a semicolon and a blank line, so a script of two statements
        // ends with ";\n\n" after each.
        foreach (var statement in statements) builder.Append(statement).Append(";\n\n");

        Script = builder.ToString();
    }

    /// <summary>Syncs as a dry run, so nothing on the server changes.</summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    public Task PreviewAsync() => SyncAsync(dryRun: true);

    /// <summary>Exports the selected tables now, or brings them up to date with a server.</summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    public Task RunAsync() => IsExport ? ExportAsync() : SyncAsync(dryRun: false);

    /// <summary>Stops after the statements already sent.</summary>
    [RelayCommand(CanExecute = nameof(IsBusy))]
    public void Cancel() => _cancellation?.Cancel();

    /// <summary>Picks a move up from the table that failed, or carries on no matter which one stopped it.</summary>
    [RelayCommand(CanExecute = nameof(CanRetry))]
    public Task RetryAsync() => _retry?.Invoke() ?? Task.CompletedTask;

    /// <summary>
    /// Retry needs both an idle screen and a stored resume closure; RetryText and IsBusy changes
    /// refresh this check.
    /// </summary>
    private bool CanRetry => !IsBusy && _retry is not null;

    /// <summary>Raised once the user is done, so the window can close itself.</summary>
    public event EventHandler? CloseRequested;

    [RelayCommand]
    public void Close()
    {
        // Work still running is cancelled before the window is asked to close.
        _cancellation?.Cancel();
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A null resumeWith means a fresh run, built from the current checkboxes and tables; a
    /// non-null one carries the resume point of a stopped run and keeps the current display.
    /// </summary>
    private Task ExportAsync(DatabaseExportOptions? resumeWith = null)
    {
        var dialect = SelectedDialect;
        var options = resumeWith ?? ExportOptions();
        var schema = TargetSchema;

        // Only a fresh run clears the previous outcomes, steps and retry; a resumed one keeps them
        // so the finished tables stay marked.
        if (resumeWith is null) Begin();

        return BusyAsync(async (connectionString, ct) =>
        {
            // An empty selection fails here, after the password and database checks, and reaches
            // Error through BusyAsync's InvalidOperationException handler; a null table list
            // passes this check.
            if (options.Tables?.Count == 0) throw new InvalidOperationException(Strings.DbServerNoTables);

            // Reporter runs here, inside the thread-pool work, so the local row counts are read
            // off the UI thread.
            var results = await DatabaseExport.ExportAsync(_database.Connection, dialect, connectionString, options, schema, Reporter(options.Tables), ct).ConfigureAwait(false);

            Remember();
            Ui.Post(() => ShowExport(results, final: true));
        }, start: () => StartRun(options.Tables, resumeWith is not null), failed: failure => { ShowExport(((ExportResume)failure.Resume).Done, final: false); return () => ExportAsync(options with { Resume = (ExportResume)failure.Resume }); });
    }

    private void ShowExport(IReadOnlyList<TableExportResult> results, bool final)
    {
        Outcomes.Clear();

        long rows = 0;

        foreach (var result in results)
        {
            rows += result.Rows;

            // A table with no warnings shows the created text; otherwise its warnings, one per
            // line, and the row is flagged.
            var warnings = result.Warnings.Count == 0 ? Strings.DbServerCreated : string.Join("\n", result.Warnings);

            Outcomes.Add(new(result.Table, Count(result.Rows), string.Empty, string.Empty, string.Empty, warnings, result.Warnings.Count > 0));
        }

        // A partial result from a stopped run leaves Summary alone, so StopRun's summary or error
        // stays in view.
        if (final) Summary = string.Format(Strings.DbServerExported, results.Count, rows);
    }

    private Task SyncAsync(bool dryRun, DatabaseSyncOptions? resumeWith = null)
    {
        var dialect = SelectedDialect;
        // A fresh sync takes the insert, update, delete and create-missing checkboxes as they are
        // now, with no resume point.
        var options = resumeWith ?? new DatabaseSyncOptions(SyncInsert, SyncUpdate, SyncDelete, CreateMissing, dryRun, ChosenNames(), null);
        var schema = TargetSchema;

        if (resumeWith is null) Begin();

        return BusyAsync(async (connectionString, ct) =>
        {
            if (options.Tables?.Count == 0) throw new InvalidOperationException(Strings.DbServerNoTables);

            var results = await DatabaseSync.SyncAsync(_database.Connection, dialect, connectionString, options, schema, Reporter(options.Tables), ct).ConfigureAwait(false);

            Remember();
            // The dry-run flag travels in options, so a retried preview stays a preview.
            Ui.Post(() => ShowSync(results, options.DryRun, final: true));
        }, start: () => StartRun(options.Tables, resumeWith is not null), failed: failure => { ShowSync(((SyncResume)failure.Resume).Done, options.DryRun, final: false); return () => SyncAsync(options.DryRun, options with { Resume = (SyncResume)failure.Resume }); });
    }

    private void ShowSync(IReadOnlyList<TableSyncResult> results, bool dryRun, bool final)
    {
        Outcomes.Clear();

        long inserted = 0, updated = 0, removed = 0, skipped = 0;

        foreach (var result in results)
        {
            inserted += result.Inserted;
            updated += result.Updated;
            removed += result.Deleted;

            string note;

            // A skipped table adds to the skipped count and gets a note that explains why instead
            // of counts.
            if (result.IsSkipped)
            {
                skipped++;
                // NoPrimaryKey and MissingOnServer have their own texts; every other reason shows
                // the key-column text.
                note = result.Skipped switch
                {
                    SyncSkipReason.NoPrimaryKey => Strings.DbServerSkipNoKey,
                    SyncSkipReason.MissingOnServer => Strings.DbServerSkipMissing,
                    _ => Strings.DbServerSkipKeyColumn
                };
            }
            else note = result.Created ? Strings.DbServerCreated : string.Join("\n", result.Warnings);

            // Skipped tables show blank count cells and are always flagged; the others are flagged
            // only when they have warnings.
            Outcomes.Add(result.IsSkipped
                ? new(result.Table, string.Empty, string.Empty, string.Empty, string.Empty, note, true)
                : new(result.Table, Count(result.Inserted), Count(result.Updated), Count(result.Deleted), Count(result.Unchanged), note, result.Warnings.Count > 0));
        }

        // The summary arguments go in the order inserted, updated, removed, skipped, with separate
        // wording for a preview and a real sync.
        if (final) Summary = string.Format(dryRun ? Strings.DbServerPreviewSummary : Strings.DbServerSyncSummary, inserted, updated, removed, skipped);
    }

    /// <summary>
    /// A batch size of zero or less is raised to 1, so a field set to 0 still sends one row per
    /// round trip.
    /// </summary>
    private DatabaseExportOptions ExportOptions() => new(IncludeData, Indexes, ForeignKeys, Math.Max(1, BatchSize), ChosenNames(), null);

    /// <summary>
    /// Same filter as ChosenNames, but gives the table descriptions that the script generator
    /// needs.
    /// </summary>
    private List<DravonixTableInfo> Chosen()
    {
        var chosen = new List<DravonixTableInfo>();

        foreach (var table in Tables)
        {
            if (table.Include) chosen.Add(table.Table);
        }

        return chosen;
    }

    private List<string> ChosenNames()
    {
        var chosen = new List<string>();

        foreach (var table in Tables)
        {
            if (table.Include) chosen.Add(table.Name);
        }

        return chosen;
    }

    /// <summary>
    /// Counts each table's local rows with COUNT(*) on a quoted identifier, in the order
    /// DatabaseExport.Select returns, which is the order StartRun builds Steps in.
    /// </summary>
    private CallbackProgress Reporter(IReadOnlyCollection<string>? names)
    {
        var tables = DatabaseExport.Select(DravonixSchema.Tables(_database.Connection), names);
        var counts = new long[tables.Count];

        for (int index = 0; index < tables.Count; index++)
        {
            counts[index] = Convert.ToInt64(DravonixSchema.Rows(_database.Connection, "SELECT COUNT(*) FROM " + ValueText.Identifier(tables[index].Name))[0][0], System.Globalization.CultureInfo.InvariantCulture);
        }

        _rowCounts = counts;

        // Each report goes to ProgressHook on the reporting thread and is then posted to the UI
        // thread for ShowProgress.
        return new(p => { ProgressHook?.Invoke(p); Ui.Post(() => ShowProgress(p)); });
    }

    private void ShowProgress(ExportProgress p)
    {
        // TableNumber is one-based and TableCount is the run's total, so the line reads as table 2
        // of 5, for example.
        Progress = string.Format(Strings.DbServerProgress, p.TableNumber, p.TableCount, p.Table, p.Rows);

        for (int index = 0; index < Steps.Count; index++)
        {
            // Tables before the current one are marked done, the current one running, and the rest
            // waiting.
            Steps[index].State = index < p.TableNumber - 1 ? ServerStepState.Done : index == p.TableNumber - 1 ? ServerStepState.Running : ServerStepState.Waiting;
        }

        // A table number past the known counts gives a total of 0, and so no partial progress for
        // that table.
        var total = p.TableNumber - 1 < _rowCounts.Length ? _rowCounts[p.TableNumber - 1] : 0;
        // The fraction is capped at 1, in case more rows are reported than were counted before the
        // run.
        var within = total > 0 ? Math.Min(1, (double)p.Rows / total) : 0;

        // For example, table 3 of 4 with 500 of 2000 rows gives (2 + 0.25) * 100 / 4 = 56.25
        // percent; Math.Max keeps a zero table count from dividing by zero.
        OverallProgress = ((p.TableNumber - 1 + within) * 100) / Math.Max(1, p.TableCount);
    }

    private void StartRun(IReadOnlyCollection<string>? names, bool resuming)
    {
        // A fresh run rebuilds the steps from the same selection that Reporter counts, so step
        // indexes match table numbers.
        if (!resuming)
        {
            Steps.Clear();

            foreach (var table in DatabaseExport.Select(DravonixSchema.Tables(_database.Connection), names)) Steps.Add(new(table.Name));

            OverallProgress = 0;
        }

        int failedAt = -1;

        // On resume, a failed step is shown as running again, and failedAt keeps the last such
        // index for the animation text.
        for (int index = 0; index < Steps.Count; index++)
        {
            if (Steps[index].State != ServerStepState.Failed) continue;

            Steps[index].State = ServerStepState.Running;

            failedAt = index;
        }

        _retry = null;
        RetryText = null;
        Error = null;
        Summary = null;

        // The server icon shows the engine name and a host name suggested from the raw connection
        // string.
        ServerName = SelectedDialect.DisplayName;
        ServerHost = ServerConnectionList.SuggestName(ConnectionString);
        AnimationText = resuming && failedAt >= 0 ? string.Format(Strings.DbServerAnimResumed, Steps[failedAt].Name) : Strings.DbServerAnimSending;
        // Running is what BusyAsync checks after the work to decide whether to call FinishRun.
        RunState = TransferState.Running;
    }

    private void StopRun(ServerRunException failure, Func<ServerRunException, Func<Task>> resume)
    {
        for (int index = 0; index < Steps.Count; index++)
        {
            // The table that stopped the run is marked failed, the earlier ones done, and the
            // later ones waiting.
            Steps[index].State = index < failure.TableNumber - 1 ? ServerStepState.Done : index == failure.TableNumber - 1 ? ServerStepState.Failed : ServerStepState.Waiting;
        }

        // _retry is stored before RetryText changes, since that change refreshes RetryCommand,
        // whose CanRetry reads _retry; calling the hook also shows the tables already done.
        _retry = resume(failure);
        RunState = failure.IsCancelled ? TransferState.Cancelled : TransferState.Failed;
        AnimationText = failure.IsCancelled ? Strings.DbServerAnimCancelled : Strings.DbServerAnimFailed;
        // A cancelled run offers to continue and a failed one offers to retry, naming the table
        // either way.
        RetryText = string.Format(failure.IsCancelled ? Strings.DbServerContinue : Strings.DbServerRetry, failure.Table);

        if (failure.IsCancelled) Summary = string.Format(Strings.DbServerCancelledAt, failure.Table, failure.TableNumber, failure.TableCount);
        else Error = string.Format(Strings.DbServerFailedAt, failure.Table, failure.TableNumber, failure.TableCount, failure.InnerException?.Message ?? failure.Message);
    }

    private void FinishRun()
    {
        // A clean finish marks every step done, whatever the last progress report said.
        foreach (var step in Steps) step.State = ServerStepState.Done;

        OverallProgress = 100;
        AnimationText = Strings.DbServerAnimDone;
        RunState = TransferState.Done;
    }

    /// <summary>
    /// Formats with group separators in the current culture, for example 12345 as 12,345 in an
    /// English culture.
    /// </summary>
    private static string Count(long value) => value.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Returns the run display to idle and drops any resume closure; only fresh runs and mode
    /// switches call it.
    /// </summary>
    private void Begin()
    {
        Outcomes.Clear();
        Summary = null;
        Progress = null;
        Steps.Clear();
        _retry = null;
        RetryText = null;
        RunState = TransferState.Idle;
    }

    /// <summary>
    /// Fetches the saved server for the picked engine, so switching back keeps what was last used.
    /// </summary>
    /// <remarks>
    /// The next run asks for a password again, which is the point of keeping the two apart.
    /// </remarks>
    partial void OnSelectedDialectChanged(IDatabaseDialect value)
    {
        // This also runs once from the constructor, when the first engine is selected.
        ConnectionString = Connections.Load(value.Engine.ToString());
        Password = null;
        ConnectionStatus = null;
        Script = string.Empty;
    }

    /// <summary>
    /// A resume point belongs to the server it was made against, so editing the string drops the
    /// retry.
    /// </summary>
    partial void OnConnectionStringChanged(string value)
    {
        _retry = null;
        RetryText = null;
    }

    /// <summary>
    /// Export and sync fill the results grid with different columns, so switching mode clears the
    /// last run.
    /// </summary>
    partial void OnIsExportChanged(bool value) => Begin();

    /// <summary>Hands each progress report to a callback.</summary>
    internal sealed class CallbackProgress : IProgress<ExportProgress>
    {
        private readonly Action<ExportProgress> _report;

        public CallbackProgress(Action<ExportProgress> report) => _report = report;

        /// <summary>
        /// Calls the callback on whatever thread reports progress; the callback itself has to move
        /// UI work onto the UI thread.
        /// </summary>
        public void Report(ExportProgress value) => _report(value);
    }

    /// <summary>
    /// Puts a picked server's connection string in the field, so its password is asked for anew.
    /// </summary>
    private void ApplyConnection(string connectionString)
    {
        // Called by Connections when a saved server is picked.
        ConnectionString = connectionString;
        Password = null;
        ConnectionStatus = null;
    }

    /// <summary>Keeps the server used, keyed by the engine its string belongs to, for next time.</summary>
    private void Remember()
    {
        // The engine and the field text are read now, before posting; the saved string is the
        // field text, not the one with the password applied.
        var engine = SelectedDialect.Engine.ToString();
        var connectionString = ConnectionString;

        Ui.Post(() => Connections.Remember(engine, connectionString));
    }

    /// <summary>
    /// Asks for the password when it is not in the connection string or was not entered already.
    /// </summary>
    private async Task<bool> EnsurePasswordAsync()
    {
        // No prompt is shown when the string or the separate field already supplies a password.
        if (!ServerConnectionList.NeedsPassword(ConnectionString, Password)) return true;

        var entered = await _dialogs.AskPasswordAsync(Strings.ServerPasswordTitle, string.Format(Strings.ServerPasswordAsk, ServerConnectionList.SuggestName(ConnectionString)));

        // A null answer means the dialog was dismissed, and BusyAsync then stops before anything
        // is marked busy.
        if (entered is null) return false;

        Password = entered;

        return true;
    }

    /// <summary>Creates a missing database when the user agrees, and stops otherwise.</summary>
    private async Task<bool> EnsureDatabaseAsync(string connectionString, CancellationToken cancellationToken)
    {
        var dialect = SelectedDialect;

        // No ConfigureAwait here, so the checks and dialog come back on the UI thread.
        if (!await ServerDatabase.IsMissingAsync(dialect, connectionString, cancellationToken)) return true;

        var name = ServerDatabase.Name(connectionString);
        var sql = ServerDatabase.CreateSql(dialect, name);

        if (!await _dialogs.ConfirmSqlAsync(Strings.DbServerCreateDatabaseTitle, string.Format(Strings.DbServerCreateDatabaseAsk, name, dialect.DisplayName), sql))
        {
            // Declining leaves an error and returns false, so BusyAsync stops before the start
            // hook and RunState is left as it was.
            Error = string.Format(Strings.DbServerDatabaseMissing, name);

            return false;
        }

        await ServerDatabase.CreateAsync(dialect, connectionString, cancellationToken);

        // The status line notes the new database, so the creation stays visible after the run.
        ConnectionStatus = string.Format(Strings.DbServerDatabaseCreated, name);

        return true;
    }

    /// <summary>
    /// The shared runner for every server action: the password and database checks come before the
    /// start hook, the work runs on the thread pool, and each exception kind is turned into a
    /// different screen state.
    /// </summary>
    private async Task BusyAsync(Func<string, CancellationToken, Task> work, Action? start = null, Func<ServerRunException, Func<Task>>? failed = null)
    {
        Error = null;

        if (!await EnsurePasswordAsync()) return;

        // Built only after the password prompt, so a password entered there is included.
        var connectionString = EffectiveConnectionString;

        IsBusy = true;
        _cancellation = new();

        var token = _cancellation.Token;

        try
        {
            // An early return here still passes through finally, which disposes the token source
            // and clears IsBusy.
            if (!await EnsureDatabaseAsync(connectionString, token)) return;

            start?.Invoke();

            // If cancellation comes before the task starts, Task.Run throws
            // OperationCanceledException, which the cancellation handler below catches.
            await Task.Run(() => work(connectionString, token), token);

            // TestConnection never sets Running, so it never reaches FinishRun.
            if (RunState == TransferState.Running) FinishRun();
        }
        catch (ServerRunException failure) when (failed is not null)
        {
            // Handled here only when a failed hook was given; otherwise the exception goes on to
            // the handlers below.
            StopRun(failure, failed);
        }
        catch (OperationCanceledException)
        {
            Summary = Strings.DbServerCancelled;

            // The animation changes only if a run was on screen, so a cancelled connection test
            // leaves it alone.
            if (RunState == TransferState.Running)
            {
                RunState = TransferState.Cancelled;
                AnimationText = Strings.DbServerAnimCancelled;
            }
        }
        catch (Exception ex) when (ex is System.Data.Common.DbException or InvalidOperationException or ArgumentException or FormatException or InvalidCastException or OverflowException or IOException or TimeoutException)
        {
            // Only the listed exception kinds become an on-screen error; any other exception
            // leaves this method.
            Error = ex.Message;

            if (RunState == TransferState.Running)
            {
                RunState = TransferState.Failed;
                AnimationText = Strings.DbServerAnimFailed;
            }
        }
        finally
        {
            // Clearing the field lets Cancel and Close find nothing to cancel once the work has
            // ended.
            _cancellation.Dispose();
            _cancellation = null;
            IsBusy = false;
        }
    }
}
