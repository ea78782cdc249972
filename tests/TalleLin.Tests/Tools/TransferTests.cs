/*
 * Runs import and export through the helpers at the bottom, which choose a record source or writer
 * from the file extension just as a caller would. The tests cover CSV, JSON, spreadsheet and SQL
 * insert-script files: a new versus an existing target table, how values are typed, a localized
 * error that names the failing line and leaves the table empty, exact output text, and a
 * spreadsheet read back as records.
 */
using System.Data;
using System.Globalization;
using System.Text;
using TalleLin.Data;
using TalleLin.Tools;
using Xunit;

namespace TalleLin.Tests.Tools;

/// <summary>File import and export, called the way the Studio's DataTransfer calls them.</summary>
public class TransferTests : ToolsTest
{
    [Theory]
    [InlineData(".csv")]
    [InlineData(".json")]
    [InlineData(".xlsx")]
    public void ImportFillsANewAndAnExistingTable(string extension)
    {
        string file = PathOf("rows" + extension);
        if (extension == ".csv")
        {
            // Row 2 has a quoted "007" and an empty price field, which must arrive as text and
            // NULL.
            System.IO.File.WriteAllText(file, "id,name,price\r\n1,Ana,1.5\r\n2,\"007\",\r\n");
        }
        else if (extension == ".json")
        {
            System.IO.File.WriteAllText(file, "[{\"id\": 1, \"name\": \"Ana\", \"price\": 1.5}, {\"id\": 2, \"name\": \"007\"}]");
        }
        else
        {
            // The spreadsheet case builds the same two rows in a DataTable, with DBNull for the
            // missing price, and writes them with XlsxWriter.
            var table = new DataTable();
            table.Columns.Add("id", typeof(long));
            table.Columns.Add("name", typeof(string));
            table.Columns.Add("price", typeof(double));
            table.Rows.Add(1L, "Ana", 1.5);
            table.Rows.Add(2L, "007", DBNull.Value);
            using var reader = table.CreateDataReader();
            XlsxWriter.Write(reader, file, "rows");
        }

        // A new table takes its types from the values; quoted "007" stays text.
        Assert.Equal(2, Import(file, "fresh", out bool created));
        Assert.True(created);
        Assert.Equal(new[] { new object[] { 1L, "Ana", 1.5 }, [2L, "007", DBNull.Value] }, Rows("SELECT id, name, price FROM fresh ORDER BY id"));

        // An existing table parses each field by its own column type.
        Exec("CREATE TABLE kept (id INTEGER, name TEXT, price DECIMAL(10,2))");
        Assert.Equal(2, Import(file, "kept", out created));
        Assert.False(created);
        // The DECIMAL(10,2) column makes price come back as the decimal 1.5m, not the double seen
        // in fresh.
        Assert.Equal(new[] { new object[] { 1L, "Ana", 1.5m }, [2L, "007", DBNull.Value] }, Rows("SELECT id, name, price FROM kept ORDER BY id"));
    }

    [Theory]
    [InlineData("en", "bad.csv, line 4:")]
    [InlineData("es", "bad.csv, línea 4:")]
    public void ImportStopsAtABadValueNamingItsLine(string culture, string expected)
    {
        Exec("CREATE TABLE t (id INTEGER, note TEXT)");
        string file = PathOf("bad.csv");
        System.IO.File.WriteAllText(file, "id,note\r\n1,\"two \"\"2\"\"\r\nlines\"\r\nx,three\r\n");
        // The culture is switched before importing so the message comes out in that language;
        // ToolsTest.Dispose restores it.
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(culture);

        var error = Assert.Throws<ToolException>(() => Import(file, "t", out _));

        Assert.StartsWith(expected, error.Message);
        // Row 1 was valid, yet the table is empty, so a failed import keeps none of its rows.
        Assert.Empty(Rows("SELECT * FROM t"));
    }

    [Theory]
    [InlineData(".csv", "id,name\r\n1,Ana\r\n2,\r\n")]
    [InlineData(".json", "[\n  {\"id\": 1, \"name\": \"Ana\"},\n  {\"id\": 2, \"name\": null}\n]\n")]
    [InlineData(".sql", "INSERT INTO \"t\" (\"id\", \"name\") VALUES (1, 'Ana');\nINSERT INTO \"t\" (\"id\", \"name\") VALUES (2, NULL);\n")]
    public void ExportWritesAQueryAsText(string extension, string expected)
    {
        // Rows go in out of order and the query sorts them; the NULL name must become an empty CSV
        // field, a JSON null and an SQL NULL.
        Exec("CREATE TABLE t (id INTEGER, name TEXT); INSERT INTO t VALUES (2, NULL), (1, 'Ana')");
        string file = PathOf("out" + extension);

        Assert.Equal(2, Export("SELECT id, name FROM t ORDER BY id", "t", file));

        Assert.Equal(expected, System.IO.File.ReadAllText(file));
    }

    [Fact]
    public void ExcelExportReadsBackThroughXlsxRecordSource()
    {
        Exec("CREATE TABLE t (id INTEGER, name TEXT, price REAL, ok BOOLEAN, day DATE, at DATETIME);"
            + "INSERT INTO t VALUES (1, ' Ana ', 1.5, TRUE, CAST('2024-03-05' AS DATE), CAST('2024-03-05T10:20:30Z' AS DATETIME)), (2, NULL, NULL, FALSE, NULL, NULL)");
        string file = PathOf("t.xlsx");

        Assert.Equal(2, Export("SELECT * FROM t ORDER BY id", "t", file));

        var records = new List<string>();
        using (var source = new XlsxRecordSource(file))
        {
            var fields = new List<CsvField>();
            while (source.TryRead(fields))
            {
                // Each record shows its line number and fields joined by |, with an apostrophe in
                // front of each field read as quoted text.
                records.Add(source.RecordLine + ": " + string.Join("|", fields.Select(field => (field.Quoted ? "'" : "") + field.Text)));
            }
        }
        // Header cells and the padded string come back quoted, numbers, booleans and dates do not,
        // and the trailing NULLs of row 2 give no fields after false.
        Assert.Equal(
            new[] { "1: 'id|'name|'price|'ok|'day|'at", "2: 1|' Ana |1.5|true|2024-03-05|2024-03-05T10:20:30Z", "3: 2|||false" },
            records);
    }

    /// <summary>DataTransfer.Import: the extension picks the record source.</summary>
    private long Import(string file, string table, out bool created)
    {
        switch (Path.GetExtension(file))
        {
            case ".json":
                using (var stream = System.IO.File.OpenRead(file))
                using (var json = new JsonRecordSource(stream))
                    return CsvImporter.Import(Db, json, file, table, out created, null, default);
            case ".xlsx":
                using (var xlsx = new XlsxRecordSource(file))
                    return CsvImporter.Import(Db, xlsx, file, table, out created, null, default);
            // Any other extension, .csv included, is read as CSV, with the StreamReader detecting
            // a byte order mark.
            default:
                using (var reader = new StreamReader(file, Encoding.UTF8, true))
                    return CsvImporter.Import(Db, new CsvReader(reader), file, table, out created, null, default);
        }
    }

    /// <summary>DataTransfer.Export: the extension picks the writer; CSV runs the same header-and-rows loop in DataViewer.ExportCsv.</summary>
    private long Export(string sql, string table, string file)
    {
        string extension = Path.GetExtension(file);
        if (extension == ".csv")
            using (var csv = new StreamWriter(file, false, new UTF8Encoding(false)))
                return DataViewer.ExportCsv(Db, sql, csv);
        using var command = Db.CreateCommand();
        command.CommandText = sql;
        using TalleLinDataReader reader = command.ExecuteReader();
        // The spreadsheet writer opens the path itself, so it runs before a StreamWriter is
        // created on the same file.
        if (extension == ".xlsx")
            return XlsxWriter.Write(reader, file, table, default);
        using var writer = new StreamWriter(file, false, new UTF8Encoding(false));
        if (extension == ".json")
            return JsonExporter.Write(reader, writer, default);
        // Anything not CSV, spreadsheet or JSON becomes INSERT statements that name the given
        // table.
        return InsertScriptWriter.Write(reader, table, writer, default);
    }
}
