using System.Globalization;
using TalleLin.Data;
using TalleLin.Tools;

namespace TalleLin.Studio.Interop;

public sealed record DravonixColumnInfo(string Name, string Type, bool NotNull, int PrimaryKeyOrder);

public sealed record DravonixIndexInfo(string Name, bool IsUnique, IReadOnlyList<string> Columns, bool IsPlain);

public sealed record DravonixForeignKeyInfo(string Table, IReadOnlyList<string> From, IReadOnlyList<string> To, string OnUpdate, string OnDelete);

public sealed record DravonixTableInfo(
    string Name,
    IReadOnlyList<DravonixColumnInfo> Columns,
    IReadOnlyList<DravonixIndexInfo> Indexes,
    IReadOnlyList<DravonixForeignKeyInfo> ForeignKeys)
{
    /// <summary>
    /// Builds the key from the columns with a positive PrimaryKeyOrder, sorted by that order. For
    /// example, id at 2 and code at 1 give [code, id]. The list is empty when no column belongs to
    /// the key.
    /// </summary>
    public IReadOnlyList<string> PrimaryKey
    {
        get
        {
            var columns = new List<DravonixColumnInfo>();
            foreach (var column in Columns)
            {
                if (column.PrimaryKeyOrder > 0) columns.Add(column);
            }

            columns.Sort((a, b) => a.PrimaryKeyOrder.CompareTo(b.PrimaryKeyOrder));
            var names = new List<string>(columns.Count);
            foreach (var column in columns) names.Add(column.Name);
            return names;
        }
    }
}

public static class DravonixSchema
{
    public static IReadOnlyList<DravonixTableInfo> Tables(TalleLinConnection connection)
    {
        var tables = new List<DravonixTableInfo>();
        foreach (var row in Rows(connection, "PRAGMA table_list"))
        {
            var schema = row[0] ?? "main";
            // A row with a null schema counts as main, and views and other kinds of object are
            // skipped.
            if (schema != "main" || row[2] != "table") continue;
            var name = row[1];
            if (name != null) tables.Add(Read(connection, name));
        }

        // This name sort sets the starting order, so tables with no dependency between them stay
        // alphabetical in the result.
        tables.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return DependencyOrder(tables);
    }

    public static DravonixTableInfo Read(TalleLinConnection connection, string table)
    {
        var quoted = "(" + ValueText.Quote(table) + ")";
        var columns = new List<DravonixColumnInfo>();
        foreach (var row in Rows(connection, "PRAGMA table_info" + quoted))
        {
            columns.Add(new DravonixColumnInfo(
                row[1] ?? string.Empty,
                row[2] ?? string.Empty,
                Flag(row[3]),
                int.Parse(row[5] ?? "0", CultureInfo.InvariantCulture)));
        }

        // Indexes whose stored SQL contains " WHERE " are recorded by name as partial, so they are
        // not marked plain below.
        var partial = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in Rows(connection, "SELECT name, sql FROM dravonix_schema WHERE type = 'index' AND tbl_name = " + ValueText.Quote(table)))
        {
            var sql = row[1];
            if (sql != null && sql.Contains(" WHERE ", StringComparison.OrdinalIgnoreCase)) partial.Add(row[0] ?? string.Empty);
        }

        var indexes = new List<DravonixIndexInfo>();
        foreach (var row in Rows(connection, "PRAGMA index_list" + quoted))
        {
            var name = row[1] ?? string.Empty;
            // Indexes whose origin column is "pk" are skipped, because PrimaryKey already covers
            // the key.
            if (row[3] == "pk") continue;
            var keys = new List<string>();
            var plain = !partial.Contains(name);
            foreach (var key in Rows(connection, "PRAGMA index_info(" + ValueText.Quote(name) + ")"))
            {
                // A missing column name marks an expression term: it clears plain but adds no key.
                // An index made only of expressions therefore has no columns and is never plain.
                if (string.IsNullOrEmpty(key[2])) plain = false; else keys.Add(key[2]!);
            }

            indexes.Add(new DravonixIndexInfo(name, Flag(row[2]), keys, plain && keys.Count > 0));
        }

        // The rows of one multi-column key share an id. Grouping them by id in a sorted map keeps
        // the column pairs in row order and the keys in id order. Both actions default to NO
        // ACTION when the value is null.
        var foreign = new SortedDictionary<int, (string Table, List<string> From, List<string> To, string OnUpdate, string OnDelete)>();
        foreach (var row in Rows(connection, "PRAGMA foreign_key_list" + quoted))
        {
            var id = int.Parse(row[0] ?? "0", CultureInfo.InvariantCulture);
            if (!foreign.TryGetValue(id, out var group))
            {
                group = (row[2] ?? string.Empty, new List<string>(), new List<string>(), row[5] ?? "NO ACTION", row[6] ?? "NO ACTION");
                foreign[id] = group;
            }

            group.From.Add(row[3] ?? string.Empty);
            group.To.Add(row[4] ?? string.Empty);
        }

        var foreignKeys = new List<DravonixForeignKeyInfo>();
        foreach (var key in foreign.Values) foreignKeys.Add(new DravonixForeignKeyInfo(key.Table, key.From, key.To, key.OnUpdate, key.OnDelete));
        return new DravonixTableInfo(table, columns, indexes, foreignKeys);
    }

    /// <summary>
    /// Walks the tables depth first, where state 1 means in progress and 2 means done, so a cycle
    /// stops at the in-progress table instead of recursing forever. A table is added only after
    /// every table it references. For example, if orders references customers, Visit(orders) adds
    /// customers first. Self-references and references to tables outside the list are ignored.
    /// </summary>
    private static List<DravonixTableInfo> DependencyOrder(List<DravonixTableInfo> tables)
    {
        var byName = new Dictionary<string, DravonixTableInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var table in tables) byName[table.Name] = table;
        var ordered = new List<DravonixTableInfo>(tables.Count);
        var state = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        void Visit(DravonixTableInfo table)
        {
            if (state.TryGetValue(table.Name, out var current) && current != 0) return;
            state[table.Name] = 1;
            foreach (var key in table.ForeignKeys)
            {
                if (byName.TryGetValue(key.Table, out var target) && !string.Equals(target.Name, table.Name, StringComparison.OrdinalIgnoreCase)) Visit(target);
            }

            state[table.Name] = 2;
            ordered.Add(table);
        }

        foreach (var table in tables) Visit(table);
        return ordered;
    }

    /// <summary>
    /// Treats "1", or "true" in any case, as set; null and any other value are false.
    /// </summary>
    private static bool Flag(string? value) =>
        value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads every row into memory before the reader and command are disposed. A database null
    /// becomes null, and any other value becomes an invariant-culture string.
    /// </summary>
    internal static List<string?[]> Rows(TalleLinConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var rows = new List<string?[]>();
        while (reader.Read())
        {
            var row = new string?[reader.FieldCount];
            for (var i = 0; i < row.Length; i++)
            {
                row[i] = reader.IsDBNull(i)
                    ? null
                    : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture);
            }

            rows.Add(row);
        }

        return rows;
    }
}
