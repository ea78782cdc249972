using System.Collections.Concurrent;
using TalleLin.Catalog;
using TalleLin.Collations;
using TalleLin.Execution;
using TalleLin.Execution.Dml;
using TalleLin.Planning;
using TalleLin.Planning.Binding;
using TalleLin.Planning.Bound;
using TalleLin.Planning.Logical;
using TalleLin.Records;
using TalleLin.Resources;
using TalleLin.Sql;
using TalleLin.Sql.Ast;

namespace TalleLin.Engine;

internal sealed partial class DravonixSession : IStatementDatabases
{
    /// <summary>
    /// Executes every statement in the script and returns the total number of affected records.
    /// </summary>
    public long Execute(string sql, IReadOnlyDictionary<string, DravonixValue>? parameters = null,
                        CancellationToken cancellationToken = default)
    {
        CachedScript script = GetScript(sql);
        long total = 0;
        for (int i = 0; i < script.Statements.Count; i++)
        {
            using QueryResult result = Run(script, i, parameters ?? NoParameters, cancellationToken);
            // Each result is drained and disposed before the next Run, because Run throws while a
            // streaming result is still open.
            result.Drain();
            // Only positive counts are summed, so statements that report no count (negative) or
            // zero leave the total alone; counts 3, -1 and 2 give 5.
            if (result.RecordsAffected > 0) total += result.RecordsAffected;
        }
        return total;
    }

    /// <summary>
    /// Runs all statements but the last one, discarding their rows, and hands back the last
    /// statement's result. The caller must finish or dispose that result before the session can run
    /// another statement.
    /// </summary>
    public QueryResult Query(string sql, IReadOnlyDictionary<string, DravonixValue>? parameters = null,
                             CancellationToken cancellationToken = default)
    {
        CachedScript script = GetScript(sql);
        // GetScript never returns an empty script, so Count is at least 1; a single-statement
        // script skips this loop entirely.
        for (int i = 0; i < script.Statements.Count - 1; i++)
            using (QueryResult discard = Run(script, i, parameters ?? NoParameters, cancellationToken)) discard.Drain();
        // The final statement's result is returned open (streams lazily).
        return Run(script, script.Statements.Count - 1, parameters ?? NoParameters, cancellationToken);
    }

    public DravonixValue? Scalar(string sql, IReadOnlyDictionary<string, DravonixValue>? parameters = null)
    {
        using QueryResult result = Query(sql, parameters);
        // Yields the first column of the first row, or null when the query returns no rows or no
        // columns.
        return result.Read() && result.FieldCount > 0 ? result[0] : null;
    }

    // ----------------------------------- statement cache ---------------------------------

    private CachedScript GetScript(string sql)
    {
        ArgumentNullException.ThrowIfNull(sql);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A cache hit returns the same CachedScript object, so its per-statement prepared plans
        // are shared by every later run of the same SQL text.
        if (_scripts.TryGetValue(sql, out CachedScript? cached)) return cached;
        IReadOnlyList<SqlStatement> parsed = SqlParser.ParseScript(sql);
        // An empty script is rejected here, which guarantees callers at least one statement to
        // run.
        if (parsed.Count == 0) throw SqlErrors.At(SourcePosition.Start, SqlErrorCode.EmptyStatement, EngineMessages.SqlEmptyStatement);
        // The cache has no eviction order; once 256 scripts are held, the next new script clears
        // all of them, along with their prepared plans.
        if (_scripts.Count >= MaxCachedScripts) _scripts.Clear();
        cached = new CachedScript(parsed);
        _scripts[sql] = cached;
        return cached;
    }

    private QueryResult Run(CachedScript script, int index, IReadOnlyDictionary<string, DravonixValue> parameters,
                            CancellationToken cancellationToken)
    {
        // Only one streaming result may be open at a time, and it applies to every statement kind,
        // including transaction control.
        if (_openResult != null) throw EngineException.General(EngineMessages.ResultStillOpen);
        SqlStatement statement = script.Statements[index];
        // Transaction control statements bypass StartStatement, FinishStatement and the execution
        // context entirely, and return an empty result.
        if (statement is BeginStatement or CommitStatement or RollbackStatement or SavepointStatement or ReleaseStatement)
        {
            ExecuteTransactionControl(statement);
            return QueryResult.Empty();
        }
        StartStatement();
        bool owns = false;
        try
        {
            // Ownership is decided before RentContext sets _contextInUse. A reentrant call gets a
            // fresh context and must not clear the flag that belongs to the outer statement.
            owns = !_contextInUse;
            ExecutionContext context = RentContext(parameters);
            context.ForeignKeys = ForeignKeys;
            context.CancellationToken = cancellationToken;
            // The session's last-insert rowid and change count are seeded into the context and
            // copied back out afterwards, so statements can both read and update them.
            context.LastInsertRowId = LastInsertRowId;
            context.Changes = Changes;
            QueryResult result = ExecuteStatement(script, index, statement, context);
            LastInsertRowId = context.LastInsertRowId;
            // A negative count means the statement reports none, so the previous Changes value is
            // kept.
            if (result.RecordsAffected >= 0) Changes = result.RecordsAffected;
            // A streaming result keeps its statement running: finishing it and releasing the
            // context are deferred to EndResult, which gets the ownership flag.
            if (result.IsStreaming)
            {
                _openResult = result;
                _openResultOwnsContext = owns;
                return result;
            }
            if (owns) _contextInUse = false;
            // The statement is finished here only when _deferFinish is not set.
            if (!_deferFinish) FinishStatement(true);
            return result;
        }
        catch
        {
            if (owns) _contextInUse = false;
            FinishStatement(false);
            throw;
        }
    }

    /// <summary>Reentrant query execution (foreign-key check subqueries) gets its own context.</summary>
    private ExecutionContext RentContext(IReadOnlyDictionary<string, DravonixValue> parameters)
    {
        // While the shared context is busy, each caller gets a new context that is not tracked.
        // Otherwise the single shared instance is created once and then reset with the new
        // parameters.
        if (_contextInUse) return new ExecutionContext(this, parameters);
        _contextInUse = true;
        if (_context == null) _context = new ExecutionContext(this, parameters);
        else _context.Reset(parameters);
        return _context;
    }

    internal void EndResult(QueryResult result, bool success)
    {
        // Calls for any result other than the registered open one are ignored, so ending the same
        // result twice finishes its statement only once.
        if (!ReferenceEquals(_openResult, result)) return;
        _openResult = null;
        if (_openResultOwnsContext) _contextInUse = false;
        FinishStatement(success);
    }

    private QueryResult ExecuteStatement(CachedScript script, int index, SqlStatement statement, ExecutionContext context)
    {
        switch (statement)
        {
            case SelectStatement select:
                // A missing or stale slot, or one holding a different kind of Prepared, is
                // prepared again and stored at the same index.
                PreparedQuery prepared = CachedPrepared(script, index) as PreparedQuery
                                         ?? Store(script, index, PrepareSelect(select));
                return new QueryResult(this, prepared, prepared.Plan.Open(context));
            case InsertStatement or UpdateStatement or DeleteStatement:
                return ExecuteDml(script, index, statement, context);
            case ExplainStatement explain:
                return Explain(explain, context);
            case PragmaStatement pragma:
                return ExecutePragma(pragma, context);
            default:
                // Every statement not matched above is treated as DDL.
                return ExecuteDdl(statement, context);
        }
    }

    /// <summary>Looks up (and validates) a query's cached prepared state — plan or DML analysis;
    /// null when absent or stale (schema changed, attach, or a dependency's version moved).</summary>
    private Prepared? CachedPrepared(CachedScript script, int index)
    {
        Prepared? cached = script.Prepared[index];
        // The stored entry is left in place when stale; the caller overwrites it after preparing
        // again.
        return cached != null && IsValid(cached) ? cached : null;
    }

    private static T Store<T>(CachedScript script, int index, T prepared) where T : Prepared
    {
        script.Prepared[index] = prepared;
        return prepared;
    }

    /// <summary>
    /// A plan is stale if databases were attached or detached since it was prepared, if a database
    /// it depends on is no longer found, or if that database's schema version moved. For example, a
    /// recorded ("main", 7) fails once main reports version 8.
    /// </summary>
    private bool IsValid(Prepared prepared)
    {
        if (prepared.AttachEpoch != _attachEpoch) return false;
        foreach ((string alias, uint version) in prepared.Dependencies)
        {
            SessionDatabase? db = TryGetDatabase(alias);
            if (db == null || EnsureRead(db).Header.SchemaVersion != version) return false;
        }
        return true;
    }

    /// <summary>
    /// Starts recording dependencies; Depend does nothing until this has been called.
    /// </summary>
    private void TrackDependencies() => _dependencies = [];

    /// <summary>
    /// Returns the recorded dependencies and stops tracking, returning an empty list if tracking
    /// never started.
    /// </summary>
    private List<(string Alias, uint Version)> TakeDependencies()
    {
        List<(string, uint)> deps = _dependencies ?? [];
        _dependencies = null;
        return deps;
    }

    private void Depend(SessionDatabase db)
    {
        // Outside of a TrackDependencies/TakeDependencies window, touching a database records
        // nothing.
        if (_dependencies == null) return;
        uint version = db.Transaction.Pager.Header.SchemaVersion;
        // Each database is recorded once, matching aliases case-insensitively, with the schema
        // version seen on first contact.
        foreach ((string Alias, uint Version) entry in _dependencies)
            if (entry.Alias.Equals(db.Alias, StringComparison.OrdinalIgnoreCase)) return;
        _dependencies.Add((db.Alias, version));
    }

    private PreparedQuery PrepareSelect(SelectStatement select)
    {
        // Dependency tracking covers both binding and planning, so every database touched while
        // building the plan ends up in Dependencies.
        TrackDependencies();
        var planner = new Planner();
        var binder = new Binder(this, planner);
        BoundQuery bound = binder.BindQuery(select, new Scope(null));
        PlanNode plan = planner.PlanQuery(bound);
        return new PreparedQuery { Plan = plan, Columns = bound.Columns, Dependencies = TakeDependencies(),
                                   AttachEpoch = _attachEpoch };
    }

    private static BoundOutputColumn Column(string name, DravonixType type) =>
        new(name, BoundTypes.Of(type), CollationKind.Binary);

    // ----------------------------------- EXPLAIN / pragma --------------------------------

    private QueryResult Explain(ExplainStatement explain, ExecutionContext context)
    {
        // Produces rows of (id, parent, detail). EXPLAIN always prepares a fresh plan or DML
        // analysis and never stores it in the script cache.
        var rows = new List<DravonixValue[]>();
        switch (explain.Statement)
        {
            case SelectStatement select:
                Describe(PrepareSelect(select).Plan, 0, rows);
                break;
            case InsertStatement or UpdateStatement or DeleteStatement:
                SqlStatement inner = explain.Statement;
                ObjectName table = inner switch
                {
                    InsertStatement i => i.Table, UpdateStatement u => u.Table, _ => ((DeleteStatement)inner).Table
                };
                ResolvedTable? resolved = FindTable(table.Schema, table.Name, table.Position);
                if (resolved == null) throw SqlErrors.At(table.Position, SqlErrorCode.UnknownObject, EngineMessages.SqlTableNotFound, table.Name);
                PreparedDml info = PrepareDml(inner, resolved.DatabaseAlias);
                string verb = inner switch
                {
                    InsertStatement { Conflict: InsertConflict.Ignore } => "INSERT OR IGNORE INTO ",
                    InsertStatement { Conflict: InsertConflict.Replace } => "INSERT OR REPLACE INTO ",
                    InsertStatement => "INSERT INTO ",
                    UpdateStatement => "UPDATE ",
                    _ => "DELETE FROM "
                };
                bool upsert = inner is InsertStatement { OnConflict: not null };
                var detail = verb + info.Table.Name + (upsert ? " ON CONFLICT" : string.Empty);
                // The DML statement itself is the root row with id 1 and parent 0. Its detail has
                // the form verb plus table, for example "UPDATE t".
                rows.Add([DravonixValue.FromInt64(1), DravonixValue.FromInt64(0), DravonixValue.FromText(detail)]);
                // The source plan of an insert, or the selection plan of an update or delete, is
                // nested under the root row, so its first node gets id 2.
                if ((info.Source ?? info.Select) is { } sourcePlan) Describe(sourcePlan, 1, rows);
                break;
            default:
                rows.Add([DravonixValue.FromInt64(1), DravonixValue.FromInt64(0), DravonixValue.FromText(SqlFormatter.Format(explain.Statement))]);
                break;
        }
        return new QueryResult(ExplainColumns, rows);
    }

    private static void Describe(PlanNode node, long parent, List<DravonixValue[]> rows)
    {
        // Ids are 1-based and follow pre-order insertion. A root with two leaf children produces
        // rows (1,0), (2,1) and (3,1); a deeper subtree shifts the ids of later siblings.
        int id = rows.Count + 1;
        rows.Add([DravonixValue.FromInt64(id), DravonixValue.FromInt64(parent), DravonixValue.FromText(node.Describe())]);
        foreach (PlanNode child in node.Children) Describe(child, id, rows);
    }

    private QueryResult ExecutePragma(PragmaStatement pragma, ExecutionContext context)
    {
        var name = pragma.Name.ToLowerInvariant();
        SessionDatabase db = GetDatabase(pragma.Schema ?? MainAlias, pragma.Position);
        switch (name)
        {
            case "table_info": return TableInfoPragma(pragma);
            case "table_list": return TableList();
            case "index_list": return IndexList(pragma);
            case "index_info": return IndexInfoPragma(pragma, db);
            case "foreign_key_list": return ForeignKeyList(pragma);
            case "foreign_key_check": return ForeignKeyCheck(pragma, db, context);
            case "foreign_keys": return ForeignKeysPragma(pragma);
            case "integrity_check": return IntegrityCheck(db, context);
            case "database_list": return DatabaseList();
            case "database_info": return DatabaseInfo(db);
            case "page_size": return ReadOnlyValue(pragma, DravonixValue.FromInt64(EnsureRead(db).PageSize));
            case "page_count": return ReadOnlyValue(pragma, DravonixValue.FromInt64(EnsureRead(db).PageCount));
            case "freelist_count": return ReadOnlyValue(pragma, DravonixValue.FromInt64(EnsureRead(db).Header.FreePageCount));
            case "schema_version": return ReadOnlyValue(pragma, DravonixValue.FromInt64(EnsureRead(db).Header.SchemaVersion));
            case "cache_size": return ReadOnlyValue(pragma, DravonixValue.FromInt64(db.Database.Options.CacheSize));
            case "synchronous": return ReadOnlyValue(pragma, DravonixValue.FromText(db.Database.Options.Synchronous.ToString().ToUpperInvariant()));
            case "rekey": return Rekey(pragma, db, context);
            case "reindex": return Reindex(pragma, context);
            default: throw SqlErrors.At(pragma.Position, SqlErrorCode.InvalidPragma, EngineMessages.SqlUnknownPragma, pragma.Name);
        }
    }

    private string? PragmaText(PragmaStatement pragma)
    {
        if (pragma.Value == null) return null;
        // A bare identifier argument is taken as literal text instead of being evaluated as a
        // column reference, so table_info(t) names the table t.
        if (pragma.Value is ColumnExpression { Table: null, Column: var column }) return column; // bare word
        DravonixValue value = EvaluateConstant(pragma.Value!, new ExecutionContext(this, NoParameters));
        // Non-text constants are converted to text; a NULL value counts as no argument.
        return value.IsNull ? null : value.Type == DravonixType.Text ? value.AsString() : ValueOps.ToText(value);
    }

    private string RequireArgument(PragmaStatement pragma) =>
        PragmaText(pragma) ?? throw SqlErrors.At(pragma.Position, SqlErrorCode.InvalidPragma, EngineMessages.SqlPragmaNeedsArgument, pragma.Name);

    private static QueryResult Rows(IReadOnlyList<BoundOutputColumn> columns, List<DravonixValue[]> rows) =>
        new(columns, rows);

    private static DravonixValue Text(string? value) => value == null ? DravonixValue.Null : DravonixValue.FromText(value);
    private static DravonixValue Int(long value) => DravonixValue.FromInt64(value);

    private QueryResult ReadOnlyValue(PragmaStatement pragma, DravonixValue value)
    {
        if (pragma.Value != null) throw SqlErrors.At(pragma.Position, SqlErrorCode.InvalidPragma, EngineMessages.SqlPragmaReadOnly, pragma.Name);
        return Rows([Column(pragma.Name.ToLowerInvariant(), value.Type)], [[value]]);
    }

    private ResolvedTable PragmaTable(PragmaStatement pragma)
    {
        string name = RequireArgument(pragma);
        ResolvedTable? table = FindTable(pragma.Schema, name, pragma.Position);
        if (table == null) throw SqlErrors.At(pragma.Position, SqlErrorCode.UnknownObject, EngineMessages.SqlTableNotFound, name);
        return table;
    }

    private QueryResult TableInfoPragma(PragmaStatement pragma)
    {
        TableInfo table = PragmaTable(pragma).Table;
        var rows = new List<DravonixValue[]>();
        // pk order per column: the rowid alias is the key by itself
        int[] pkOrder = PrimaryKeyOrder(table);
        for (int i = 0; i < table.Columns.Count; i++)
        {
            ColumnInfo column = table.Columns[i];
            // The rowid alias column reports notnull 1 even when it was not declared NOT NULL.
            rows.Add([Int(i), Text(column.Name), Text(column.Type.ToSql()), Int(column.NotNull || column.IsRowIdAlias ? 1 : 0),
                      Text(column.DefaultValue == null ? null : SqlFormatter.Format(column.DefaultValue)), Int(pkOrder[i]),
                      Text(!column.IsGenerated ? null : column.IsStored ? "STORED" : "VIRTUAL")]);
        }
        return Rows([Column("cid", DravonixType.Integer), Column("name", DravonixType.Text), Column("type", DravonixType.Text),
                     Column("notnull", DravonixType.Integer), Column("dflt_value", DravonixType.Text), Column("pk", DravonixType.Integer),
                     Column("generated", DravonixType.Text)], rows);
    }

    private static int[] PrimaryKeyOrder(TableInfo table)
    {
        var order = new int[table.Columns.Count];
        // A rowid alias is the whole key, so it gets 1 and every other column stays 0. Otherwise
        // primary-key columns are numbered in key order: PRIMARY KEY(b, a) over columns a, b, c
        // gives [2, 1, 0].
        if (table.RowIdOrdinal >= 0) { order[table.RowIdOrdinal] = 1; return order; }
        foreach (UniqueConstraintInfo unique in table.Uniques)
            if (unique.IsPrimaryKey)
                for (int i = 0; i < unique.Columns.Count; i++) order[table.GetOrdinal(unique.Columns[i].Name)] = i + 1;
        return order;
    }

    private QueryResult TableList()
    {
        var rows = new List<DravonixValue[]>();
        // Lists the tables of every attached database, marking catalog-internal tables as
        // "system".
        foreach (SessionDatabase db in _databases)
            foreach (TableInfo table in GetCatalog(db).Tables)
                rows.Add([Text(db.Alias), Text(table.Name), Text(table.IsSystem ? "system" : "table"), Int(table.Columns.Count)]);
        return Rows([Column("schema", DravonixType.Text), Column("name", DravonixType.Text), Column("type", DravonixType.Text), Column("ncol", DravonixType.Integer)], rows);
    }

    private QueryResult IndexList(PragmaStatement pragma)
    {
        ResolvedTable resolved = PragmaTable(pragma);
        var rows = new List<DravonixValue[]>();
        int seq = 0;
        foreach (IndexInfo index in resolved.Indexes)
        {
            // The origin is "c" for an index not backed by a constraint, "pk" for a primary-key
            // constraint, and "u" for another unique constraint.
            string origin = index.Constraint == null ? "c" : index.Constraint.IsPrimaryKey ? "pk" : "u";
            rows.Add([Int(seq++), Text(index.Name), Int(index.IsUnique ? 1 : 0), Text(origin)]);
        }
        return Rows([Column("seq", DravonixType.Integer), Column("name", DravonixType.Text), Column("unique", DravonixType.Integer),
                     Column("origin", DravonixType.Text)], rows);
    }

    private QueryResult IndexInfoPragma(PragmaStatement pragma, SessionDatabase db)
    {
        string name = RequireArgument(pragma);
        IndexInfo? info = null;
        TableInfo? owner = null;
        // With an explicit schema only that database is searched. Otherwise the databases are
        // searched in order and the first one holding the index wins.
        IEnumerable<SessionDatabase> scope = pragma.Schema != null ? [db] : _databases;
        foreach (SessionDatabase candidate in scope)
        {
            SchemaCatalog catalog = GetCatalog(candidate);
            // An index counts as found only if its owning table is in the same catalog, because
            // the output needs that table's column ordinals.
            if (catalog.TryGetIndex(name, out IndexInfo found) && catalog.TryGetTable(found.TableName, out TableInfo table))
            { info = found; owner = table; break; }
        }
        if (info == null || owner == null) throw SqlErrors.At(pragma.Position, SqlErrorCode.UnknownObject, EngineMessages.SqlIndexNotFound, name);
        var rows = new List<DravonixValue[]>();
        for (int i = 0; i < info.Columns.Count; i++)
        {
            IndexColumn column = info.Columns[i];
            rows.Add([Int(i), Int(owner.GetOrdinal(column.Name)), Text(column.Name), Int(column.Descending ? 1 : 0),
                      Text(Collation.GetName(column.Collation))]);
        }
        return Rows([Column("seqno", DravonixType.Integer), Column("cid", DravonixType.Integer), Column("name", DravonixType.Text),
                     Column("desc", DravonixType.Integer), Column("coll", DravonixType.Text)], rows);
    }

    private QueryResult ForeignKeyList(PragmaStatement pragma)
    {
        TableInfo table = PragmaTable(pragma).Table;
        var rows = new List<DravonixValue[]>();
        for (int i = 0; i < table.ForeignKeys.Count; i++)
        {
            ForeignKeyInfo fk = table.ForeignKeys[i];
            // Emits one row per column pair. id is the foreign key's position on the table and seq
            // is the column's position within that key.
            for (int j = 0; j < fk.Columns.Count; j++)
                rows.Add([Int(i), Int(j), Text(fk.ParentTable), Text(fk.Columns[j]),
                          Text(j < fk.ParentColumns.Count ? fk.ParentColumns[j] : null),
                          Text(ActionName(fk.OnUpdate)), Text(ActionName(fk.OnDelete))]);
        }
        return Rows([Column("id", DravonixType.Integer), Column("seq", DravonixType.Integer), Column("table", DravonixType.Text),
                     Column("from", DravonixType.Text), Column("to", DravonixType.Text), Column("on_update", DravonixType.Text),
                     Column("on_delete", DravonixType.Text)], rows);
    }

    /// <summary>
    /// Any action other than these three is reported as NO ACTION.
    /// </summary>
    private static string ActionName(ReferentialAction action) => action switch
    {
        ReferentialAction.Cascade => "CASCADE",
        ReferentialAction.SetNull => "SET NULL",
        ReferentialAction.Restrict => "RESTRICT",
        _ => "NO ACTION"
    };

    /// <summary>
    /// Scans every row of each table in db that has foreign keys, optionally limited to one table
    /// by case-insensitive name. It reports one row for each parent reference the row fails to
    /// satisfy.
    /// </summary>
    private QueryResult ForeignKeyCheck(PragmaStatement pragma, SessionDatabase db, ExecutionContext context)
    {
        string? onlyTable = PragmaText(pragma);
        SchemaCatalog catalog = GetCatalog(db);
        // The write scope is used here only to read rows and probe parents; no rows are changed.
        var scope = new WriteScope(context, GetWriteTarget, new SequenceStore(this));
        var rows = new List<DravonixValue[]>();
        foreach (TableInfo table in catalog.Tables)
        {
            if (table.ForeignKeys.Count == 0) continue;
            if (onlyTable != null && !table.Name.Equals(onlyTable, StringComparison.OrdinalIgnoreCase)) continue;
            WriteTarget target = GetWriteTarget(db.Alias, table);
            TableWriter writer = scope.Writer(target);
            foreach (DravonixValue[] row in writer.ReadAll())
                for (int i = 0; i < target.Parents.Length; i++)
                    if (!writer.HasParent(target.Parents[i], row))
                        rows.Add([Text(table.Name), Int(row[target.RowIdSlot].AsInt64()), Text(target.Parents[i].Parent.Name), Int(i)]);
        }
        return Rows([Column("table", DravonixType.Text), Column("rowid", DravonixType.Integer), Column("parent", DravonixType.Text),
                     Column("fkid", DravonixType.Integer)], rows);
    }
}
