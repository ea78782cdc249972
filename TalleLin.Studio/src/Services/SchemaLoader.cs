using TalleLin.Data;

namespace TalleLin.Studio.Services;

internal static class SchemaLoader
{
    public static DatabaseSchema Load(StudioDatabase database)
    {
        var byName = new Dictionary<string, List<SchemaTable>>(StringComparer.OrdinalIgnoreCase);
        var order = new List<(string Name, string File)>();

        foreach (var row in database.Rows("PRAGMA database_list"))
        {
            order.Add((row[1] ?? string.Empty, row[2] ?? string.Empty));
            byName[row[1] ?? string.Empty] = new List<SchemaTable>();
        }

        foreach (var row in database.Rows("PRAGMA table_list"))
        {
            var schema = row[0] ?? "main";
            var name = row[1] ?? string.Empty;
            // Anything whose reported type is not exactly table is marked as system.
            var isSystem = row[2] != "table";
            // A schema that appears here but not in the database list is still added, at the end
            // and with no file.
            if (!byName.TryGetValue(schema, out var tables))
            {
                byName[schema] = tables = new List<SchemaTable>();
                order.Add((schema, string.Empty));
            }
            tables.Add(LoadTable(database, schema, name, isSystem));
        }

        var databases = new List<SchemaDatabase>();
        foreach (var (name, file) in order)
        {
            var tables = byName[name];
            // Ordinary tables come first, since false sorts before true, and then the tables are
            // ordered by name ignoring case.
            tables.Sort((a, b) =>
            {
                if (a.IsSystem != b.IsSystem)
                    return a.IsSystem.CompareTo(b.IsSystem);
                return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });

            var views = new List<SchemaView>();
            var triggers = new List<SchemaTrigger>();
            var objectTable = name == "main" ? "dravonix_schema" : TalleLin.Tools.ValueText.Identifier(name) + ".dravonix_schema";
            foreach (var row in Safe(database,
                $"SELECT type, name, tbl_name, sql FROM {objectTable} WHERE type IN ('view', 'trigger')"))
            {
                var objectName = row[1] ?? string.Empty;
                var sql = row[3] ?? string.Empty;
                if (row[0] == "view")
                {
                    // Views in main and temp are selected unqualified, and other databases get
                    // their quoted name as a prefix.
                    var qualifier = name is "main" or "temp"
                        ? string.Empty
                        : TalleLin.Tools.ValueText.Identifier(name) + ".";
                    // LIMIT 0 asks only for the view's column names and types, with no rows.
                    views.Add(new SchemaView(name, objectName, sql, SafeColumns(database,
                        $"SELECT * FROM {qualifier}{TalleLin.Tools.ValueText.Identifier(objectName)} LIMIT 0")));
                    continue;
                }
                var (timing, statement) = TriggerSql.Header(sql);
                triggers.Add(new SchemaTrigger(name, objectName, row[2] ?? string.Empty, timing, statement, sql));
            }
            views.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

            // An empty temp database is left out, and triggers alone do not keep it in.
            if (name == "temp" && tables.Count == 0 && views.Count == 0)
                continue;
            databases.Add(new SchemaDatabase(name, file, tables) { Views = views, Triggers = triggers });
        }

        return new DatabaseSchema(databases);
    }

    private static SchemaTable LoadTable(StudioDatabase database, string schema, string name, bool isSystem)
    {
        var pragma = schema == "main" ? "PRAGMA " : "PRAGMA " + TalleLin.Tools.ValueText.Identifier(schema) + ".";
        var argument = "(" + TalleLin.Tools.ValueText.Quote(name) + ")";

        var columns = new List<SchemaColumn>();
        // Fields 1 to 6 are taken in order as name, type, not-null flag, default, key position and
        // generated, and a missing key position counts as 0.
        foreach (var row in Safe(database, pragma + "table_info" + argument))
            columns.Add(new SchemaColumn(
                row[1] ?? string.Empty,
                row[2] ?? string.Empty,
                row[3] == "1",
                row[4],
                int.Parse(row[5] ?? "0", System.Globalization.CultureInfo.InvariantCulture),
                row[6]));

        // One scan of the catalog: the table's own definition and the definition of every index on
        // it, so none of them is read twice.
        var indexSql = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        string? tableSql = null;
        var catalog = schema == "main" ? "dravonix_schema" : TalleLin.Tools.ValueText.Identifier(schema) + ".dravonix_schema";
        foreach (var row in Safe(database,
            $"SELECT type, name, sql FROM {catalog} WHERE tbl_name = {TalleLin.Tools.ValueText.Quote(name)}"))
        {
            // Every other object on this table lands in indexSql by name, but only index names are
            // looked up later, so the rest is never read.
            if (row[0] == "table")
                tableSql = row[2];
            else
                indexSql[row[1] ?? string.Empty] = row[2];
        }

        var indexes = new List<SchemaIndex>();
        foreach (var row in Safe(database, pragma + "index_list" + argument))
        {
            var indexName = row[1] ?? string.Empty;
            var indexColumns = new List<string>();
            foreach (var part in Safe(database, pragma + "index_info(" + TalleLin.Tools.ValueText.Quote(indexName) + ")"))
                indexColumns.Add(part[2] ?? string.Empty);
            // An index with no catalog entry gets a null definition.
            indexes.Add(new SchemaIndex(indexName, row[2] == "1", row[3] ?? string.Empty,
                indexColumns, indexSql.GetValueOrDefault(indexName)));
        }

        // A composite key reports one row per column, sharing an id. Gathered in order.
        var keys = new SortedDictionary<int, (string Target, List<string> From, List<string> To, string OnUpdate, string OnDelete)>();
        foreach (var row in Safe(database, pragma + "foreign_key_list" + argument))
        {
            var id = int.Parse(row[0] ?? "0", System.Globalization.CultureInfo.InvariantCulture);
            // The first row of each id supplies the target table and both actions, and later rows
            // only add column pairs. The tuple is a copy, but its two lists are shared with the
            // stored entry, so the Adds below land in the dictionary.
            if (!keys.TryGetValue(id, out var key))
                keys[id] = key = (row[2] ?? string.Empty, new List<string>(), new List<string>(),
                    row[5] ?? string.Empty, row[6] ?? string.Empty);
            key.From.Add(row[3] ?? string.Empty);
            key.To.Add(row[4] ?? string.Empty);
        }
        var foreignKeys = new List<SchemaForeignKey>();
        foreach (var (id, key) in keys)
            foreignKeys.Add(new SchemaForeignKey(id, key.Target, key.From, key.To, key.OnUpdate, key.OnDelete));

        return new SchemaTable(schema, name, isSystem, columns, indexes, foreignKeys, tableSql);
    }

    private static List<SchemaColumn> SafeColumns(StudioDatabase database, string sql)
    {
        try
        {
            var columns = new List<SchemaColumn>();
            // Only name and type are known for a view column, so the other fields take neutral
            // values.
            foreach (var (name, type) in database.ResultColumns(sql))
                columns.Add(new SchemaColumn(name, type, false, null, 0, null));
            return columns;
        }
        catch (TalleLinException)
        {
            // A view that does not compile - a cycle, or a reference to a dropped table - still has
            // to appear in the tree.
            return [];
        }
    }

    private static List<string[]> Safe(StudioDatabase database, string sql)
    {
        try
        {
            return database.Rows(sql);
        }
        catch (TalleLinException)
        {
            // A table whose stored definition the engine does not accept should still appear in
            // the tree, empty.
            return [];
        }
    }
}
