/*
 * Writes a replayable SQL script from the stored schema definitions and the live rows. Entries are
 * first sorted into tables, other objects, views and triggers, then emitted in that order inside
 * one transaction, each table's CREATE followed at once by its INSERT statements. When a table
 * name is given, only definitions whose owning table matches it (ignoring case) are kept, so the
 * objects attached to that table come along with it.
 */
using System.Globalization;
using System.Text;
using TalleLin.Data;

namespace TalleLin.Tools;

/// <summary>Whole-database (or single-table) dump as a SQL script: schema, objects, data.</summary>
public static class Dumper
{
    /// <summary>Writes the dump to <paramref name="writer"/>; <paramref name="table"/> limits it to one table.</summary>
    public static void Dump(TalleLinConnection connection, string? table, TextWriter writer)
    {
        var systemTables = DbCatalog.SystemTables(connection);
        var entries = DbCatalog.Entries(connection);

        var tables = new List<SchemaEntry>();
        var others = new List<SchemaEntry>();
        var views = new List<SchemaEntry>();
        var triggers = new List<SchemaEntry>();
        foreach (var entry in entries)
        {
            // Entries owned by internal tables, and entries with no stored SQL, give the script
            // nothing to recreate.
            if (systemTables.Contains(entry.TableName) || entry.Sql is null)
            {
                continue;
            }
            if (table is not null && !string.Equals(entry.TableName, table, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            switch (entry.Type)
            {
                case "table": tables.Add(entry); break;
                case "view": views.Add(entry); break;
                case "trigger": triggers.Add(entry); break;
                default: others.Add(entry); break;
            }
        }
        // A requested table that has no definition left after filtering is reported to the user
        // rather than producing an empty script.
        if (table is not null && tables.Count == 0)
        {
            throw new ToolException(string.Format(
                CultureInfo.CurrentCulture, Resources.ToolMessages.TableNotFound, table));
        }

        // The header is an SQL comment, so the script still runs as written.
        writer.WriteLine("-- TalleLin " + ProductInfo.Version);
        // A dump is a complete picture, so referential constraints are suspended while it is
        // replayed and restored afterwards: the tables may come back in any order.
        writer.WriteLine("PRAGMA foreign_keys = OFF;");
        writer.WriteLine("BEGIN;");
        foreach (var entry in tables)
        {
            writer.WriteLine(Statement(entry.Sql!));
            WriteRows(connection, entry.Name, writer);
        }
        // Objects that are not tables, views or triggers follow all the data. Views follow the
        // tables they read, and triggers come last so that the replayed INSERTs above do not fire
        // them.
        foreach (var entry in others)
        {
            writer.WriteLine(Statement(entry.Sql!));
        }
        foreach (var entry in views)
        {
            writer.WriteLine(Statement(entry.Sql!));
        }
        foreach (var entry in triggers)
        {
            writer.WriteLine(Statement(entry.Sql!));
        }
        writer.WriteLine("COMMIT;");
        writer.WriteLine("PRAGMA foreign_keys = ON;");
    }

    /// <summary>
    /// One column list feeds both the SELECT and every INSERT, so the reader's ordinal i always
    /// lines up with the i-th named column.
    /// </summary>
    private static void WriteRows(TalleLinConnection connection, string table, TextWriter writer)
    {
        // Inserting into a generated column is an error, so it is left out.
        var columns = new StringBuilder();
        foreach (var column in DbCatalog.RequireColumns(connection, table))
        {
            if (column.IsGenerated)
            {
                continue;
            }
            if (columns.Length > 0)
            {
                columns.Append(", ");
            }
            columns.Append(ValueText.Identifier(column.Name));
        }
        var columnList = columns.ToString();
        var prefix = "INSERT INTO " + ValueText.Identifier(table) + " (" + columnList + ") VALUES (";
        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT {columnList} FROM {ValueText.Identifier(table)}";
        using var reader = command.ExecuteReader();
        var line = new StringBuilder();
        while (reader.Read())
        {
            line.Clear().Append(prefix);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                if (i > 0)
                {
                    line.Append(", ");
                }
                line.Append(ValueText.Literal(reader.GetValue(i)));
            }
            // Each row becomes one complete statement on its own line, with values rendered by
            // ValueText.Literal in column order.
            writer.WriteLine(line.Append(");").ToString());
        }
    }

    private static string Statement(string sql)
    {
        // Trailing whitespace is removed first. A definition that then ends in ";" is kept as is;
        // otherwise one is appended.
        sql = sql.TrimEnd();
        return sql.EndsWith(';') ? sql : sql + ";";
    }
}
