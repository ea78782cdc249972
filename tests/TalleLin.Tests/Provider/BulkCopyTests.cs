/*
 * Copies rows into table t with TalleLinBulkCopy, first from a DataTable and then from a reader on
 * a second in-memory connection, checking column mappings, RowsCopied notifications and abort. The
 * DataTable's columns are mapped by name ("Key" to id) and by ordinal (0 to name), so their order
 * differs from t's.
 */
using System.Data;
using TalleLin.Data;
using Xunit;

namespace TalleLin.Tests.Provider;

public class BulkCopyTests
{
    [Fact]
    public void CopiesFromATableAndAReaderWithMappingsNotifyingAndAborting()
    {
        using var target = Db.Memory();
        target.Run("CREATE TABLE t (id INTEGER, name TEXT)");
        var table = new DataTable();
        table.Columns.Add("Name", typeof(string));
        table.Columns.Add("Key", typeof(int));
        for (var i = 1; i <= 5; i++) table.Rows.Add("n" + i, i);

        var notified = new List<long>();
        using (var copy = new TalleLinBulkCopy(target) { DestinationTableName = "t", NotifyAfter = 2 })
        {
            copy.ColumnMappings.Add("Key", "id");
            copy.ColumnMappings.Add(0, "name");
            copy.RowsCopied += (_, e) => notified.Add(e.RowsCopied);
            copy.WriteToServer(table);
        }
        // With NotifyAfter = 2 and five rows, the event fires after rows 2 and 4, not after row 5.
        Assert.Equal(new long[] { 2, 4 }, notified);
        Assert.Equal("n5", target.Scalar("SELECT name FROM t WHERE id = 5"));

        using var source = Db.Memory();
        source.Run("CREATE TABLE s (id INTEGER, name TEXT); INSERT INTO s VALUES (6, 'a'), (7, 'b'), (8, 'c')");
        using (var reader = new TalleLinCommand("SELECT id, name FROM s ORDER BY id", source).ExecuteReader())
        using (var copy = new TalleLinBulkCopy(target) { DestinationTableName = "main.t", BatchSize = 2, NotifyAfter = 1 })
        {
            // Setting Abort on the third row stops the copy, and WriteToServer throws
            // TalleLinException.
            copy.RowsCopied += (_, e) => e.Abort = e.RowsCopied == 3;
            Assert.Throws<TalleLinException>(() => copy.WriteToServer(reader));
        }
        // BatchSize = 2 puts rows 6 and 7 in a first batch that stays written. Row 8 is in the
        // aborted batch and is discarded, so MAX(id) is 7.
        Assert.Equal(7L, target.Scalar("SELECT MAX(id) FROM t"));
    }
}
