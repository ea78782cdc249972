/*
 * Checks that data-changing statements write the right rows, return them through RETURNING, and
 * leave changes() and last_insert_rowid() set. It then checks that AUTOINCREMENT ids keep
 * climbing. Each case builds its own file database, reopens it and runs one statement. It then
 * reads the returned rows, the two counters and the whole table in id order as text.
 */
using TalleLin.Tests.Provider;
using Xunit;

namespace TalleLin.Tests.Sql;

public class DmlTests
{
    /// <summary>
    /// The setup gives rows 1|a|1 and 2|b|2, with name unique and n defaulting to 7. In the OR
    /// REPLACE case the new row clashes with row 1 on id and with row 2 on name, so both go and
    /// only 1|b|5 is left, yet changes() counts 1. In the upsert case 'a' clashes and excluded.n is
    /// 5, so n becomes 1 + 5 = 6. 'b' also clashes but fails the WHERE and keeps n = 2. Nothing is
    /// inserted, so last_insert_rowid() stays 0.
    /// </summary>
    [Theory]
    [InlineData("INSERT INTO t (name) VALUES ('c'), ('d') RETURNING id, name, n", "3|c|7;4|d|7", "2|4", "1|a|1;2|b|2;3|c|7;4|d|7")]
    [InlineData("INSERT INTO t (name, n) SELECT name || '2', n + 10 FROM t RETURNING *", "3|a2|11;4|b2|12", "2|4", "1|a|1;2|b|2;3|a2|11;4|b2|12")]
    [InlineData("INSERT INTO t DEFAULT VALUES RETURNING id, n", "3|7", "1|3", "1|a|1;2|b|2;3|NULL|7")]
    [InlineData("INSERT OR IGNORE INTO t (name) VALUES ('a'), ('z') RETURNING id", "3", "1|3", "1|a|1;2|b|2;3|z|7")]
    [InlineData("INSERT INTO t (id, name) VALUES (0, 'z'), (NULL, 'y') RETURNING id", "0;3", "2|3", "0|z|7;1|a|1;2|b|2;3|y|7")]
    [InlineData("INSERT OR REPLACE INTO t (id, name, n) VALUES (1, 'b', 5) RETURNING id, name, n", "1|b|5", "1|1", "1|b|5")]
    [InlineData("REPLACE INTO t (name, n) VALUES ('a', 9) RETURNING id, n", "3|9", "1|3", "2|b|2;3|a|9")]
    [InlineData("INSERT INTO t (name, n) VALUES ('a', 5), ('c', 6) ON CONFLICT DO NOTHING RETURNING id", "3", "1|3", "1|a|1;2|b|2;3|c|6")]
    [InlineData("INSERT INTO t (name, n) VALUES ('a', 5), ('b', 6) ON CONFLICT (name) DO UPDATE SET n = n + excluded.n WHERE excluded.n = 5 RETURNING id, n", "1|6", "1|0", "1|a|6;2|b|2")]
    [InlineData("UPDATE t SET n = n * 10 WHERE name = 'b' RETURNING id, n", "2|20", "1|0", "1|a|1;2|b|20")]
    [InlineData("DELETE FROM t WHERE n < 2 RETURNING name", "a", "1|0", "2|b|2")]
    public void DmlWritesReturnsAndCounts(string sql, string returned, string changesAndLastRowId, string after)
    {
        using var db = new FileDb("CREATE TABLE t (id INTEGER PRIMARY KEY, name TEXT UNIQUE, n INTEGER DEFAULT 7); INSERT INTO t (name, n) VALUES ('a', 1), ('b', 2)");
        // The setup INSERT ran on the connection closed here. A statement that inserts nothing
        // therefore finds last_insert_rowid() at 0, as the UPDATE and DELETE cases expect.
        db.Reopen();
        Assert.Equal(returned, db.Rows(sql));
        Assert.Equal(changesAndLastRowId, db.Rows("SELECT changes(), last_insert_rowid()"));
        Assert.Equal(after, db.Rows("SELECT id, name, n FROM t ORDER BY id"));
    }

    [Fact]
    public void AutoincrementNeverReusesARowId()
    {
        // Ids 1 to 3 are given out and 3 is deleted. Id 2 is renumbered to 9 and then deleted,
        // leaving only id 1, while the highest id ever used is 9.
        using var db = new FileDb("CREATE TABLE s (id INTEGER PRIMARY KEY AUTOINCREMENT, v TEXT); INSERT INTO s (v) VALUES ('a'), ('b'), ('c');"
            + "DELETE FROM s WHERE id = 3; UPDATE s SET id = 9 WHERE id = 2; DELETE FROM s WHERE id = 9");
        db.Reopen();
        // With only id 1 left, the new row still gets 10, one past the 9 used before, and the
        // reopen shows that mark is kept in the file.
        Assert.Equal("10", db.Rows("INSERT INTO s (v) VALUES ('d') RETURNING id"));
        db.Reopen();
        // Emptying the table does not reset the mark: after the 10 just given out, the next id is
        // 11.
        db.Connection.Run("DELETE FROM s");
        Assert.Equal("11", db.Rows("INSERT INTO s (v) VALUES ('e') RETURNING id"));
    }
}
