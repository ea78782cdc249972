/*
 * Resolves table names across the session's databases and runs schema statements against them. The
 * session keeps main at index 0, inserts an in-memory temp database at index 1 the first time temp
 * is asked for, and keeps any other databases after it; name lookups, reindex checks and creation
 * targets all walk that list. GetCatalog loads each database's catalog once and remembers it on
 * the session database, reusing a catalog cached on the database for the same schema version when
 * the pager has no uncommitted changes. ExecuteDdl sends each schema statement to its handler.
 * VACUUM either rebuilds every user table in place or copies the database into a new file through
 * a second session. A bulk insert opens a statement with StartStatement that the matching End
 * method closes with FinishStatement.
 */
using TalleLin.Catalog;
using TalleLin.Execution;
using TalleLin.Execution.Dml;
using TalleLin.Planning;
using TalleLin.Planning.Binding;
using TalleLin.Planning.Logical;
using TalleLin.Records;
using TalleLin.Resources;
using TalleLin.Sql;
using TalleLin.Sql.Ast;
using TalleLin.Storage;

namespace TalleLin.Engine;

/// <summary>Represents an individual operational unit in a query, contrasting with a complete multi-database <see cref="TalleLin.Engine.TalleLin"/>.</summary>
internal sealed partial class DravonixSession : IStatementDatabases, ISchemaResolver, IDisposable
{
    /// <summary>
    /// Statistics cache keyed case-insensitively; each entry keeps the version and page count it
    /// was recorded with next to the per-table statistics.
    /// </summary>
    private readonly Dictionary<string, (uint SchemaVersion, ulong ChangeCounter, Dictionary<string, TableStatistics> Tables)> _statistics = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lookup order matters: main is always index 0 (the constructor adds it and Main reads it),
    /// and temp is inserted at index 1 when first created.
    /// </summary>
    private readonly List<SessionDatabase> _databases = new();
    private readonly Dictionary<string, CachedScript> _scripts = new(StringComparer.Ordinal);
    /// <summary>
    /// Write targets per database and table pair, matched with NamePairComparer; each is stamped
    /// with the version it was built for.
    /// </summary>
    private readonly Dictionary<(string Database, string Table), (uint Version, WriteTarget Target)> _targets = new(NamePairComparer.Instance);
    private readonly List<string> _savepoints = [];
    private readonly Dictionary<string, TriggerProgram> _triggerPrograms = new(StringComparer.Ordinal);
    /// <summary>
    /// Names of triggers now firing, compared case-insensitively.
    /// </summary>
    private readonly HashSet<string> _runningTriggers = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Initializes a new instance of the <see cref="DravonixSession"/> class.</summary>
    /// <param name="main">The main database.</param>
    /// <param name="registry">The target registry.</param>
    public DravonixSession(DravonixDatabase main, DatabaseRegistry? registry = null)
    {
        // The main alias constant doubles as the parameter name reported in the exception.
        ArgumentNullException.ThrowIfNull(main, MainAlias);
        // Without an explicit registry the shared one is used; Dispose later releases owned file
        // databases back to whichever registry was chosen here.
        _registry = registry ?? DatabaseRegistry.Shared;
        _databases.Add(new SessionDatabase(MainAlias, main, false));
        // Enforcement starts from the database option, but the property can be changed for this
        // session alone afterwards.
        ForeignKeys = main.Options.ForeignKeys;
    }

    /// <summary>Gets the main database associated with the session.</summary>
    public DravonixDatabase Main => _databases[0].Database;

    /// <summary>Gets or sets a value indicating whether foreign keys are enforced.</summary>
    public bool ForeignKeys { get; set; }

    /// <summary>Gets the row identifier of the last insertion.</summary>
    public long LastInsertRowId { get; private set; }

    /// <summary>Gets the number of changed rows from the last query.</summary>
    public long Changes { get; private set; }

    /// <summary>Gets a value indicating whether an explicit transaction is active.</summary>
    public bool InTransaction => _explicit;

    internal IReadOnlyList<SessionDatabase> Databases => _databases;

    /// <summary>Attempts to get a session database by its alias.</summary>
    internal SessionDatabase? TryGetDatabase(string alias)
    {
        foreach (var database in _databases)
            if (database.Alias.Equals(alias, StringComparison.OrdinalIgnoreCase)) return database;
        if (alias.Equals(TempAlias, StringComparison.OrdinalIgnoreCase)) return Temp();
        return null;
    }

    internal SessionDatabase GetDatabase(string alias, SourcePosition position)
        => TryGetDatabase(alias) ?? throw SqlErrors.At(position, SqlErrorCode.UnknownSchema, EngineMessages.SqlUnknownSchema, alias);

    /// <summary>
    /// Returns the existing temp database or creates one; later calls find the created entry in the
    /// list.
    /// </summary>
    private SessionDatabase Temp()
    {
        foreach (var database in _databases)
            if (database.Alias.Equals(TempAlias, StringComparison.OrdinalIgnoreCase)) return database;

        // The temp database copies main's page size and foreign key option, so both databases
        // behave alike.
        var options = new DravonixOptions { CreateIfMissing = true, PageSize = Main.Options.PageSize, ForeignKeys = Main.Options.ForeignKeys };
        var db = new SessionDatabase(TempAlias, DravonixDatabase.OpenMemory(options, path: DravonixDatabase.MemoryPath), true) { IsMemory = true };
        // Index 1 keeps temp right after main, ahead of any other databases in later scans.
        _databases.Insert(1, db);
        // Incremented because the database list has just changed.
        _attachEpoch++;
        return db;
    }

    /// <summary>
    /// Checks for temp without creating it, unlike Temp and TryGetDatabase.
    /// </summary>
    private bool HasTemp { get { foreach (var d in _databases) if (d.Alias.Equals(TempAlias, StringComparison.OrdinalIgnoreCase)) return true; return false; } }

    /// <summary>Gets the storage pager of a database by its alias.</summary>
    public Pager GetPager(string alias) => EnsureRead(GetDatabase(alias, SourcePosition.Start));

    /// <summary>
    /// EnsureRead runs before the memoized catalog is returned. A catalog is otherwise taken from
    /// the database's shared cache, built empty for an uninitialized file, or loaded from the
    /// pager.
    /// </summary>
    internal SchemaCatalog GetCatalog(SessionDatabase db)
    {
        var pager = EnsureRead(db);
        if (db.Catalog is not null) return db.Catalog;
        var reader = db.Database.GetSchemaReader((Collations.CollationKind)pager.Header.DefaultCollation);
        var version = pager.Header.SchemaVersion;
        // Sharing is only allowed when the pager holds no uncommitted changes, since such a
        // catalog could include schema edits that other sessions must not see.
        var cacheable = !pager.HasUncommittedChanges;
        SchemaCatalog catalog;
        // A shared catalog is rebound to this session's pager and writing state before use.
        if (cacheable && db.Database.GetCachedCatalog(version) is { } shared)
            catalog = shared.Rebind(pager, db.IsWriting);
        else if (!SchemaCatalog.IsInitialized(pager))
            catalog = SchemaCatalog.Empty(pager, reader);
        else
        {
            catalog = SchemaCatalog.Load(pager, reader);
            if (cacheable)
            {
                db.Database.CacheCatalog(version, catalog);
                // When writing, the session keeps the catalog returned by Rebind with writing set,
                // as the shared-cache branch does.
                if (db.IsWriting) catalog = catalog.Rebind(pager, true);
            }
        }
        // Remembered on the session database, so later calls return it right after EnsureRead.
        db.Catalog = catalog;
        return catalog;
    }

    /// <summary>Locates a resolved database table; checks <paramref name="schema"/> if specified.</summary>
    public ResolvedTable? FindTable(string? schema, string name, SourcePosition position)
    {
        // A qualified name searches only that database; an unknown schema throws UnknownSchema
        // instead of returning null.
        if (schema is not null) return FindIn(GetDatabase(schema, position), name);

        // Unqualified tables are searched in temp first, then in main, then in the
        // attached databases in the order they are listed.
        if (HasTemp) { var temporary = FindIn(Temp(), name); if (temporary is not null) return temporary; }
        // Example: with temp, main and aux all holding t, an unqualified t resolves to temp's;
        // without temp, main's.
        var main = FindIn(_databases[0], name); if (main is not null) return main;
        // Temp and main were already searched above, so they are skipped here.
        foreach (var database in _databases)
            if (!database.Alias.Equals(TempAlias, StringComparison.OrdinalIgnoreCase) && !database.Alias.Equals(MainAlias, StringComparison.OrdinalIgnoreCase))
            { var resolved = FindIn(database, name); if (resolved is not null) return resolved; }
        return null;
    }

    /// <summary>
    /// Depend runs before the lookup, so it happens whether or not the table is found.
    /// </summary>
    private ResolvedTable? FindIn(SessionDatabase db, string name)
    {
        var catalog = GetCatalog(db);
        Depend(db);
        // The schema table name is checked before the catalog, so it wins over any entry of that
        // name and carries no indexes or statistics.
        if (name.Equals("dravonix_schema", StringComparison.OrdinalIgnoreCase))
            return new ResolvedTable(db.Alias, catalog.SchemaTable, Array.Empty<IndexInfo>());
        if (!catalog.TryGetTable(name, out var table)) return null;
        // Regular tables come with their catalog indexes and the session's statistics for that
        // table.
        return new ResolvedTable(db.Alias, table, catalog.GetIndexes(table.Name), Statistics(db, table));
    }

    /// <summary>Releases resources used by the session and rolls back any uncommitted transaction.</summary>
    public void Dispose()
    {
        // Repeat calls do nothing.
        if (_disposed) return;
        _disposed = true;
        // The open result is dropped before the rollback.
        _openResult = null;
        RollbackAll();
        // Only owned databases are closed: in-memory ones are disposed directly, file ones are
        // released to the registry.
        foreach (var db in _databases)
            if (db.Owned)
                if (db.IsMemory) db.Database.Dispose();
                else _registry.Release(db.Database);
        _databases.Clear();
    }

    /// <summary>
    /// CREATE TABLE ... AS SELECT returns the result of its insert; every other handled statement
    /// returns an empty result, and unhandled types throw NotSupported.
    /// </summary>
    private QueryResult ExecuteDdl(SqlStatement statement, ExecutionContext context)
    {
        switch (statement)
        {
            case CreateTableStatement create:
                if (CreateTable(create, context) is { } selected) return selected;
                break;
            case CreateIndexStatement index: CreateIndex(index, context); break;
            case DropTableStatement drop: DropTable(drop, context); break;
            case DropIndexStatement drop: DropIndex(drop); break;
            case AlterTableStatement alter: AlterTable(alter, context); break;
            case AttachStatement attach: Attach(attach, context); break;
            case DetachStatement detach: Detach(detach); break;
            case AnalyzeStatement analyze: Analyze(analyze, context); break;
            case VacuumStatement vacuum: Vacuum(vacuum, context); break;
            case ReindexStatement reindex:
                // A named target must exist as a table or index somewhere first; with no target,
                // Reindex receives null schema and name.
                if (reindex.Target is { } target && !ReindexTargetExists(target))
                    throw SqlErrors.At(target.Position, SqlErrorCode.UnknownObject, EngineMessages.SqlReindexUnknown, target.Name);
                Reindex(reindex.Target?.Schema, reindex.Target?.Name, context);
                break;
            case CheckpointStatement: Checkpoint(); break;
            case CreateViewStatement view: CreateView(view); break;
            case DropViewStatement drop: DropView(drop); break;
            case CreateTriggerStatement trigger: CreateTrigger(trigger); break;
            case DropTriggerStatement drop: DropTrigger(drop); break;
            default: throw SqlErrors.At(statement.Position, SqlErrorCode.NotSupported, EngineMessages.SqlStatementNotSupported);
        }
        return QueryResult.Empty();
    }

    /// <summary>
    /// Checks only the named database when a schema is given, otherwise every database in the list;
    /// a table or index with the name counts. Each checked database's catalog is loaded along the
    /// way.
    /// </summary>
    private bool ReindexTargetExists(ObjectName target)
    {
        // An unqualified target can also refer to a table in an attached database, regardless of the current default database.
        foreach (var database in _databases)
        {
            if (target.Schema is not null && !database.Alias.Equals(target.Schema, StringComparison.OrdinalIgnoreCase)) continue;
            var catalog = GetCatalog(database);
            if (catalog.TryGetTable(target.Name, out _) || catalog.TryGetIndex(target.Name, out _)) return true;
        }
        return false;
    }

    /// <summary>
    /// Example: CREATE TEMP TABLE aux.t throws TempInOtherSchema, CREATE TEMP TABLE t goes to temp
    /// (created if needed), and CREATE TABLE t goes to main.
    /// </summary>
    private SessionDatabase CreationTarget(string? schema, bool temporary, SourcePosition position)
    {
        if (temporary)
        {
            if (schema is not null && !schema.Equals(TempAlias, StringComparison.OrdinalIgnoreCase))
                throw SqlErrors.At(position, SqlErrorCode.NotAllowedHere, EngineMessages.SqlTempInOtherSchema, schema);
            return GetDatabase(TempAlias, position);
        }
        return GetDatabase(schema ?? MainAlias, position);
    }

    /// <summary>
    /// Returns null unless the statement has AS SELECT. The SELECT is prepared first, so errors in
    /// it surface before the target database is opened for writing.
    /// </summary>
    private QueryResult? CreateTable(CreateTableStatement create, ExecutionContext context)
    {
        var selection = create.AsSelect is null ? null : PrepareSelect(create.AsSelect);
        var db = CreationTarget(create.Table.Schema, create.Temporary, create.Table.Position);
        EnsureWrite(db);
        var catalog = GetCatalog(db);
        // An existing catalog entry with this name stops creation; with IF NOT EXISTS nothing is
        // created and null is returned.
        if (catalog.TryGetEntry(create.Table.Name, out _))
        {
            if (create.IfNotExists) return null;
            throw SqlErrors.At(create.Table.Position, SqlErrorCode.ObjectExists, EngineMessages.ObjectAlreadyExists, create.Table.Name);
        }

        // Keep the original positions; the stored definition carries no schema.
        var defined = new CreateTableStatement(create.Position)
        {
            Table = new ObjectName(create.Table.Position, null, create.Table.Name),
            Columns = selection is null ? create.Columns : ColumnsOf(selection.Columns, create.Position),
            Constraints = create.Constraints,
        };
        CreateTableCore(db, catalog, defined, 0);

        // For AS SELECT, the new table is filled by an INSERT ... SELECT that names every column
        // created above.
        if (selection is null) return null;
        var names = new string[defined.Columns.Count];
        for (var i = 0; i < names.Length; i++) names[i] = defined.Columns[i].Name;
        // The insert names db.Alias explicitly, so a same-named table in temp cannot capture the
        // rows through the unqualified search order.
        var insert = new InsertStatement(create.Position)
        {
            Table = new ObjectName(create.Table.Position, db.Alias, create.Table.Name),
            Columns = names,
            Select = create.AsSelect,
        };
        return RunDml(PrepareDml(insert, db.Alias), context);
    }

    /// <summary>
    /// Blank names get a fixed default. Duplicates, compared case-insensitively, get _2, _3 and so
    /// on: output columns a, a, A become a, a_2, A_3, since A_2 clashes with a_2.
    /// </summary>
    private static List<ColumnDefinition> ColumnsOf(IReadOnlyList<BoundOutputColumn> columns, SourcePosition position)
    {
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<ColumnDefinition>(columns.Count);
        foreach (var column in columns)
        {
            var name = string.IsNullOrWhiteSpace(column.Name) ? "columna" : column.Name;
            var unique = name;
            for (var suffix = 2; !used.Add(unique); suffix++) unique = name + "_" + suffix.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // A column whose type is NULL is created as text.
            var type = column.Type.Type == Records.DravonixType.Null ? Records.ColumnType.Text : column.Type;
            var constraints = new List<ColumnConstraint>();
            // A collation is carried over only for text columns with a collation other than BINARY.
            if (type.Type == Records.DravonixType.Text && column.Collation != Collations.CollationKind.Binary)
                constraints.Add(new ColumnConstraint(position, ColumnConstraintKind.Collate) { Collation = column.Collation });
            result.Add(new ColumnDefinition(position, unique, type, constraints));
        }
        return result;
    }

    /// <summary>
    /// The stored SQL comes from formatting the statement, and binding the built table before
    /// catalog.CreateTable means an invalid definition throws before the catalog changes.
    /// </summary>
    private TableInfo CreateTableCore(SessionDatabase db, SchemaCatalog catalog, CreateTableStatement statement, uint rootPage)
    {
        var sql = SqlFormatter.Format(statement);
        var table = TableDefinitionBuilder.Build(statement, sql, catalog.DefaultCollation, Binder.InferGeneratedType);
        // Bind the new table once to validate its definition.
        var validator = new Binder(this, new Planner());
        validator.BindTable(new ResolvedTable(db.Alias, table, Array.Empty<IndexInfo>()));
        return catalog.CreateTable(table, rootPage);
    }

    /// <summary>
    /// VACUUM is refused inside an explicit transaction. With INTO the database is copied into a
    /// new file and left unchanged; otherwise every non-system table is rebuilt in place.
    /// </summary>
    private void Vacuum(VacuumStatement vacuum, ExecutionContext context)
    {
        if (_explicit)
            throw SqlErrors.At(vacuum.Position, SqlErrorCode.InvalidTransactionState, EngineMessages.SqlVacuumInTransaction);
        var db = GetDatabase(vacuum.Schema ?? MainAlias, vacuum.Position);
        if (vacuum.Into is not null)
        {
            // The INTO target must evaluate to text; any other type throws TypeMismatch.
            var into = EvaluateConstant(vacuum.Into, context);
            if (into.Type != DravonixType.Text)
                throw SqlErrors.At(vacuum.Into.Position, SqlErrorCode.TypeMismatch, EngineMessages.SqlAttachFileText);
            CopyInto(db, into.AsString(), context);
            return;
        }

        EnsureWrite(db);
        // The table list is taken up front so the rebuilds below do not change what is iterated.
        var tables = new List<TableInfo>();
        foreach (var table in GetCatalog(db).Tables)
            if (!table.IsSystem) tables.Add(table);

        foreach (var original in tables)
        {
            // The catalog and the table are fetched again by name on each pass, so each rebuild
            // works from the catalog as the previous one left it.
            var catalog = GetCatalog(db);
            catalog.TryGetTable(original.Name, out var table);
            var indexes = new List<CreateIndexStatement>();
            // Only non-automatic indexes are reparsed from their stored SQL and handed to Rebuild.
            foreach (var index in catalog.GetIndexes(table.Name))
                if (!index.IsAutomatic) indexes.Add((CreateIndexStatement)SqlParser.ParseStatement(index.Sql));
            var columns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Every column maps to itself, so the rebuild keeps the column set unchanged.
            foreach (var column in table.Columns) columns[column.Name] = column.Name;
            var definition = (CreateTableStatement)SqlParser.ParseStatement(table.Sql);
            Rebuild(db, table, definition, indexes, columns, context);
        }
    }

    private void CopyInto(SessionDatabase source, string path, ExecutionContext context)
    {
        // The target must be a file that does not yet exist.
        if (path == DravonixDatabase.MemoryPath || File.Exists(path))
            throw EngineException.General(EngineMessages.VacuumTargetExists, path);
        var catalog = GetCatalog(source);
        // The new file copies the source's page size and password.
        var options = new DravonixOptions { CreateIfMissing = true, PageSize = source.Database.Options.PageSize, Password = source.Database.Options.Password };
        // A private registry keeps the target out of the shared one, and the finally block
        // releases it even when the copy fails.
        var registry = new DatabaseRegistry();
        var target = registry.Acquire(path, options);
        try
        {
            CopyInto(source, catalog, target, registry, context);
        }
        finally
        {
            registry.Release(target);
        }
    }

    private void CopyInto(SessionDatabase source, SchemaCatalog catalog, DravonixDatabase target, DatabaseRegistry registry, ExecutionContext context)
    {
        // The copy session runs without foreign key checks, and all tables go in one transaction.
        // If anything throws, COMMIT is not reached and disposing the copy rolls it back.
        using var copy = new DravonixSession(target, registry) { ForeignKeys = false };
        copy.Execute("BEGIN", null, default);
        foreach (var table in catalog.Tables)
        {
            // System tables are skipped except the sequence table and the statistics table, which
            // are copied with their system flag.
            if (table.IsSystem
                && !table.Name.Equals("dravonix_sequence", StringComparison.OrdinalIgnoreCase)
                && !table.Name.Equals(StatisticsTableName, StringComparison.OrdinalIgnoreCase))
                continue;

            var main = copy._databases[0];
            copy.EnsureWrite(main);
            var targetCatalog = copy.GetCatalog(main);
            var definition = TableDefinitionBuilder.Build((CreateTableStatement)SqlParser.ParseStatement(table.Sql), table.Sql, targetCatalog.DefaultCollation, Binder.InferGeneratedType);
            var created = targetCatalog.CreateTable(definition, 0, table.IsSystem);
            // Non-automatic indexes are created on the target before any rows are inserted.
            foreach (var index in catalog.GetIndexes(table.Name))
                if (!index.IsAutomatic)
                    targetCatalog.CreateIndex(index.Name, created.Name, index.IsUnique, index.Columns, index.Sql, index.Where);

            // Rows are read through this session's write target for the source table and inserted
            // through the copy session's target for the created table.
            var readScope = new WriteScope(context, GetWriteTarget, new SequenceStore(this));
            var rows = readScope.Writer(GetWriteTarget(source.Alias, table)).ReadAll(null);
            var writeScope = new WriteScope(new ExecutionContext(copy, NoParameters) { ForeignKeys = false }, copy.GetWriteTarget, new SequenceStore(copy));
            var writer = writeScope.Writer(copy.GetWriteTarget(MainAlias, created));
            foreach (var row in rows)
            {
                // Cancellation is checked once per row.
                context.ThrowIfCancelled();
                // Each row is cloned so the writer works on its own array rather than the one
                // ReadAll returned.
                var values = (DravonixValue[])row.Clone();
                writer.Prepare(values, true);
                writer.Insert(values);
            }
        }

        // Views and triggers follow the tables they read and fire on, in the same transaction.
        copy.EnsureWrite(copy._databases[0]);
        var copied = copy.GetCatalog(copy._databases[0]);
        foreach (var view in catalog.Views)
            copied.CreateView(view);
        foreach (var trigger in catalog.Triggers)
            copied.CreateTrigger(trigger);
        copy.Execute("COMMIT", null, default);
    }

    /// <summary>
    /// Opens a statement that stays open until EndBulkInsert or EndBulkInsertAsync closes it; if
    /// setup fails, FinishStatement(false) closes it here before rethrowing.
    /// </summary>
    internal BulkInsert BeginBulkInsert(string? schema, string table, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_openResult is not null) throw EngineException.General(EngineMessages.ResultStillOpen);
        StartStatement();
        try
        {
            // The first lookup may search unqualified only to learn which database holds the
            // table.
            var db = GetDatabase(BulkTable(schema, table).DatabaseAlias, SourcePosition.Start);
            EnsureWrite(db);
            // The table is looked up again under that alias after EnsureWrite, so the writer is
            // built from a lookup made with write access held.
            var resolved = BulkTable(db.Alias, table);
            var context = new ExecutionContext(this, NoParameters)
            {
                ForeignKeys = ForeignKeys,
                CancellationToken = cancellationToken,
                LastInsertRowId = LastInsertRowId,
                Changes = Changes,
            };
            var sequences = new SequenceStore(this);
            // The writer reports rows to RowObserver and starts from the session's current last
            // row id and change count.
            var scope = new WriteScope(context, GetWriteTarget, sequences) { Observer = RowObserver };
            // The sequence store and the scope refer to each other, so the scope is set once both
            // exist.
            sequences.Scope = scope;
            var writer = scope.Writer(GetWriteTarget(db.Alias, resolved.Table));
            return new BulkInsert(this, context, scope, sequences, writer);
        }
        catch
        {
            FinishStatement(false);
            throw;
        }
    }

    /// <summary>
    /// When no result is open and the database is neither writing nor read-only, write access is
    /// taken asynchronously before the synchronous setup runs.
    /// </summary>
    internal async ValueTask<BulkInsert> BeginBulkInsertAsync(string? schema, string table, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_openResult is null)
        {
            var resolved = BulkTable(schema, table);
            var db = TryGetDatabase(resolved.DatabaseAlias);
            if (db is not null && !db.IsWriting && !db.Database.IsReadOnly)
                await EnsureWriteAsync(db, cancellationToken).ConfigureAwait(false);
        }
        return BeginBulkInsert(schema, table, cancellationToken);
    }

    /// <summary>
    /// An unknown table throws UnknownObject at the start position, not null.
    /// </summary>
    private ResolvedTable BulkTable(string? schema, string table)
        => FindTable(schema, table, SourcePosition.Start)
           ?? throw SqlErrors.At(SourcePosition.Start, SqlErrorCode.UnknownObject, EngineMessages.SqlTableNotFound, table);

    /// <summary>
    /// On failure the counters keep their old values; either way the statement is finished with the
    /// given outcome.
    /// </summary>
    internal void EndBulkInsert(BulkInsert bulk, bool success)
    {
        if (success)
        {
            LastInsertRowId = bulk.Context.LastInsertRowId;
            Changes = bulk.Count;
        }
        FinishStatement(success);
    }

    /// <summary>
    /// Always copies the last row id and row count, then finishes the statement asynchronously.
    /// </summary>
    internal ValueTask EndBulkInsertAsync(BulkInsert bulk, CancellationToken cancellationToken)
    {
        LastInsertRowId = bulk.Context.LastInsertRowId;
        Changes = bulk.Count;
        return FinishStatementAsync(cancellationToken);
    }
}
