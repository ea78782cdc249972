/*
 * Checks that one query result, sorted through a ResultView, is exported as CSV, JSON, an SQL
 * script, XLSX and Markdown in the view's row order. Each file is read back and compared with
 * expected values.
 */
using System.Text.Json;
using TalleLin.Studio.Services;
using TalleLin.Tools;
using Xunit;

namespace TalleLin.Studio.Tests;

public class ResultTests : StudioTest
{
    [Fact]
    public async Task ExportsFollowTheViewInEveryFormat()
    {
        // The pipe inside 'b|c' and the NULL note test quoting and null handling in each format.
        Db.Execute("CREATE TABLE e (id INTEGER, note TEXT); INSERT INTO e VALUES (2, 'b|c'), (1, NULL)");
        var result = (await RunAsync("SELECT id, note FROM e")).Results[0];
        var view = new ResultView();
        // Sorting on column 0 puts id 1 before id 2, the reverse of insert order, so each export
        // must follow the view.
        view.ToggleSort(0);
        view.Refresh(result.Rows);

        // Write returns the number of rows written, here 2.
        Assert.Equal(2, ResultExport.Write(result, view, 0, "e", PathOf("e.csv")));
        // NULL becomes an empty CSV field, and lines end in CRLF.
        Assert.Equal("id,note\r\n1,\r\n2,b|c\r\n", File.ReadAllText(PathOf("e.csv")));

        ResultExport.Write(result, view, 0, "e", PathOf("e.json"));
        var json = JsonDocument.Parse(File.ReadAllText(PathOf("e.json"))).RootElement;
        Assert.Equal(new[] { 1L, 2L }, json.EnumerateArray().Select(row => row.GetProperty("id").GetInt64()));
        Assert.Equal(JsonValueKind.Null, json[0].GetProperty("note").ValueKind);

        Db.Execute("CREATE TABLE e2 (id INTEGER, note TEXT)");
        ResultExport.Write(result, view, 0, "e2", PathOf("e.sql"));
        // The script targets e2, so running it must rebuild e's rows there.
        Db.Execute(File.ReadAllText(PathOf("e.sql")));
        Assert.Equal(Db.Rows("SELECT * FROM e ORDER BY id"), Db.Rows("SELECT * FROM e2"));

        ResultExport.Write(result, view, 0, "e", PathOf("e.xlsx"));
        using (var sheet = new XlsxRecordSource(PathOf("e.xlsx")))
        {
            var fields = new List<CsvField>();
            var rows = new List<string[]>();
            while (sheet.TryRead(fields))
                rows.Add(fields.Select(f => f.Text).ToArray());
            // The first sheet row is the header, so column 0 reads id, 1, 2.
            Assert.Equal(new[] { "id", "1", "2" }, rows.Select(row => row[0]));
            Assert.Equal(new[] { "2", "b|c" }, rows[2]);
        }

        // The numeric id column is right-aligned (--:), NULL is written out and the pipe is
        // escaped as \|.
        Assert.Equal("| id | note |\n| --: | --- |\n| 1 | NULL |\n| 2 | b\\|c |\n", ResultExport.ToMarkdown(result, view, 0));
    }
}
