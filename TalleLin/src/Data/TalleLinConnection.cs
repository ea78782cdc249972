using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Reflection;
using TalleLin.Engine;
using TalleLin.Resources;
using TalleLin.Sql;
using TalleLin.Sql.Ast;
using TalleLin.Transactions;

namespace TalleLin.Data;

/// <summary>An in-process TalleLin connection. The connection-level timeout is read-only by design.</summary>
public sealed class TalleLinConnection : DbConnection
{
    /// <summary>
    /// Chooses how Open obtains the database: File and SharedMemory come from
    /// DatabaseRegistry.Shared and are released on close, while PrivateMemory is created directly
    /// and disposed by this connection.
    /// </summary>
    private enum OpenKind { File, PrivateMemory, SharedMemory }

    /// <summary>
    /// Moves from Closed to Connecting in BeginOpen, to Open in Attach, and back to Closed on Close
    /// or on a failed open.
    /// </summary>
    private ConnectionState _state;
    private string _connectionString = string.Empty;
    /// <summary>
    /// Parsed form of the connection string; it is replaced every time ConnectionString is set.
    /// </summary>
    private TalleLinConnectionStringBuilder _settings = new();
    private DravonixDatabase? _database;
    /// <summary>
    /// True only for private in-memory databases; decides whether Close disposes the database or
    /// hands it back to the registry.
    /// </summary>
    private bool _ownsDatabase;
    /// <summary>
    /// Created in Attach and nulled in Close; the Session property throws while it is null, which
    /// is how open-only members detect a closed connection.
    /// </summary>
    private DravonixSession? _session;
    /// <summary>
    /// Collection names accepted by GetSchema; they are matched case-insensitively and also listed
    /// in the MetaDataCollections table and in the unknown-collection error.
    /// </summary>
    private const string MetaDataCollections = "MetaDataCollections";
    private const string TablesCollection = "Tables";
    private const string ColumnsCollection = "Columns";
    private const string IndexesCollection = "Indexes";
    private const string ViewsCollection = "Views";
    private const string TriggersCollection = "Triggers";

    /// <summary>Initializes a new instance of the <see cref="TalleLinConnection" /> class.</summary>
    public TalleLinConnection() { }

    /// <summary>Initializes a new instance of the <see cref="TalleLinConnection" /> class.</summary>
    /// <param name="connectionString">The connection string.</param>
    public TalleLinConnection(string connectionString) => ConnectionString = connectionString;

    /// <inheritdoc />
    [AllowNull]
    public override string ConnectionString
    {
        get => _connectionString;
        set
        {
            // Only allowed while Closed, so the settings behind an attached session never change
            // while it is in use.
            if (_state != ConnectionState.Closed) throw ProviderErrors.InvalidOperation(EngineMessages.ConnectionStringWhileOpen);
            // A null value is stored as an empty string; the builder is created before either
            // field is assigned, so a string the builder rejects leaves the previous text and
            // settings in place.
            var text = value ?? string.Empty; _settings = new TalleLinConnectionStringBuilder(text); _connectionString = text;
        }
    }
    /// <inheritdoc />
    public override string Database => "main";
    /// <inheritdoc />
    public override string DataSource => _database?.Path ?? _settings.DataSource;
    /// <inheritdoc />
    public override string ServerVersion => typeof(TalleLinConnection).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
    /// <inheritdoc />
    public override ConnectionState State => _state;
    /// <inheritdoc />
    public override int ConnectionTimeout => _settings.DefaultTimeout;
    /// <summary>Gets the TalleLin-specific default command timeout in seconds; it cannot change while open.</summary>
    public int DefaultTimeout => _settings.DefaultTimeout;
    /// <summary>
    /// Set by BeginDbTransaction; while it is open a second BeginTransaction fails, and schema
    /// queries run inside it.
    /// </summary>
    internal TalleLinTransaction? Transaction { get; set; }
    internal TalleLinDataReader? ActiveReader { get; set; }
    internal int SlowQueryMs => _settings.SlowQueryMs;
    /// <summary>
    /// Throws when the connection is not open; members use it as the open-state guard.
    /// </summary>
    internal DravonixSession Session => _session ?? throw ProviderErrors.InvalidOperation(EngineMessages.ConnectionNotOpen);
    protected override DbProviderFactory DbProviderFactory => TalleLinFactory.Instance;
    /// <inheritdoc />
    public override bool CanCreateBatch => false;

    /// <inheritdoc />
    public override void Open()
    {
        // Fails before any engine work when already open or when the data source is blank, and
        // marks the connection Connecting.
        BeginOpen();
        // Private in-memory databases are built fresh and owned here; shared memory and file
        // databases come from DatabaseRegistry.Shared and go back to it on Close.
        try { var (path, options, kind) = Resolve(); var database = kind switch { OpenKind.PrivateMemory => DravonixDatabase.OpenMemory(options), OpenKind.SharedMemory => DatabaseRegistry.Shared.AcquireMemory(path, options), _ => DatabaseRegistry.Shared.Acquire(path, options) }; Attach(database, kind == OpenKind.PrivateMemory); }
        catch (Exception ex) { _state = ConnectionState.Closed; throw ProviderErrors.Translate(ex); }
    }
    /// <inheritdoc />
    public override async Task OpenAsync(CancellationToken cancellationToken)
    {
        BeginOpen();
        // Same flow as Open, but only file databases are acquired asynchronously with the
        // cancellation token; both in-memory kinds still open synchronously.
        try { var (path, options, kind) = Resolve(); var database = kind switch { OpenKind.PrivateMemory => DravonixDatabase.OpenMemory(options), OpenKind.SharedMemory => DatabaseRegistry.Shared.AcquireMemory(path, options), _ => await DatabaseRegistry.Shared.AcquireAsync(path, options, cancellationToken).ConfigureAwait(false) }; Attach(database, kind == OpenKind.PrivateMemory); }
        catch (Exception ex) { _state = ConnectionState.Closed; throw ProviderErrors.Translate(ex); }
    }
    /// <inheritdoc />
    public override void Close()
    {
        // Closing twice, or before opening, does nothing.
        if (_state == ConnectionState.Closed) return;
        // Reader, transaction and session are disposed in that order; if one throws, the finally
        // block still detaches and releases everything and the exception still propagates.
        try { ActiveReader?.Dispose(); Transaction?.Dispose(); _session?.Dispose(); }
        finally
        {
            // Fields and state are cleared before the database is released, so the connection
            // reads as closed even if Dispose or Release throws.
            var database = _database; _session = null; _database = null; ActiveReader = null; Transaction = null;
            var previous = _state; _state = ConnectionState.Closed;
            if (database is not null) { if (_ownsDatabase) database.Dispose(); else DatabaseRegistry.Shared.Release(database); }
            // Reports the actual prior state, which is Open in normal use.
            OnStateChange(new StateChangeEventArgs(previous, ConnectionState.Closed));
        }
    }
    /// <inheritdoc />
    public override void ChangeDatabase(string databaseName) => throw new NotSupportedException(EngineMessages.ConnectionChangeDatabase);
    /// <summary>Creates a command.</summary>
    /// <returns>A new TalleLin command.</returns>
    public new TalleLinCommand CreateCommand() => new() { Connection = this, CommandTimeout = _settings.DefaultTimeout };
    /// <summary>Begins a transaction with the default isolation level.</summary>
    /// <returns>A transaction.</returns>
    public new TalleLinTransaction BeginTransaction() => (TalleLinTransaction)BeginDbTransaction(System.Data.IsolationLevel.Unspecified);
    /// <summary>Begins a transaction.</summary>
    /// <param name="isolationLevel">The isolation level; <see cref="System.Data.IsolationLevel.Chaos" /> is not supported.</param>
    /// <returns>A transaction.</returns>
    public new TalleLinTransaction BeginTransaction(System.Data.IsolationLevel isolationLevel) => (TalleLinTransaction)BeginDbTransaction(isolationLevel);
    /// <summary>
    /// Base-class path for DbConnection.CreateCommand, returning the same typed command with the
    /// default timeout from the settings.
    /// </summary>
    protected override DbCommand CreateDbCommand() => CreateCommand();
    protected override DbTransaction BeginDbTransaction(System.Data.IsolationLevel isolationLevel)
    {
        // Chaos is rejected before the session is checked, so it fails with
        // ArgumentOutOfRangeException even on a closed connection.
        if (isolationLevel == System.Data.IsolationLevel.Chaos) throw new ArgumentOutOfRangeException(nameof(isolationLevel), ProviderErrors.Create(EngineMessages.TransactionIsolationUnsupported, isolationLevel).Message);
        // Session throws first when the connection is closed; after that, only one transaction per
        // connection is allowed. One already ended by SQL COMMIT or ROLLBACK is ended here too.
        var session = Session; if (Transaction is { } open) { if (session.InTransaction) throw ProviderErrors.InvalidOperation(EngineMessages.TransactionAlreadyActive); open.Dispose(); }
        // Engine failures while starting are translated into provider exceptions, and no
        // transaction wrapper is created in that case.
        try { session.BeginTransaction(); } catch (EngineException ex) { throw ExceptionTranslator.Translate(ex); }
        // Unspecified is recorded as Serializable and other levels are stored as given; the
        // session call itself takes no level.
        return Transaction = new TalleLinTransaction(this, isolationLevel == System.Data.IsolationLevel.Unspecified ? System.Data.IsolationLevel.Serializable : isolationLevel);
    }
    /// <summary>
    /// Disposing closes the connection, so the database is released exactly as Close does.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) Close(); base.Dispose(disposing); }

    /// <summary>
    /// A whitespace-only data source counts as missing.
    /// </summary>
    private void BeginOpen() { if (_state != ConnectionState.Closed) throw ProviderErrors.InvalidOperation(EngineMessages.ConnectionAlreadyOpen); if (string.IsNullOrWhiteSpace(_settings.DataSource)) throw ProviderErrors.InvalidOperation(EngineMessages.ConnectionDataSourceRequired); _state = ConnectionState.Connecting; }
    /// <summary>
    /// Copies the ForeignKeys setting onto the session; the StateChange event reports Closed to
    /// Open, so the intermediate Connecting state is never announced.
    /// </summary>
    private void Attach(DravonixDatabase database, bool owned) { _database = database; _ownsDatabase = owned; _session = new DravonixSession(database, DatabaseRegistry.Shared) { ForeignKeys = _settings.ForeignKeys }; _state = ConnectionState.Open; OnStateChange(new StateChangeEventArgs(ConnectionState.Closed, ConnectionState.Open)); }
    private (string Path, DravonixOptions Options, OpenKind Kind) Resolve()
    {
        var mode = _settings.Mode; var data = _settings.DataSource;
        // CreateIfMissing applies only to ReadWriteCreate and Memory modes, an empty password
        // becomes null, and Synchronous is cast straight from the setting's value.
        var options = new DravonixOptions { CreateIfMissing = mode is TalleLinOpenMode.ReadWriteCreate or TalleLinOpenMode.Memory, ReadOnly = mode == TalleLinOpenMode.ReadOnly, CacheSize = _settings.CacheSize, DefaultTimeoutSeconds = _settings.DefaultTimeout, ForeignKeys = _settings.ForeignKeys, Synchronous = (SynchronousMode)_settings.Synchronous, Password = string.IsNullOrEmpty(_settings.Password) ? null : _settings.Password };
        // The data source :memory: always yields a private database, whatever Mode or Cache say.
        if (string.Equals(data, DravonixDatabase.MemoryPath, StringComparison.OrdinalIgnoreCase)) return (data, options, OpenKind.PrivateMemory);
        // For example, a data source of orders in Memory mode with shared cache resolves to
        // (orders, options, SharedMemory); without shared cache each connection gets its own
        // database.
        if (mode == TalleLinOpenMode.Memory) return (data, options, _settings.Cache == TalleLinCacheMode.Shared ? OpenKind.SharedMemory : OpenKind.PrivateMemory);
        return (data, options, OpenKind.File);
    }

    /// <inheritdoc />
    public override DataTable GetSchema() => GetSchema(MetaDataCollections);
    /// <inheritdoc />
    public override DataTable GetSchema(string collectionName) => GetSchema(collectionName, []);
    /// <inheritdoc />
    public override DataTable GetSchema(string collectionName, string?[] restrictionValues)
    {
        ArgumentNullException.ThrowIfNull(collectionName);
        // A null restriction array is treated as no restrictions.
        restrictionValues ??= [];
        // Touching Session requires an open connection, even for the MetaDataCollections listing.
        _ = Session;
        if (collectionName.Equals(MetaDataCollections, StringComparison.OrdinalIgnoreCase))
        {
            var metadata = NewTable(MetaDataCollections, ("CollectionName", typeof(string)), ("NumberOfRestrictions", typeof(int)), ("NumberOfIdentifierParts", typeof(int)));
            metadata.Rows.Add(MetaDataCollections, 0, 0);
            // The restriction counts match the indexes each collection reads below; for example,
            // Columns uses schema, table and column at indexes 0 to 2.
            metadata.Rows.Add(TablesCollection, 2, 2);
            metadata.Rows.Add(ColumnsCollection, 3, 3);
            metadata.Rows.Add(IndexesCollection, 3, 3);
            metadata.Rows.Add(ViewsCollection, 2, 2);
            metadata.Rows.Add(TriggersCollection, 3, 3);
            return metadata;
        }
        if (collectionName.Equals(TablesCollection, StringComparison.OrdinalIgnoreCase)) return Tables(restrictionValues);
        if (collectionName.Equals(ColumnsCollection, StringComparison.OrdinalIgnoreCase)) return Columns(restrictionValues);
        if (collectionName.Equals(IndexesCollection, StringComparison.OrdinalIgnoreCase)) return Indexes(restrictionValues);
        if (collectionName.Equals(ViewsCollection, StringComparison.OrdinalIgnoreCase))
        {
            var table = NewTable(ViewsCollection, ("TABLE_CATALOG", typeof(string)), ("TABLE_NAME", typeof(string)), ("VIEW_DEFINITION", typeof(string)));
            // Restriction 0 filters by schema inside SchemaObjects, and restriction 1 filters by
            // view name in the loop.
            foreach (var (schema, name, _, sql) in SchemaObjects("view", Restriction(restrictionValues, 0)))
            {
                var n = Restriction(restrictionValues, 1); if (n is null || name.Equals(n, StringComparison.OrdinalIgnoreCase)) table.Rows.Add(schema, name, sql);
            }
            return table;
        }
        if (collectionName.Equals(TriggersCollection, StringComparison.OrdinalIgnoreCase))
        {
            var table = NewTable(TriggersCollection, ("TABLE_CATALOG", typeof(string)), ("TABLE_NAME", typeof(string)), ("TRIGGER_NAME", typeof(string)), ("TIMING", typeof(string)), ("EVENT", typeof(string)), ("TRIGGER_DEFINITION", typeof(string)));
            // The third tuple element is the tbl_name the trigger is attached to; restrictions are
            // schema, table and trigger name.
            foreach (var (schema, name, tableName, sql) in SchemaObjects("trigger", Restriction(restrictionValues, 0)))
            {
                var tableRestriction = Restriction(restrictionValues, 1); var triggerRestriction = Restriction(restrictionValues, 2);
                if (tableRestriction is not null && !tableName.Equals(tableRestriction, StringComparison.OrdinalIgnoreCase)) continue;
                if (triggerRestriction is not null && !name.Equals(triggerRestriction, StringComparison.OrdinalIgnoreCase)) continue;
                // Each stored definition is parsed again to extract timing and event, and the cast
                // requires the stored SQL to parse as CREATE TRIGGER.
                var trigger = (CreateTriggerStatement)SqlParser.ParseStatement(sql);
                // Any timing other than Before is reported as AFTER, and any event other than
                // Insert or Update as DELETE.
                table.Rows.Add(schema, tableName, name, trigger.Timing == TriggerTiming.Before ? "BEFORE" : "AFTER", trigger.Event switch { TriggerEvent.Insert => "INSERT", TriggerEvent.Update => "UPDATE", _ => "DELETE" }, sql);
            }
            return table;
        }
        // Unknown names fail with an ArgumentException that lists every supported collection.
        throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, EngineMessages.SchemaCollectionUnknown, collectionName, string.Join(", ", MetaDataCollections, TablesCollection, ColumnsCollection, IndexesCollection, ViewsCollection, TriggersCollection)), nameof(collectionName));
    }
    private DataTable Tables(string?[] restrictions)
    {
        var table = NewTable(TablesCollection, ("TABLE_CATALOG", typeof(string)), ("TABLE_NAME", typeof(string)), ("TABLE_TYPE", typeof(string)), ("COLUMN_COUNT", typeof(long)));
        // Restrictions 0 and 1 filter by schema and table inside ListTables; COLUMN_COUNT is the
        // fourth table_list value.
        foreach (var (schema, name, type, columns) in ListTables(Restriction(restrictions, 0), Restriction(restrictions, 1))) table.Rows.Add(schema, name, type, columns);
        return table;
    }
    private DataTable Columns(string?[] restrictions)
    {
        var table = NewTable(ColumnsCollection, ("TABLE_CATALOG", typeof(string)), ("TABLE_NAME", typeof(string)), ("COLUMN_NAME", typeof(string)), ("ORDINAL_POSITION", typeof(int)), ("DATA_TYPE", typeof(string)), ("IS_NULLABLE", typeof(bool)), ("COLUMN_DEFAULT", typeof(string)), ("PRIMARY_KEY", typeof(bool)), ("GENERATED", typeof(string)));
        var column = Restriction(restrictions, 2);
        foreach (var (schema, name, _, _) in ListTables(Restriction(restrictions, 0), Restriction(restrictions, 1)))
        {
            // Runs table_info once per matching table, with both names passed through Escape so
            // embedded double quotes stay inside the quoted identifiers.
            foreach (var row in Pragma($"PRAGMA \"{Escape(schema)}\".table_info(\"{Escape(name)}\")"))
            {
                var candidate = (string)row[1]; if (column is not null && !candidate.Equals(column, StringComparison.OrdinalIgnoreCase)) continue;
                // Values are read by position: 0 is the ordinal, narrowed from long to int; 3
                // equal to 0 means nullable; 5 nonzero marks a primary key column.
                table.Rows.Add(schema, name, candidate, (int)(long)row[0], row[2], (long)row[3] == 0, row[4], (long)row[5] != 0, row[6]);
            }
        }
        return table;
    }
    private DataTable Indexes(string?[] restrictions)
    {
        var table = NewTable(IndexesCollection, ("TABLE_CATALOG", typeof(string)), ("TABLE_NAME", typeof(string)), ("INDEX_NAME", typeof(string)), ("IS_UNIQUE", typeof(bool)), ("ORIGIN", typeof(string)), ("COLUMNS", typeof(string)));
        var indexRestriction = Restriction(restrictions, 2);
        foreach (var (schema, tableName, _, _) in ListTables(Restriction(restrictions, 0), Restriction(restrictions, 1)))
        {
            // Runs index_list per matching table; restriction 2 filters by index name.
            foreach (var index in Pragma($"PRAGMA \"{Escape(schema)}\".index_list(\"{Escape(tableName)}\")"))
            {
                var name = (string)index[1]; if (indexRestriction is not null && !name.Equals(indexRestriction, StringComparison.OrdinalIgnoreCase)) continue;
                // In index_info, value 2 is the column name and a nonzero value 3 marks descending
                // order; a key on a then b descending yields "a, b DESC".
                var columns = new List<string>(); foreach (var column in Pragma($"PRAGMA \"{Escape(schema)}\".index_info(\"{Escape(name)}\")")) columns.Add((long)column[3] != 0 ? column[2] + " DESC" : (string)column[2]);
                // Value 2 of index_list is read as the uniqueness flag and value 3 as the origin
                // text.
                table.Rows.Add(schema, tableName, name, (long)index[2] != 0, index[3], string.Join(", ", columns));
            }
        }
        return table;
    }
    private List<(string Schema, string Name, string Type, long Columns)> ListTables(string? schema, string? table)
    {
        var result = new List<(string, string, string, long)>();
        foreach (var row in Pragma("PRAGMA table_list"))
        {
            // Tables whose names start with dravonix_, in any case, are always skipped; schema and
            // table filters compare case-insensitively.
            var s = (string)row[0]; var n = (string)row[1]; if (n.StartsWith("dravonix_", StringComparison.OrdinalIgnoreCase) || (schema is not null && !s.Equals(schema, StringComparison.OrdinalIgnoreCase)) || (table is not null && !n.Equals(table, StringComparison.OrdinalIgnoreCase))) continue;
            result.Add((s, n, (string)row[2], (long)row[3]));
        }
        return result;
    }
    private List<(string Schema, string Name, string Table, string Sql)> SchemaObjects(string type, string? schema)
    {
        var result = new List<(string, string, string, string)>();
        foreach (var database in Pragma("PRAGMA database_list"))
        {
            // Walks every database named in database_list, using column 1 as its name, and skips
            // those outside the schema restriction.
            var name = (string)database[1]; if (schema is not null && !name.Equals(schema, StringComparison.OrdinalIgnoreCase)) continue;
            // The type argument is inserted as a literal; GetSchema only passes view or trigger.
            foreach (var row in Pragma($"SELECT name, tbl_name, sql FROM \"{Escape(name)}\".dravonix_schema WHERE type = '{type}'")) result.Add((name, (string)row[0], (string)row[1], (string)row[2]));
        }
        return result;
    }
    private List<object[]> Pragma(string sql)
    {
        // The command is enlisted in the current transaction when there is one, and both the
        // command and the reader are disposed on return.
        using var command = CreateCommand(); command.CommandText = sql; command.Transaction = Transaction; using var reader = (TalleLinDataReader)command.ExecuteReader();
        var rows = new List<object[]>(); while (reader.Read()) { var row = new object[reader.FieldCount]; reader.GetValues(row); rows.Add(row); } return rows;
    }
    /// <summary>
    /// Doubles embedded double quotes for use inside a quoted identifier; for example, a"b becomes
    /// a""b.
    /// </summary>
    private static string Escape(string name) => name.Replace("\"", "\"\"", StringComparison.Ordinal);
    /// <summary>
    /// Missing or empty entries mean no filter; for example, { null, "t1" } filters only by table
    /// t1.
    /// </summary>
    private static string? Restriction(string?[] restrictions, int index) => index >= restrictions.Length || string.IsNullOrEmpty(restrictions[index]) ? null : restrictions[index];
    internal static DataTable NewTable(string name, params (string Name, Type Type)[] columns)
    {
        // The invariant locale keeps sorting and comparisons in the returned tables independent of
        // the current culture.
        var table = new DataTable(name) { Locale = CultureInfo.InvariantCulture };
        foreach (var (column, type) in columns) table.Columns.Add(column, type);
        return table;
    }
}
