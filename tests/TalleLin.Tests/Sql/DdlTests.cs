/*
 * Tests of schema statements in the TalleLin provider, each run on a fresh temporary database file
 * seeded with table t. Statements go through Connection.Run, and results are read back as text,
 * with values joined by '|' and rows by ';'. Where a check must see what was written to the file
 * rather than the open connection's state, the test first calls Reopen.
 */
using TalleLin.Data;
using TalleLin.Tests.Provider;
using Xunit;

namespace TalleLin.Tests.Sql;

public class DdlTests
{
    /// <summary>
    /// Seeds t with ids 1 and 2. The capital 'Y' lets a lookup of 'y' match only under NOCASE
    /// collation.
    /// </summary>
    private const string Table = "CREATE TABLE t (id INTEGER PRIMARY KEY, a TEXT, b INTEGER); INSERT INTO t (a, b) VALUES ('x', 1), ('Y', 2)";

    [Fact]
    public void CreateTableVariantsAndDropTable()
    {
        using var db = new FileDb(Table);
        db.Connection.Run("CREATE TABLE IF NOT EXISTS t (z INTEGER)");
        // Without IF NOT EXISTS the same name is an error, while the statement before it did
        // nothing.
        Assert.Throws<SqlException>(() => db.Connection.Run("CREATE TABLE t (z INTEGER)"));
        // Run returns 2, the number of rows copied from t, and b10 becomes 1*10 and 2*10.
        Assert.Equal(2, db.Connection.Run("CREATE TABLE c AS SELECT a, b * 10 AS b10 FROM t"));
        Assert.Equal("x|10;Y|20", db.Rows("SELECT * FROM c"));
        db.Connection.Run("CREATE TEMP TABLE tmp (v INTEGER); INSERT INTO tmp VALUES (7)");
        Assert.Equal("7", db.Rows("SELECT v FROM temp.tmp"));
        db.Connection.Run("CREATE TABLE g (p INTEGER UNIQUE, q INTEGER CHECK (q > p), r INTEGER REFERENCES g(p))");
        // The CHECK on q refers to p, so p cannot go. Once q is dropped, the REFERENCES g(p) on r
        // still blocks it.
        Assert.Contains("Check", Assert.Throws<SqlException>(() => db.Connection.Run("ALTER TABLE g DROP COLUMN p")).Message);
        db.Connection.Run("ALTER TABLE g DROP COLUMN q");
        Assert.Contains("References", Assert.Throws<SqlException>(() => db.Connection.Run("ALTER TABLE g DROP COLUMN p")).Message);
        // With IF EXISTS the second drop of c is a no-op rather than an error.
        db.Connection.Run("DROP TABLE g; DROP TABLE c; DROP TABLE IF EXISTS c");
        Assert.Throws<SqlException>(() => db.Connection.Run("DROP TABLE c"));
        // After reopening, only t is left in the schema, and the temp table tmp is gone.
        db.Reopen();
        Assert.Equal("t", db.Rows("SELECT name FROM dravonix_schema"));
        Assert.Throws<SqlException>(() => db.Rows("SELECT * FROM tmp"));
    }

    /// <summary>
    /// For each row: run the ALTER, reopen, compare the query's text, then require integrity_check
    /// to report ok. In the table_info row, only a's not-null flag changes to 1.
    /// </summary>
    [Theory]
    [InlineData("ALTER TABLE t RENAME TO t2", "SELECT a FROM t2", "x;Y")]
    [InlineData("ALTER TABLE t RENAME COLUMN a TO name", "SELECT name FROM t", "x;Y")]
    [InlineData("ALTER TABLE t ADD COLUMN d TEXT DEFAULT 'dd'", "SELECT * FROM t", "1|x|1|dd;2|Y|2|dd")]
    [InlineData("ALTER TABLE t DROP COLUMN b", "SELECT * FROM t", "1|x;2|Y")]
    [InlineData("ALTER TABLE t ALTER COLUMN b TYPE TEXT", "SELECT TYPEOF(b) || b FROM t", "TEXT1;TEXT2")]
    [InlineData("ALTER TABLE t ALTER COLUMN a SET NOT NULL", "PRAGMA table_info(t)", "0|id|INTEGER|1|NULL|1|NULL;1|a|TEXT|1|NULL|0|NULL;2|b|INTEGER|0|NULL|0|NULL")]
    [InlineData("ALTER TABLE t ALTER COLUMN a SET NOT NULL; ALTER TABLE t ALTER COLUMN a DROP NOT NULL; INSERT INTO t (a) VALUES (NULL)", "SELECT COUNT(*) FROM t", "3")]
    [InlineData("ALTER TABLE t ALTER COLUMN b SET DEFAULT 5; INSERT INTO t (a) VALUES ('z')", "SELECT b FROM t WHERE a = 'z'", "5")]
    [InlineData("ALTER TABLE t ALTER COLUMN b SET DEFAULT 5; ALTER TABLE t ALTER COLUMN b DROP DEFAULT; INSERT INTO t (a) VALUES ('z')", "SELECT b FROM t WHERE a = 'z'", "NULL")]
    [InlineData("ALTER TABLE t ALTER COLUMN a SET COLLATE NOCASE", "SELECT id FROM t WHERE a = 'y'", "2")]
    [InlineData("ALTER TABLE t ADD CONSTRAINT ck CHECK (b < 10)", "SELECT sql FROM dravonix_schema", "CREATE TABLE t (id INTEGER PRIMARY KEY, a TEXT, b INTEGER, CONSTRAINT ck CHECK (b < 10))")]
    [InlineData("ALTER TABLE t ADD CONSTRAINT ck CHECK (b < 10); ALTER TABLE t DROP CONSTRAINT ck; INSERT INTO t (b) VALUES (99)", "SELECT COUNT(*) FROM t", "3")]
    public void AlterTableActionRebuildsTheTable(string alter, string query, string expected)
    {
        using var db = new FileDb(Table);
        db.Connection.Run(alter);
        db.Reopen();
        Assert.Equal(expected, db.Rows(query));
        Assert.Equal("ok", db.Rows("PRAGMA integrity_check"));
    }

    [Fact]
    public void IndexesUniqueExpressionPartialAndDescending()
    {
        // ua is unique on a, lo indexes LOWER(a), and pb is descending on b, holding only rows
        // with b > 1.
        using var db = new FileDb(Table + "; CREATE UNIQUE INDEX ua ON t(a); CREATE INDEX lo ON t(LOWER(a)); CREATE INDEX pb ON t(b DESC) WHERE b > 1");
        // 'x' duplicates row 1's a, so ua rejects it.
        Assert.Throws<ConstraintViolationException>(() => db.Connection.Run("INSERT INTO t (a) VALUES ('x')"));
        Assert.Contains("USING INDEX lo", db.Rows("EXPLAIN SELECT id FROM t WHERE LOWER(a) = 'y'"));
        // The query repeats pb's own condition b > 1, so the partial index can be used.
        Assert.Contains("INDEX pb", db.Rows("EXPLAIN SELECT id FROM t WHERE b > 1 AND b = 2"));
        Assert.Equal("2", db.Rows("SELECT id FROM t WHERE b > 1 AND b = 2"));
        Assert.Equal("0|2|b|1|BINARY", db.Rows("PRAGMA index_info(pb)"));
        // With ua gone, the duplicate 'x' is accepted.
        db.Connection.Run("DROP INDEX ua; DROP INDEX IF EXISTS ua; INSERT INTO t (a) VALUES ('x')");
        Assert.Equal("lo;pb", db.Rows("SELECT name FROM dravonix_schema WHERE type = 'index'"));
    }

    [Fact]
    public void ViewsReadTheirQueryAndRefuseWrites()
    {
        // Only ('Y', 2) passes b > 1, giving name 'Y' and twice 2*2 = 4.
        using var db = new FileDb(Table + "; CREATE VIEW v (name, twice) AS SELECT a, b * 2 FROM t WHERE b > 1");
        Assert.Equal("Y|4", db.Rows("SELECT name, twice FROM v"));
        Assert.Throws<SqlException>(() => db.Connection.Run("INSERT INTO v VALUES ('q', 1)"));
        // t cannot be dropped while v depends on it. Dropping v first lets it go.
        Assert.Throws<SqlException>(() => db.Connection.Run("DROP TABLE t"));
        db.Connection.Run("DROP VIEW v; DROP TABLE t");
    }

    [Fact]
    public void TriggersFireBeforeAndAfterWithNewOldWhenAndRaise()
    {
        using var db = new FileDb(Table + "; CREATE TABLE log (m TEXT);"
            + "CREATE TRIGGER big BEFORE INSERT ON t WHEN NEW.b > 100 BEGIN SELECT RAISE(ABORT, 'too big'); END;"
            + "CREATE TRIGGER skip BEFORE INSERT ON t FOR EACH ROW WHEN NEW.a = 'skip' BEGIN SELECT RAISE(IGNORE); END;"
            + "CREATE TRIGGER ins AFTER INSERT ON t BEGIN INSERT INTO log VALUES ('ins ' || NEW.a); END;"
            + "CREATE TRIGGER upd AFTER UPDATE OF b ON t BEGIN INSERT INTO log VALUES ('upd ' || OLD.b || '>' || NEW.b); END;"
            + "CREATE TRIGGER del BEFORE DELETE ON t BEGIN INSERT INTO log VALUES ('del ' || OLD.a); END");
        // The RAISE(ABORT) text becomes the exception message.
        Assert.Equal("too big", Assert.Throws<ConstraintViolationException>(() => db.Connection.Run("INSERT INTO t (a, b) VALUES ('q', 101)")).Message);
        // 'skip' is silently ignored and 'z' is inserted. Setting a fires nothing because upd
        // watches only b, then b 3 to 4 is logged, and the delete logs w.
        db.Connection.Run("INSERT INTO t (a, b) VALUES ('skip', 1), ('z', 3); UPDATE t SET a = 'w' WHERE a = 'z'; UPDATE t SET b = 4 WHERE a = 'w'; DELETE FROM t WHERE a = 'w'");
        // With ins dropped, inserting 'none' adds no log line.
        db.Connection.Run("DROP TRIGGER ins; INSERT INTO t (a) VALUES ('none')");
        Assert.Equal("ins z;upd 3>4;del w", db.Rows("SELECT m FROM log"));
        // Neither the aborted 'q' nor the ignored 'skip' was stored.
        Assert.Equal("0", db.Rows("SELECT COUNT(*) FROM t WHERE a IN ('q', 'skip')"));
    }
}
