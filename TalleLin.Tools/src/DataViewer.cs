/*
 * Lists main-schema tables with their row counts, reads any query one page at a time, and streams
 * a whole result out as CSV. Every entry point first passes the SQL through Trim, so a statement
 * typed with a trailing semicolon can still be wrapped in COUNT(*) or run as a single command.
 * Each page request reruns the query and walks the reader forward past the offset, so only the
 * current page's rows are kept while earlier rows are read and dropped.
 */
using System.Globalization;
using TalleLin.Data;

namespace TalleLin.Tools;

/// <summary>Paged access to a SELECT or table. Nothing is materialized beyond one page.</summary>
public static class DataViewer
{
    /// <summary>Rows shown per page.</summary>
    public const int DefaultPageSize = 50;

    /// <summary>
    /// Each table is counted with its own COUNT(*) query, so the cost grows with the number and
    /// size of tables. Tables in attached schemas are skipped, and the list comes back sorted by
    /// name, ignoring case.
    /// </summary>
    public static List<(string Name, long Rows)> Tables(TalleLinConnection connection)
    {
        var result = new List<(string Name, long Rows)>();
        foreach (var (schema, name) in DbCatalog.Tables(connection))
        {
            if (schema == "main")
            {
                result.Add((name, Count(connection, TableSql(name))));
            }
        }
        result.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return result;
    }

    public static string TableSql(string table)
    {
        return $"SELECT * FROM {ValueText.Identifier(table)}";
    }

    public static long Count(TalleLinConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        // The statement becomes a subquery, which is why its trailing semicolon must be gone:
        // "SELECT a FROM t;" yields "SELECT COUNT(*) FROM (SELECT a FROM t)".
        command.CommandText = $"SELECT COUNT(*) FROM ({Trim(sql)})";
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>Only result-set statements, so the viewer can never modify the database.</summary>
    public static bool IsReadOnlyQuery(string sql)
    {
        string trimmed = Trim(sql);
        // Any semicolon left after trimming rejects the text, even one inside a string literal, so
        // a second statement cannot be chained behind a SELECT.
        if (trimmed.Length == 0 || trimmed.Contains(';', StringComparison.Ordinal))
        {
            return false;
        }
        // The first word is the leading run of letters, compared after uppercasing. Text that
        // opens with a parenthesis or any other non-letter yields an empty word and is rejected.
        int end = 0;
        while (end < trimmed.Length && char.IsLetter(trimmed[end]))
        {
            end++;
        }
        string first = trimmed[..end].ToUpperInvariant();
        return first is "SELECT" or "WITH" or "VALUES" or "EXPLAIN";
    }

    /// <summary>One zero-based page of rows; <see cref="DataPage.HasMore"/> is a single-row probe ahead.</summary>
    public static DataPage ReadPage(TalleLinConnection connection, string sql, long offset, int pageSize = DefaultPageSize)
    {
        using var command = connection.CreateCommand();
        command.CommandText = Trim(sql);
        using var reader = command.ExecuteReader();
        var columns = new string[reader.FieldCount];
        var types = new string[reader.FieldCount];
        for (int i = 0; i < columns.Length; i++)
        {
            columns[i] = reader.GetName(i);
            types[i] = reader.GetDataTypeName(i);
        }
        // Skipping costs one Read per row, so deep pages take longer. Running out of rows here
        // returns an empty page that still carries the column names and types read above.
        for (long skipped = 0; skipped < offset; skipped++)
        {
            if (!reader.Read())
            {
                return new DataPage(columns, types, Array.Empty<string[]>(), false);
            }
        }
        var rows = new List<string?[]>(pageSize);
        while (rows.Count < pageSize && reader.Read())
        {
            var row = new string?[columns.Length];
            for (int i = 0; i < row.Length; i++)
            {
                row[i] = ValueText.Plain(reader.GetValue(i));
            }
            rows.Add(row);
        }
        // The extra Read is the probe. With 120 rows, offset 50 and page size 50, it finds row 101
        // and reports more. At offset 100, only 20 rows fill the page, so no probe is made and
        // HasMore is false.
        return new DataPage(columns, types, rows, rows.Count == pageSize && reader.Read());
    }

    /// <summary>The whole result set as CSV; returns the row count.</summary>
    public static long ExportCsv(TalleLinConnection connection, string sql, TextWriter writer)
    {
        using var command = connection.CreateCommand();
        command.CommandText = Trim(sql);
        using var reader = command.ExecuteReader();
        // CSV lines end in CRLF on every platform. The header line is written even when the result
        // has no rows, and the returned count leaves it out.
        writer.NewLine = "\r\n";
        var line = new System.Text.StringBuilder();
        CsvWriter.WriteHeader(reader, line);
        writer.WriteLine(line.ToString());
        long rows = 0;
        while (reader.Read())
        {
            CsvWriter.WriteRow(reader, line);
            writer.WriteLine(line.ToString());
            rows++;
        }
        return rows;
    }

    private static string Trim(string sql)
    {
        // Removes surrounding whitespace, then a run of trailing semicolons, then the whitespace
        // before them, so "SELECT 1;;  " becomes "SELECT 1".
        return sql.Trim().TrimEnd(';').TrimEnd();
    }
}
