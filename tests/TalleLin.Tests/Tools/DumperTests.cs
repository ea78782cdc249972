/*
 * Checks that text from Dumper, run in a fresh in-memory database, rebuilds schema and data so
 * exactly that dumping the copy again gives identical text.
 */
using TalleLin.Tests.Provider;
using TalleLin.Tools;
using Xunit;

namespace TalleLin.Tests.Tools;

public class DumperTests : ToolsTest
{
    [Fact]
    public void DumpRebuildsTheDatabaseInAnEmptyOne()
    {
        // The table holds one value of every literal kind the dump must write, a quote inside
        // text, a row of NULLs and a generated column; the index, view and trigger must be
        // restored too.
        Exec("CREATE TABLE a (id INTEGER PRIMARY KEY, name TEXT, price DECIMAL(10,2), ok BOOLEAN, day DATE, at DATETIME, g GUID, bin BLOB, twice INTEGER GENERATED ALWAYS AS (id * 2));"
            + "CREATE TABLE log (msg TEXT);"
            + "CREATE INDEX a_name ON a (name);"
            + "CREATE VIEW v AS SELECT id, name FROM a;"
            + "CREATE TRIGGER a_log AFTER INSERT ON a BEGIN INSERT INTO log VALUES ('added'); END;"
            + "INSERT INTO a (id, name, price, ok, day, at, g, bin) VALUES (1, 'O''Brien', 12.34, TRUE, CAST('2024-03-05' AS DATE),"
            + " CAST('2024-03-05T10:20:30Z' AS DATETIME), CAST('0f8fad5b-d9cb-469f-a165-70867728950e' AS GUID), X'01FF'),"
            + " (2, NULL, NULL, NULL, NULL, NULL, NULL, NULL)");
        var dump = new StringWriter();
        Dumper.Dump(Db, null, dump);

        using var copy = Provider.Db.Memory();
        copy.Run(dump.ToString());
        var again = new StringWriter();
        Dumper.Dump(copy, null, again);

        // The equality also shows that restoring table a does not fire a_log again, since that
        // would add extra log rows to the second dump.
        Assert.Equal(dump.ToString(), again.ToString());
        // The row the trigger wrote is dumped as ordinary data of table log.
        Assert.Contains("INSERT INTO \"log\" (\"msg\") VALUES ('added');", dump.ToString());
    }
}
