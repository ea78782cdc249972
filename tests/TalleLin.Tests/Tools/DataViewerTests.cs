/*
 * Checks DataViewer's table listing, row count, paging, CSV export and read-only query check
 * against a small database supplied by ToolsTest.
 */
using TalleLin.Tools;
using Xunit;

namespace TalleLin.Tests.Tools;

public class DataViewerTests : ToolsTest
{
    [Fact]
    public void ViewerListsTablesPagesAQueryAndStreamsCsv()
    {
        // Table b is created before a and the rows go in unsorted, so the expected listing shows
        // Tables returning names in sorted order with each row count, where b has 0.
        Exec("CREATE TABLE b (n INTEGER); CREATE TABLE a (n INTEGER); INSERT INTO a VALUES (3), (1), (2)");
        const string sql = "SELECT n FROM a ORDER BY n;";

        Assert.Equal(new[] { ("a", 3L), ("b", 0L) }, DataViewer.Tables(Db));
        Assert.Equal(3, DataViewer.Count(Db, sql));

        // With 1 and 1 the page holds only the second sorted value, "2", and more rows follow it;
        // the call with 2 and 1 reaches the last row, so HasMore is false.
        var page = DataViewer.ReadPage(Db, sql, 1, 1);
        Assert.Equal(new[] { "n" }, page.Columns);
        Assert.Equal(new[] { "INTEGER" }, page.Types);
        Assert.Equal("2", Assert.Single(page.Rows)[0]);
        Assert.True(page.HasMore);
        Assert.False(DataViewer.ReadPage(Db, sql, 2, 1).HasMore);

        var csv = new StringWriter();
        // ExportCsv returns 3, the data rows without the header, and ends every line with CRLF.
        Assert.Equal(3, DataViewer.ExportCsv(Db, sql, csv));
        Assert.Equal("n\r\n1\r\n2\r\n3\r\n", csv.ToString());
    }

    /// <summary>
    /// Trailing semicolons and spaces and a lowercase WITH query are accepted, while a write, a
    /// second statement or a parenthesized query are rejected.
    /// </summary>
    [Theory]
    [InlineData("SELECT * FROM a;;  ", true)]
    [InlineData("with x as (select 1) select * from x", true)]
    [InlineData("DELETE FROM a", false)]
    [InlineData("SELECT 1; DROP TABLE a", false)]
    [InlineData("(SELECT 1)", false)]
    public void ViewerAcceptsOnlyOneReadOnlyQuery(string sql, bool expected)
    {
        Assert.Equal(expected, DataViewer.IsReadOnlyQuery(sql));
    }
}
