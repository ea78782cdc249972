/*
 * Drives the dialog that copies data between the local database and an external server, in either
 * direction chosen by IsImport. The user picks a dialect and connection, loads source tables, maps
 * columns to proposed target types, and then runs the copy; each of those steps goes through
 * BusyAsync, which asks for a missing password, runs the work on the thread pool, and turns
 * cancellation or failure into Summary or Error. State built by earlier steps (the cached server
 * tables, Columns, TargetTable) is used by later ones, and ClearSource drops all of it whenever
 * the dialect or direction changes. UI-bound collections and properties set from background work
 * go through Ui.Post.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalleLin.Studio.Resources;
using TalleLin.Studio.Services;
using TalleLin.Studio.Interop;
using TalleLin.Tools;

namespace TalleLin.Studio.ViewModels;

/// <summary>
/// Vista y estado del intercambio con otro RDBMS. Importa: otro servidor hacia una tabla Dravonix; exporta:
/// una tabla Dravonix hacia un servidor. El mapeo propone los tipos de destino y el servidor/lenguaje
/// queda editable; el pulido preciso de cada tipo se hace en el diseñador de tablas una vez creada.
/// </summary>
public sealed partial class ServerTransferViewModel : ObservableObject
{
    /// <summary>
    /// Página del migrador externo: la app la abre en el navegador del equipo.
    /// </summary>
    public const string MigratorUrl = "https://www.migrator.example";

    private readonly TalleLin.Studio.Services.StudioDatabase _database;
    private readonly StudioSettings _settings;
    private readonly IDialogService _dialogs;
    private readonly Action _imported;
    /// <summary>
    /// Source for the operation currently run by BusyAsync; it is null when idle, so Cancel and
    /// Close do nothing then.
    /// </summary>
    private CancellationTokenSource? _cancellation;

    // Tablas del servidor, con los datos que el intercambio necesita (la impresión "schema.tabla" de
    // las que sirven se muestra en `SourceTables`): así el intercambio no vuelve a pedírselas.
    private readonly List<RemoteTable> _serverTables = [];

    /// <summary>Tablas que se pueden elegir como origen.</summary>
    public ObservableCollection<string> SourceTables { get; } = [];

    /// <summary>Columnas origen con el tipo propuesto para el destino.</summary>
    public ObservableCollection<ColumnMap> Columns { get; } = [];

    /// <summary>
    /// Inicia el intercambio. Con una tabla Dravonix indicada se abre exportando esa tabla; si no, se
    /// eligen las tablas/datos y el RDBMS correspondiente.
    /// </summary>
    /// <param name="database">Base Dravonix: de ella salen los datos al exportar y en ella se crean las tablas al importar.</param>
    public ServerTransferViewModel(StudioDatabase database, StudioSettings settings, IDialogService dialogs, string? dravonixTable, Action imported)
    {
        _database = database;
        _settings = settings;
        _dialogs = dialogs;
        _imported = imported;
        // The getter lambda reads the dialect and connection string when ServerConnectionList
        // calls it, not when the constructor runs; ApplyConnection is how a chosen saved
        // connection comes back into this view model.
        Connections = new ServerConnectionList(settings, dialogs, ApplyConnection, () => (SelectedDialect.Engine.ToString(), ConnectionString));
        // Must come after Connections is assigned, because OnSelectedDialectChanged calls
        // Connections.Load and also loads the saved connection string for this engine and clears
        // the source.
        SelectedDialect = Dialects[0];
        // Adding or removing maps rebuilds the preview; edits inside a single map are caught
        // separately by OnColumnChanged.
        Columns.CollectionChanged += (_, _) => UpdatePreview();
        // El diálogo del esquema llega aquí directamente: a la exportación con su tabla ya elegida.
        if (dravonixTable is { })
        {
            // Setting IsImport runs ClearSource, which nulls SelectedSourceTable, so the table can
            // only be assigned after the direction.
            IsImport = false;
            SelectedSourceTable = dravonixTable;
        }
    }

    /// <summary>Dialectos disponibles.</summary>
    public IReadOnlyList<IDatabaseDialect> Dialects => Interop.Dialects.All;

    /// <summary>Conexiones del servidor que están guardadas: su lógica está en <see cref="ServerConnectionList"/>; aquí se enlaza con la vista.</summary>
    public ServerConnectionList Connections { get; }

    /// <summary>La dirección. Importar crea la tabla en Dravonix; exportar la envía a un servidor.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsExport), nameof(SourceTitle), nameof(TargetTitle), nameof(TargetTypes))]
    public partial bool IsImport { get; set; } = true;

    /// <summary>
    /// Bindable mirror of IsImport; its change notifications come from IsImport's
    /// NotifyPropertyChangedFor, so it needs no backing field.
    /// </summary>
    public bool IsExport
    {
        get => !IsImport;
        set => IsImport = !value;
    }

    public string SourceTitle => IsImport ? Strings.InteropSourceServer : Strings.InteropSourceDravonix;

    public string TargetTitle => IsImport ? Strings.InteropTargetDravonix : Strings.InteropTargetServer;

    /// <summary>Tipos posibles para las columnas destino al importar. Al exportar varían con el servidor elegido: los tipos de Dravonix se mapean al dialecto.</summary>
    public IReadOnlyList<string> TargetTypes => IsImport ? TableDesign.Types : [.. TableDesign.Types.Select(SelectedDialect.FromDravonix).Distinct()];

    /// <summary>El dialecto del servidor.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SampleConnectionString))]
    public partial IDatabaseDialect SelectedDialect { get; set; }

    /// <summary>Ejemplo de la cadena de conexión del dialecto, como vacía.</summary>
    public string SampleConnectionString => SelectedDialect.SampleConnectionString;

    /// <summary>La cadena de conexión.</summary>
    [ObservableProperty]
    public partial string ConnectionString { get; set; } = string.Empty;

    /// <summary>La contraseña, que no se guarda en disco.</summary>
    [ObservableProperty]
    public partial string? Password { get; set; }

    /// <summary>El resultado de probar la conexión.</summary>
    [ObservableProperty]
    public partial string? ConnectionStatus { get; set; }

    /// <summary>Origen: la tabla elegida.</summary>
    [ObservableProperty]
    public partial string? SelectedSourceTable { get; set; }

    /// <summary>Origen: una consulta en vez de una tabla.</summary>
    [ObservableProperty]
    public partial bool UseQuery { get; set; }

    /// <summary>La SQL de origen, al usar una consulta.</summary>
    [ObservableProperty]
    public partial string SourceSql { get; set; } = string.Empty;

    /// <summary>La tabla destino.</summary>
    [ObservableProperty]
    public partial string TargetTable { get; set; } = string.Empty;

    /// <summary>Crear la tabla destino.</summary>
    [ObservableProperty]
    public partial bool CreateTable { get; set; } = true;

    /// <summary>Vaciar la tabla destino antes de insertar (o exportar).</summary>
    [ObservableProperty]
    public partial bool Truncate { get; set; }

    /// <summary>Filas por lote e inserción.</summary>
    [ObservableProperty]
    public partial int BatchSize { get; set; } = 5000;

    /// <summary>El CREATE TABLE resultante (los tipos son propuestos y se afinan en el diseñador de tablas).</summary>
    [ObservableProperty]
    public partial string Preview { get; set; } = string.Empty;

    /// <summary>
    /// Set only by BusyAsync; each change re-queries CanExecute, so Cancel is enabled only while
    /// busy and the other commands only while idle.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(TestConnectionCommand), nameof(LoadTablesCommand), nameof(MapColumnsCommand), nameof(RunCommand), nameof(CancelCommand))]
    public partial bool IsBusy { get; set; }

    /// <summary>El avance durante el traslado.</summary>
    [ObservableProperty]
    public partial string? Progress { get; set; }

    /// <summary>
    /// Holds the row count, seconds and rate after a run, or the rows copied before a cancel;
    /// RunAsync and ClearSource reset it.
    /// </summary>
    [ObservableProperty]
    public partial string? Summary { get; set; }

    /// <summary>
    /// Message of the last failed operation, cleared at the start of every BusyAsync call.
    /// </summary>
    [ObservableProperty]
    public partial string? Error { get; set; }

    /// <summary>Pedido de cierre (lo escucha la vista).</summary>
    public event EventHandler? CloseRequested;

    /// <summary>
    /// La cadena de conexión lista para usar: la que escribiste con la contraseña puesta donde el RDBMS
    /// la espera.
    /// </summary>
    private string EffectiveConnectionString => ConnectionStrings.WithPassword(SelectedDialect, ConnectionString.Trim(), Password);

    private bool IsIdle => !IsBusy;

    /// <summary>Prueba la conexión al RDBMS elegido con lo escrito.</summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    public async Task TestConnectionAsync()
    {
        await BusyAsync(server: true, async ct =>
        {
            // Remember runs only after the server answered, so a connection string that fails is
            // not stored.
            var version = await ServerTransfer.TestConnectionAsync(SelectedDialect, EffectiveConnectionString, ct).ConfigureAwait(false);
            Remember();
            Ui.Post(() => ConnectionStatus = string.Format(CultureInfo.CurrentCulture, Strings.InteropConnected, SelectedDialect.DisplayName, version));
        });
    }

    /// <summary>Carga la lista de tablas: al importar las del servidor; al exportar las de Dravonix.</summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    public async Task LoadTablesAsync()
    {
        // A server connection is only needed when importing; exporting lists local tables and does
        // not touch the server.
        await BusyAsync(server: IsImport, async ct =>
        {
            List<string> names = [];
            if (IsImport)
            {
                var tables = await ServerTransfer.ListTablesAsync(SelectedDialect, EffectiveConnectionString, ct).ConfigureAwait(false);
                Remember();
                // The cache is replaced so SourceQuery can later find the full RemoteTable by its
                // printed "schema.table" name.
                _serverTables.Clear();
                _serverTables.AddRange(tables);
                names.AddRange(tables.Select(t => t.ToString()));
            }
            else
            {
                // Only tables whose first tuple item is "main" are offered; the second item is the
                // table name.
                names.AddRange(DbCatalog.Tables(_database.Connection).Where(t => t.Item1 == "main").Select(t => t.Item2));
            }
            Ui.Post(() =>
            {
                // The list is rebuilt from a snapshot built inside the work, so the view never
                // sees a half-filled collection.
                SourceTables.Clear();
                foreach (var name in names)
                {
                    SourceTables.Add(name);
                }
            });
        });
    }

    /// <summary>Mapea las columnas origen a tipos del otro lado.</summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    public async Task MapColumnsAsync()
    {
        await BusyAsync(server: IsImport, async ct =>
        {
            List<ColumnMap> maps;
            var dialect = SelectedDialect;
            // SourceQuery can throw InvalidOperationException when there is neither a table nor
            // SQL; BusyAsync catches it and shows it as Error.
            var sql = SourceQuery();
            if (IsImport)
            {
                var columns = await ServerTransfer.DescribeServerAsync(dialect, EffectiveConnectionString, sql, ct).ConfigureAwait(false);
                Remember();
                maps = ServerTransfer.MapToDravonix(dialect, columns);
            }
            else
            {
                // With a query the table name is passed as null, so the description comes from the
                // SQL alone.
                maps = ServerTransfer.MapToServer(dialect, ServerTransfer.DescribeDravonix(_database.Connection, sql, UseQuery ? null : SelectedSourceTable));
            }
            Ui.Post(() =>
            {
                // Old maps are detached before clearing so they no longer rebuild the preview when
                // edited.
                foreach (var column in Columns)
                {
                    column.PropertyChanged -= OnColumnChanged;
                }
                Columns.Clear();
                foreach (var map in maps)
                {
                    map.PropertyChanged += OnColumnChanged;
                    Columns.Add(map);
                }
                // A name the user already typed is kept; choosing a new table empties TargetTable
                // in OnSelectedSourceTableChanged, which lets a fresh name be proposed here.
                if (string.IsNullOrWhiteSpace(TargetTable))
                {
                    // La tabla Dravonix lleva el nombre tal cual, y la del servidor al estilo de cada RDBMS.
                    var baseName = UseQuery || SelectedSourceTable is null ? "consulta" : RemoteTable.Parse(SelectedSourceTable).Name;
                    TargetTable = IsImport
                        ? baseName
                        : dialect.SuggestName(baseName);
                }
                // Called explicitly because TargetTable may be unchanged, and then
                // OnTargetTableChanged would not fire.
                UpdatePreview();
            });
        });
    }

    /// <summary>Transfiere y reporta las filas y el tiempo.</summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    public async Task RunAsync()
    {
        // Everything up to the await is read on the calling thread, so edits made during the run
        // do not change what is copied.
        Summary = null;
        var dialect = SelectedDialect;
        string sql;
        try
        {
            sql = SourceQuery();
        }
        catch (InvalidOperationException e)
        {
            Error = e.Message;
            return;
        }
        var target = TargetTable.Trim();
        var maps = Columns.ToList();
        // A batch size of zero or below becomes 1.
        var options = new TransferOptions(CreateTable, Truncate, Math.Max(1, BatchSize));
        var watch = Stopwatch.StartNew();
        // Updated by the progress callback so the cancel message can report how many rows were
        // already copied; it is captured by both lambdas.
        long copied = 0;
        await BusyAsync(server: true, async ct =>
        {
            var connection = EffectiveConnectionString;
            // Checked inside the work so the message reaches Error through BusyAsync instead of
            // escaping the command.
            if (maps.Count == 0)
            {
                throw new InvalidOperationException(Strings.InteropMapFirst);
            }
            if (IsImport)
            {
                // The rate divides by at least 0.001 s to avoid division by zero; for example,
                // 10,000 rows after 2 s reports 5,000 rows per second.
                var rows = await ServerTransfer.ServerToDravonixAsync(dialect, connection, sql,
                    _database.Connection, target, maps, options,
                    r => { copied = r; var seconds = Math.Max(watch.Elapsed.TotalSeconds, 0.001); Ui.Post(() => Progress = string.Format(CultureInfo.CurrentCulture, Strings.InteropProgress, r, r / seconds)); }, ct).ConfigureAwait(false);
                Remember();
                watch.Stop();
                Ui.Post(() =>
                {
                    Summary = string.Format(CultureInfo.CurrentCulture, Strings.InteropSummary, rows, watch.Elapsed.TotalSeconds, rows / Math.Max(watch.Elapsed.TotalSeconds, 0.001));
                    // The owner's callback runs only after a completed import, never after an
                    // export or a cancel.
                    _imported();
                });
            }
            else
            {
                // The target name is parsed into a RemoteTable because the server side needs
                // schema and name separately.
                long rows = await ServerTransfer.DravonixToServerAsync(
                    _database.Connection, sql, dialect, connection, RemoteTable.Parse(target), maps, options,
                    r => { copied = r; var seconds = Math.Max(watch.Elapsed.TotalSeconds, 0.001); Ui.Post(() => Progress = string.Format(CultureInfo.CurrentCulture, Strings.InteropProgress, r, r / seconds)); }, ct).ConfigureAwait(false);
                Remember();
                watch.Stop();
                Ui.Post(() => Summary = string.Format(CultureInfo.CurrentCulture, Strings.InteropSummary, rows, watch.Elapsed.TotalSeconds, rows / Math.Max(watch.Elapsed.TotalSeconds, 0.001)));
            }
        }, cancelled: () => Summary = string.Format(CultureInfo.CurrentCulture, Strings.InteropCancelled, copied));
    }

    /// <summary>Anula el traslado en marcha.</summary>
    [RelayCommand(CanExecute = nameof(IsBusy))]
    public void Cancel() => _cancellation?.Cancel();

    /// <summary>Abre la página del migrador externo en el navegador.</summary>
    [RelayCommand]
    public void OpenMigrator() => _dialogs.OpenUrl(MigratorUrl);

    /// <summary>Cierra el diálogo (si hay un traslado en marcha, se le manda anular también).</summary>
    [RelayCommand]
    public void Close()
    {
        // The running work is cancelled before the view is told to close; BusyAsync still runs its
        // finally block afterwards.
        _cancellation?.Cancel();
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Pone la conexión elegida y olvida la contraseña y el resultado de prueba anterior.</summary>
    private void ApplyConnection(string connectionString)
    {
        // A password typed for the previous connection is dropped, so EnsurePasswordAsync asks
        // again if the new string needs one.
        ConnectionString = connectionString;
        Password = null;
        ConnectionStatus = null;
    }

    /// <summary>La sentencia que se vuelca: la tabla elegida o la consulta escrita a mano.</summary>
    internal string SourceQuery()
    {
        // Sin elegir concretamente una tabla cuenta la consulta.
        if (UseQuery || SelectedSourceTable is null)
        {
            // An empty or whitespace-only SQL counts as no source at all.
            if (!string.IsNullOrWhiteSpace(SourceSql))
            {
                return SourceSql;
            }
            throw new InvalidOperationException(Strings.InteropChooseSource);
        }
        if (!IsImport)
        {
            return ServerTransfer.DravonixTableSql(SelectedSourceTable);
        }
        // Prefers the RemoteTable cached by LoadTablesAsync and falls back to parsing the name
        // when the list was not loaded in this session.
        var table = _serverTables.FirstOrDefault(t => t.ToString() == SelectedSourceTable) ?? RemoteTable.Parse(SelectedSourceTable);
        return ServerTransfer.TableSql(SelectedDialect, table);
    }

    /// <summary>Limpia el origen, sus columnas y el resultado cuando el RDBMS o el sentido cambian.</summary>
    private void ClearSource()
    {
        // Called on a direction or dialect change, because tables, maps and names from the other
        // side no longer apply.
        SourceTables.Clear();
        _serverTables.Clear();
        SelectedSourceTable = null;
        Columns.Clear();
        TargetTable = string.Empty;
        Summary = null;
        Progress = null;
    }

    /// <summary>
    /// Switching direction invalidates every source-side value, including the cached server tables.
    /// </summary>
    partial void OnIsImportChanged(bool value) => ClearSource();

    partial void OnSelectedDialectChanged(IDatabaseDialect value)
    {
        // TargetTypes depends on the dialect when exporting, but its attribute only ties it to
        // IsImport, so it is raised here by hand.
        OnPropertyChanged(nameof(TargetTypes));
        // Loads the connection string stored for the new engine; the password is never stored, so
        // it is cleared with it.
        ConnectionString = Connections.Load(value.Engine.ToString(), null);
        Password = null;
        ConnectionStatus = null;
        ClearSource();
    }

    partial void OnSelectedSourceTableChanged(string? value)
    {
        // Only a real selection switches off query mode; clearing the selection to null leaves
        // UseQuery and TargetTable as they are.
        if (value is not null)
        {
            UseQuery = false;
            TargetTable = string.Empty;
        }
    }

    /// <summary>
    /// The preview shows the target name, so it follows every edit of it.
    /// </summary>
    partial void OnTargetTableChanged(string value) => UpdatePreview();

    partial void OnCreateTableChanged(bool value) => UpdatePreview();

    /// <summary>La vista previa se rehace cuando se toca un tipo propuesto o el nombre.</summary>
    private void OnColumnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => UpdatePreview();

    /// <summary>Rehace la vista previa (CREATE TABLE en Dravonix o en el RDBMS).</summary>
    private void UpdatePreview()
    {
        // With no columns or no name there is nothing to render, so the preview is emptied instead
        // of showing a partial statement.
        if (Columns.Count == 0 || string.IsNullOrWhiteSpace(TargetTable))
        {
            Preview = string.Empty;
            return;
        }
        try
        {
            // Import renders the local CREATE TABLE; export lets the selected dialect render it
            // for the parsed server name.
            Preview = IsImport
                ? ServerTransfer.DravonixCreateTableSql(TargetTable.Trim(), Columns)
                : SelectedDialect.CreateTableSql(RemoteTable.Parse(TargetTable), Columns);
        }
        catch (ArgumentException e)
        {
            // An ArgumentException from building the statement is shown as the preview text
            // instead of being thrown.
            Preview = e.Message;
        }
    }

    /// <summary>Anota el RDBMS y la conexión usados (la contraseña no).</summary>
    private void Remember()
    {
        // Values are read before posting, so a later edit cannot change what gets remembered; the
        // password is not passed.
        var engine = SelectedDialect.Engine.ToString();
        var connection = ConnectionString;
        Ui.Post(() => Connections.Remember(engine, connection));
    }

    /// <summary>Pregunta la contraseña si la cadena de conexión exige una y no hay ninguna; <c>false</c> si se canceló.</summary>
    private async Task<bool> EnsurePasswordAsync()
    {
        // Nothing is asked when the connection string needs no password or one is already set.
        if (!ServerConnectionList.NeedsPassword(ConnectionString, Password))
        {
            return true;
        }
        // ConfigureAwait(true) keeps the continuation on the calling context, where Password is
        // then set.
        var answer = await _dialogs.AskPasswordAsync(Strings.ServerPasswordTitle, string.Format(CultureInfo.CurrentCulture, Strings.ServerPasswordAsk, ServerConnectionList.SuggestName(ConnectionString)), false).ConfigureAwait(true);
        if (answer is null)
        {
            return false;
        }
        Password = answer;
        return true;
    }

    /// <summary>Ejecuta una operación del RDBMS elegido, en segundo plano y anulable.</summary>
    private async Task BusyAsync(bool server, Func<CancellationToken, Task> work, Action? cancelled = null)
    {
        // If the user cancels the password prompt, the method returns before IsBusy, Error and the
        // cancellation source are touched.
        if (!await EnsurePasswordAsync().ConfigureAwait(true))
        {
            return; // canceló la contraseña: no se toca el IsBusy
        }
        IsBusy = true;
        Error = null;
        // Each operation gets its own source, and that local instance is the one disposed in
        // finally even if _cancellation is replaced.
        var cancellation = new CancellationTokenSource();
        _cancellation = cancellation;
        try
        {
            // StartNew with an async lambda returns a Task of Task; the double await waits for the
            // inner work and surfaces its exceptions, and a token already cancelled before the
            // start cancels the outer task.
            await await Task.Factory.StartNew(() => work(cancellation.Token),
                cancellation.Token, TaskCreationOptions.None, TaskScheduler.Default).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // The cancel callback runs only when this operation's own token was cancelled; any
            // other OperationCanceledException is handled as an ordinary error.
            cancelled?.Invoke();
        }
        catch (Exception e)
        {
            // For a PostgresException only its MessageText is shown; any other exception shows its
            // Message.
            Error = e is Npgsql.PostgresException pg ? pg.MessageText : e.Message;
            _settings.ReportTransferError(_dialogs, Strings.ServerTransferTitle, e, $"{SelectedDialect.DisplayName} · {SelectedSourceTable} → {TargetTable}");
        }
        finally
        {
            // Runs on every path, including cancellation and errors, so the commands always become
            // usable again.
            IsBusy = false;
            _cancellation = null;
            cancellation.Dispose();
        }
    }
}
