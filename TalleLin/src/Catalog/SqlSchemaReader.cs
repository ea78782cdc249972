/*
 * Turns stored schema entries into table, index, view and trigger metadata by reparsing each
 * entry's SQL and checking that the parsed statement has the expected kind and name. A parse error
 * of kind Sql, or a mismatch, becomes a corrupt-schema exception tagged with the entry name.
 * ReadTable memoizes built tables under a lock. ReadIndex needs the already-read owning table,
 * both to resolve columns and to find the uniqueness constraint behind an automatic index. Views
 * and triggers are rebuilt on every call.
 */
using System.Collections.Concurrent;
using TalleLin.Collations;
using TalleLin.Engine;
using TalleLin.Records;
using TalleLin.Resources;
using TalleLin.Sql.Ast;

namespace TalleLin.Catalog;

/// <summary>
/// Reads the engine schema by parsing each schema entry's SQL with the engine's own parser.
/// <para>
/// Built tables are memoized by SQL text and root page so a given definition is built once.
/// </para>
/// </summary>
internal sealed class SqlSchemaReader : ISchemaDefinitionReader
{
    private readonly CollationKind _defaultCollation;
    private readonly Func<SqlExpression, IReadOnlyList<ColumnInfo>, ColumnType?>? _inferGeneratedType;
    private readonly Lock _lock = new();
    /// <summary>
    /// Guarded by _lock. Keyed by SQL text plus root page, so identical SQL stored at another root
    /// page is built and cached separately.
    /// </summary>
    private readonly Dictionary<(string Sql, uint Root), TableInfo> _tables = [];

    public SqlSchemaReader(CollationKind defaultCollation, Func<SqlExpression, IReadOnlyList<ColumnInfo>, ColumnType?>? inferGeneratedType = null)
    {
        _defaultCollation = defaultCollation;
        _inferGeneratedType = inferGeneratedType;
    }

    public TableInfo ReadTable(SchemaEntry entry)
    {
        var sql = entry.Sql ?? throw Corrupt(entry, EngineMessages.DetailNoSql);
        // The lock covers only the lookup and the store, not the build. Concurrent callers that
        // both miss may each build the table, and the later store overwrites the earlier one.
        lock (_lock)
        {
            if (_tables.TryGetValue((sql, entry.RootPage), out var cached))
            {
                return cached;
            }
        }

        SqlStatement statement;
        try
        {
            statement = Sql.SqlParser.ParseStatement(sql);
        }
        catch (EngineException exception) when (exception.Kind == EngineErrorKind.Sql)
        {
            throw Corrupt(entry, exception.Message);
        }

        // Rejects CREATE TABLE ... AS SELECT and any statement whose table name differs from the
        // entry name, ignoring case.
        if (statement is not CreateTableStatement create || create.AsSelect is not null || !create.Table.Name.Equals(entry.Name, StringComparison.OrdinalIgnoreCase))
        {
            throw Corrupt(entry, EngineMessages.DetailNotCreateTable);
        }

        // Tables whose name carries the "dravonix_" prefix are system tables.
        var system = entry.Name.StartsWith("dravonix_", StringComparison.OrdinalIgnoreCase);
        // With attaches the entry's root page and the system flag to the built definition.
        var table = TableDefinitionBuilder.Build(create, sql, _defaultCollation, _inferGeneratedType).With(entry.RootPage, system);
        lock (_lock)
        {
            _tables[(sql, entry.RootPage)] = table;
        }

        return table;
    }

    public IndexInfo ReadIndex(SchemaEntry entry, TableInfo table)
    {
        // An explicit index owns its sql; an automatic uniqueness index is backed by the
        // constraint that requested it and carries no standalone definition.
        if (entry.Sql is null)
        {
            foreach (var unique in table.Uniques)
            {
                if (unique.IndexName.Equals(entry.Name, StringComparison.OrdinalIgnoreCase))
                {
                    // Automatic indexes are always unique, take their columns from the constraint
                    // and store an empty SQL string.
                    return new IndexInfo(entry.Name, table.Name, entry.RootPage, true, unique.Columns, string.Empty) { Constraint = unique };
                }
            }

            // A null-SQL entry whose name matches no uniqueness constraint on the table has
            // nothing to back it.
            throw Corrupt(entry, EngineMessages.DetailAutoIndex);
        }

        SqlStatement statement;
        try
        {
            statement = Sql.SqlParser.ParseStatement(entry.Sql);
        }
        catch (EngineException exception) when (exception.Kind == EngineErrorKind.Sql)
        {
            throw Corrupt(entry, exception.Message);
        }

        if (statement is not CreateIndexStatement create)
        {
            throw Corrupt(entry, EngineMessages.DetailNotCreateIndex);
        }

        // The uniqueness flag comes from the statement, and a partial index keeps its predicate in
        // Where.
        return new IndexInfo(entry.Name, table.Name, entry.RootPage, create.Unique, IndexDefinitionBuilder.Columns(create, table), entry.Sql) { Where = create.Where };
    }

    public static ViewInfo ReadView(SchemaEntry entry)
    {
        if (Parse(entry) is not CreateViewStatement view || !view.View.Name.Equals(entry.Name, StringComparison.OrdinalIgnoreCase))
        {
            throw Corrupt(entry, EngineMessages.DetailNotCreateView);
        }

        // Parse already threw for null Sql, so the suppression holds.
        return new ViewInfo(entry.Name, entry.Sql!, view);
    }

    public static TriggerInfo ReadTrigger(SchemaEntry entry)
    {
        // When entry.TableName is null, the Equals call returns false and the entry is reported
        // corrupt, which keeps the later TableName suppression sound.
        if (Parse(entry) is not CreateTriggerStatement trigger || !trigger.Trigger.Name.Equals(entry.Name, StringComparison.OrdinalIgnoreCase) || !trigger.Table.Equals(entry.TableName, StringComparison.OrdinalIgnoreCase))
        {
            throw Corrupt(entry, EngineMessages.DetailNotCreateTrigger);
        }

        return new TriggerInfo(entry.Name, entry.TableName!, entry.Sql!, trigger);
    }

    private static SqlStatement Parse(SchemaEntry entry)
    {
        var sql = entry.Sql ?? throw Corrupt(entry, EngineMessages.DetailNoSql);
        try
        {
            return Sql.SqlParser.ParseStatement(sql);
        }
        catch (EngineException exception) when (exception.Kind == EngineErrorKind.Sql)
        {
            throw Corrupt(entry, exception.Message);
        }
    }

    /// <summary>
    /// Produces a detail of the form "name: detail" under the generic schema-corrupt message.
    /// </summary>
    private static EngineException Corrupt(SchemaEntry entry, string detail) =>
        EngineException.Corrupt(EngineMessages.SchemaCorrupt, (entry.Name + ": " + detail));
}
