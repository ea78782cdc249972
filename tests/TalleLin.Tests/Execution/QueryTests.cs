/*
 * Checks the query planner and executor on in-memory and file databases. Rows reads only the last
 * column of each row as text. For EXPLAIN output that column holds the plan detail checked for
 * "INDEX a_k" or "HASH JOIN"; for plain queries it holds the selected value. The tests cover an
 * index seek and a two-column hash join, schema changes surviving db.Reopen(), and full-text MATCH
 * with ranking and highlighting.
 */
using TalleLin.Data;
using TalleLin.Tests.Provider;
using TalleLin.Tests.Sql;
using Xunit;

namespace TalleLin.Tests.Execution;

public class QueryTests
{
    private static List<string> Rows(TalleLinConnection connection, string sql)
    {
        using var reader = new TalleLinCommand(sql, connection).ExecuteReader();
        var rows = new List<string>();
        while (reader.Read()) rows.Add(Convert.ToString(reader.GetValue(reader.FieldCount - 1))!);
        return rows;
    }

    [Fact]
    public void SelectSeeksAnIndexAndHashJoinsOnTwoColumns()
    {
        using var connection = Db.Memory();
        // Rows with k = 2 are 'y' and 'w'. Because a_k orders name DESC, the seek returns 'y'
        // before 'w' even though the query has no ORDER BY.
        connection.Run("CREATE TABLE a (id INTEGER PRIMARY KEY, k INTEGER, name TEXT); CREATE INDEX a_k ON a (k, name DESC);"
            + "CREATE TABLE b (k INTEGER, v TEXT);"
            + "INSERT INTO a (k, name) VALUES (1, 'x'), (2, 'y'), (2, 'w'), (3, 'z'); INSERT INTO b VALUES (2, 'y'), (2, 'x'), (3, 'z')");

        const string seek = "SELECT name FROM a WHERE k = 2 AND name > 'a'";
        Assert.Contains(Rows(connection, "EXPLAIN " + seek), detail => detail.Contains("INDEX a_k"));
        Assert.Equal(["y", "w"], Rows(connection, seek));
        // The repeated value in IN (2, 2) must not return each row twice.
        Assert.Equal(["y", "w"], Rows(connection, "SELECT name FROM a WHERE k IN (2, 2) AND name < 'z'"));

        const string join = "SELECT a.id, b.v FROM b JOIN a ON a.k = b.k AND a.name = b.v ORDER BY a.id";
        Assert.Contains(Rows(connection, "EXPLAIN " + join), detail => detail.Contains("HASH JOIN"));
        // b's (2,'y') matches a.id 2 and (3,'z') matches a.id 4; (2,'x') has no partner because
        // 'x' has k = 1. So the result is v = 'y', 'z' in id order.
        Assert.Equal(["y", "z"], Rows(connection, join));
    }

    [Fact]
    public void CreatedAndDroppedTablesSurviveAReopen()
    {
        using var db = new FileDb("CREATE TABLE kept (id INTEGER PRIMARY KEY, name TEXT UNIQUE); CREATE TABLE gone (x INTEGER);"
            + "CREATE INDEX gone_x ON gone (x); INSERT INTO kept (name) VALUES ('a'); DROP TABLE gone");
        db.Reopen();
        Assert.Equal("a", db.Connection.Scalar("SELECT name FROM kept WHERE name = 'a'"));
        // The NOT LIKE filter drops the schema table's own internal entries, so only kept remains
        // after gone is dropped.
        Assert.Equal(["kept"], Rows(db.Connection, "SELECT name FROM dravonix_schema WHERE type = 'table' AND name NOT LIKE 'dravonix%'"));
        // No row names gone as its table, so dropping the table also removed its index gone_x.
        Assert.Equal(0L, db.Connection.Scalar("SELECT COUNT(*) FROM dravonix_schema WHERE tbl_name = 'gone'"));
        // Creating gone again must succeed, because the dropped name is free after the reopen.
        db.Connection.Run("CREATE TABLE gone (y TEXT)");
    }

    [Fact]
    public void FullTextMatchRanksAndHighlights()
    {
        using var connection = Db.Memory();
        connection.Run("CREATE TABLE docs (id INTEGER PRIMARY KEY, body TEXT);"
            + "INSERT INTO docs (body) VALUES ('A big cat sat'), ('big dogs'), ('The cat sat, a big cat sat')");

        // Row 2 lacks the phrase "cat sat", so the AND excludes it. The ranks fit a count of hits:
        // row 3 has big once and "cat sat" twice, giving 3, and row 1 has one of each, giving 2.
        // Adjacent hits share one <b> tag, as in "big cat sat".
        Assert.Equal(["3:3:The <b>cat sat</b>, a <b>big cat sat</b>", "1:2:A <b>big cat sat</b>"], Rows(connection,
            "SELECT id || ':' || FTS_RANK(body, 'big AND \"cat sat\"') || ':' || FTS_HIGHLIGHT(body, 'big AND \"cat sat\"') "
            + "FROM docs WHERE body MATCH 'big AND \"cat sat\"' ORDER BY FTS_RANK(body, 'big AND \"cat sat\"') DESC"));
    }
}
