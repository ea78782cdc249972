/*
 * Holds the settings for copying a table or query result between databases and probes both sides'
 * columns. Every command opens a fresh connection from the selected dialect, using the string
 * built by ResolveConnectionString and passed through IConnectionString.CurrentUser. LoadTables
 * builds a ColumnMap per source column and then, unless a new table is being created, overwrites
 * target types from the existing target table. Apply and Save find their record by the key
 * "import" or "export", which is chosen from IsImport, so IsImport must be set before either is
 * called.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalleLin.Studio.Interop;
using Tools;

namespace TalleLin.Studio.ViewModels;

public partial class ServerTransferViewModel : ViewModelBase
{
    #region " properties "

    [ObservableProperty] private bool _isImport;
    [ObservableProperty] private bool _isExport;
    [ObservableProperty] private IDatabaseDialect? _selectedDialect;
    [ObservableProperty] private string _connectionString = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _connectionStatus = "";
    [ObservableProperty] private string? _selectedSourceTable;
    [ObservableProperty] private bool _useQuery;
    [ObservableProperty] private string _sourceSql = "";
    [ObservableProperty] private string? _targetTable;
    [ObservableProperty] private bool _createTable;
    [ObservableProperty] private string _preview = "";
    [ObservableProperty] private bool _truncate;
    [ObservableProperty] private int _batchSize = 1000;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _progress = "";
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private string _error = "";

    private ServerConnectionList? _connections;
    /// <summary>
    /// Assigned only by Apply, from the connections stored in the state.
    /// </summary>
    public ServerConnectionList? Connections { get => _connections; private set => SetProperty(ref _connections, value); }

    private ObservableCollection<ColumnMap>? _columns;
    public ObservableCollection<ColumnMap>? Columns { get => _columns; private set => SetProperty(ref _columns, value); }

    public string? SampleConnectionString { get; private set; }
    public string SourceTitle { get; private set; } = "";
    public ObservableCollection<string>? SourceTables { get; private set; }
    public string TargetTitle { get; private set; } = "";

    public IReadOnlyList<IDatabaseDialect> Dialects => Database.Dialects;
    /// <summary>
    /// Matches the selected dialect by runtime type name and is null while no dialect is selected;
    /// it is recomputed on every read, so OnSelectedDialectChanged raises its change notification
    /// by hand.
    /// </summary>
    public IReadOnlyList<string>? TargetTypes => Dialects.FirstOrDefault(item => item.GetType().Name == SelectedDialect?.GetType().Name)?.TypeOptions;

    #endregion

    #region " commands "

    /// <summary>
    /// Each read of a command property builds a new command object; SelectedDialect is assumed to
    /// be set.
    /// </summary>
    public IAsyncRelayCommand TestConnectionCommand => new AsyncRelayCommand(async () =>
    {
        // Clearing first keeps an earlier result from showing when opening the connection throws.
        ConnectionStatus = "";
        await using var connection = SelectedDialect!.CreateConnection();
        connection.ConnectionString = IConnectionString.CurrentUser(ResolveConnectionString());
        await connection.OpenAsync();
        ConnectionStatus = $"Connected — {connection.ServerVersion}";
    });

    public IAsyncRelayCommand LoadTablesCommand => new AsyncRelayCommand(async () =>
    {
        // A selected table wins over SourceSql whenever both are set.
        var from = (SelectedSourceTable ?? SourceSql ?? "").Trim();
        if (string.IsNullOrEmpty(from)) throw new Exception("Choose a table or write a select statement first.");

        await using var connection = SelectedDialect!.CreateConnection();
        connection.ConnectionString = IConnectionString.CurrentUser(ResolveConnectionString());
        await connection.OpenAsync();
        // Wrapping the source as a subquery lets a name or a select statement be read the same
        // way, e.g. "select id from t" becomes "select * from (select id from t) _probe"; the text
        // is spliced in, not parameterised.
        await using var reader = await connection.Do(new Query($"select * from ({from}) _probe", null, parameters: false), null);
        var schema = await reader.GetColumnSchemaAsync();

        // String columns get the first target type whose name contains "text" (case-insensitive)
        // and all others the first type in the list; First throws InvalidOperationException when
        // no option contains "text".
        Columns = [.. schema.Select(item => new ColumnMap
        {
            Include = true,
            Source = item,
            SourceType = "text",
            TargetName = item.ColumnName,
            TargetType = item.IsString ? TargetTypes!.First(option => option.Contains("text", StringComparison.OrdinalIgnoreCase)) : TargetTypes![0],
        })];
        if (!CreateTable) await FillTargetColumnsAsync(connection);
    });

    public IAsyncRelayCommand MapColumnsCommand => new AsyncRelayCommand(async () =>
    {
        // Unlike the other commands, this one returns quietly when there is no dialect or no
        // column list.
        if (SelectedDialect == null || Columns == null) return;
        await using var connection = SelectedDialect.CreateConnection();
        connection.ConnectionString = IConnectionString.CurrentUser(ResolveConnectionString());
        await connection.OpenAsync();
        await FillTargetColumnsAsync(connection);
    });

    #endregion

    #region " events "

    partial void OnSelectedDialectChanged(IDatabaseDialect? value)
    {
        OnPropertyChanged(nameof(TargetTypes));
    }

    #endregion

    #region " public methods "

    public void Apply(AppState state)
    {
        // The lookup key comes from the current IsImport, and the saved value then overwrites it.
        var saved = state.Transfers.FirstOrDefault(item => item.Name == (IsImport ? "import" : "export"));
        if (saved != null)
        {
            IsImport = saved.IsImport;
            // Dialects are matched by runtime type name, the same form Save writes.
            SelectedDialect = saved.Dialect == null ? null : Dialects!.FirstOrDefault(item => item.GetType().Name == saved.Dialect);
            ConnectionString = saved.ConnectionString ?? "";
            SelectedSourceTable = saved.SourceTable;
            TargetTable = saved.TargetTable;
            CreateTable = saved.CreateTable;
            BatchSize = saved.BatchSize;
            Mappings = saved.Mappings == null ? [] : JsonSerializer.Deserialize<List<SavedMap>>(saved.Mappings) ?? [];
        }
        // Falls back to the dialect whose Name equals the state default, or "mssql" when that is
        // empty, and stays null if none matches.
        SelectedDialect ??= Dialects!.FirstOrDefault(item => item.Name == (string.IsNullOrEmpty(state.DefaultDialect) ? "mssql" : state.DefaultDialect));
        Connections = new ServerConnectionList(state.Connections);
        // Raised explicitly so bindings refresh even when IsImport kept its value.
        OnPropertyChanged(nameof(IsImport));
    }
    public void Save(AppState state)
    {
        // Removing before adding keeps at most one record per key; the Password field is not part
        // of the record.
        state.Transfers.RemoveAll(item => item.Name == (IsImport ? "import" : "export"));
        state.Transfers.Add(new()
        {
            Name = IsImport ? "import" : "export",
            IsImport = IsImport,
            Dialect = SelectedDialect?.GetType().Name,
            ConnectionString = ConnectionString,
            SourceTable = SelectedSourceTable,
            TargetTable = TargetTable,
            CreateTable = CreateTable,
            BatchSize = BatchSize,
            Mappings = JsonSerializer.Serialize(AllowMaps
                .Select(item => new SavedMap { SourceName = item.Source!.Name, TargetName = item.TargetName, TargetType = item.TargetType })
                .ToList()),
        });
    }

    #endregion

    #region " helpers "

    private string ResolveConnectionString()
    {
        var connectionString = ConnectionString;
        // A blank string, or one containing the UID value tested here, is replaced by
        // SampleConnectionString when that has a value.
        var needsSample = string.IsNullOrWhiteSpace(connectionString) || connectionString.Contains(@"UID=jdoe\sa");
        if (needsSample && !string.IsNullOrEmpty(SampleConnectionString)) connectionString = SampleConnectionString;
        // The Password field can override the one carried in the connection string.
        var password = Password;
        if (string.IsNullOrWhiteSpace(password)) return connectionString;
        // Example: "Server=x;UID=u;PWD=old;" with password "p" gives "Server=x;UID=u;PWD=p;"; the
        // string is left unchanged unless PWD follows UID directly and ends with a semicolon.
        return System.Text.RegularExpressions.Regex.Replace(
            connectionString,
            @"(UID=[^;]+;)PWD=[^;]*;",
            match => match.Groups[1].Value + "PWD=" + password + ";",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Reads the existing target table's schema and, matching TargetName to column names
    /// case-insensitively, replaces each match's TargetType with the server's type name when that
    /// is not null; it does nothing when the target is blank or a new table is being created.
    /// </summary>
    private async Task FillTargetColumnsAsync(IConnection connection)
    {
        var target = (TargetTable ?? "").Trim();
        if (!string.IsNullOrEmpty(target) && CreateTable == false)
        {
            // The target name is spliced into the SQL text as typed.
            await using var reader = await connection.Do(new Query($"select * from {target}", null, parameters: false), null);
            var schema = await reader.GetColumnSchemaAsync();
            foreach (var item in schema)
            {
                var found = Columns!.FirstOrDefault(column => column.TargetName.Equals(item.ColumnName, StringComparison.OrdinalIgnoreCase));
                if (found != null) found.TargetType = item.DataTypeName ?? found.TargetType;
            }
        }
    }

    #endregion
}
