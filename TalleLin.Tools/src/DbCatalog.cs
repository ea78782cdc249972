using System.Globalization;
using TalleLin.Data;

namespace TalleLin.Tools;

/// <summary>Queries for the database's own schema, through the same engine the application uses.</summary>
public static class DbCatalog
{
    /// <summary>Every attached schema's user tables, as (database, table) pairs.</summary>
    public static List<(string Database, string Table)> Tables(TalleLinConnection connection)
    {
        // table_list is read by position: column 0 is the schema, 1 the name and 2 the kind. Only
        // rows whose kind is exactly "table" are kept.
        var result = new List<(string, string)>();
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA table_list";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (reader.GetString(2) == "table")
            {
                result.Add((reader.GetString(0), reader.GetString(1)));
            }
        }
        return result;
    }

    /// <summary>Table names that belong to the database itself rather than to the user.</summary>
    public static HashSet<string> SystemTables(TalleLinConnection connection)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA table_list";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // This is the complement of Tables: every name whose kind is anything but "table"
            // lands here. The set compares case-insensitively, so a lookup with different casing
            // still matches.
            if (reader.GetString(2) != "table")
            {
                result.Add(reader.GetString(1));
            }
        }
        return result;
    }

    /// <summary>dravonix_schema rows in stored order; stored order is the order CREATE statements work in.</summary>
    public static List<SchemaEntry> Entries(TalleLinConnection connection)
    {
        var result = new List<SchemaEntry>();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT type, name, tbl_name, sql FROM dravonix_schema";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // The sql column is read as nullable because a schema row may have no stored
            // statement; Dumper skips such rows.
            result.Add(new SchemaEntry(
                reader.GetString(0), reader.GetString(1), reader.GetString(2),
                reader.IsDBNull(3) ? null : reader.GetString(3)));
        }
        return result;
    }

    /// <summary>One table's columns; empty when the table is missing. Name is "table" or "database.table".</summary>
    public static List<ColumnInfo> Columns(TalleLinConnection connection, string table)
    {
        var (database, name) = Split(table);
        var result = new List<ColumnInfo>();
        using var command = connection.CreateCommand();
        command.CommandText = (database is null ? "PRAGMA " : "PRAGMA " + ValueText.Identifier(database) + ".")
            + "table_info(" + ValueText.Quote(name) + ")";
        try
        {
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // A generated column has no inserted value, so a script leaves it out.
                result.Add(new ColumnInfo(reader.GetString(1), reader.GetString(2), !reader.IsDBNull(6)));
            }
        }
        catch (SqlException)
        {
            // A query error is reported the same way as a table with no columns, so callers see
            // only an empty list.
            result.Clear();
        }
        return result;
    }

    /// <summary>
    /// The dump relies on this. A table that vanished or cannot be described stops the run with the
    /// localized TableNotFound message, instead of producing an INSERT with no columns.
    /// </summary>
    public static List<ColumnInfo> RequireColumns(TalleLinConnection connection, string table)
    {
        var columns = Columns(connection, table);
        if (columns.Count == 0)
        {
            throw new ToolException(string.Format(
                CultureInfo.CurrentCulture, Resources.ToolMessages.TableNotFound, table));
        }
        return columns;
    }

    /// <summary>Identifier-quoted reference, with the schema qualifier when there is one.</summary>
    public static string QualifiedName(string table)
    {
        var (database, name) = Split(table);
        return database is null
            ? ValueText.Identifier(name)
            : ValueText.Identifier(database) + "." + ValueText.Identifier(name);
    }

    private static (string? Database, string Table) Split(string table)
    {
        int dot = table.IndexOf('.', StringComparison.Ordinal);
        // Only the first dot splits, and only when there is text on both sides of it. "main.t"
        // gives ("main", "t") and "a.b.c" gives ("a", "b.c"), while ".t" and "t." stay whole with
        // no schema.
        return dot > 0 && dot < table.Length - 1 ? (table[..dot], table[(dot + 1)..]) : (null, table);
    }
}
