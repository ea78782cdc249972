/*
 * Checks column constraints, defaults, generated columns and foreign keys on file databases. Setup
 * inserts one row: id 1, 'ann', age 3, code 'A'. Each violation must throw
 * ConstraintViolationException with its exact message and leave that row unchanged. In the
 * foreign-key theory, a null children value means the statement must be refused; the statement is
 * then rerun with foreign keys off, so the foreign-key check alone is what refused it.
 */
using TalleLin.Data;
using TalleLin.Tests.Provider;
using Xunit;

namespace TalleLin.Tests.Sql;

public class ConstraintTests
{
    private const string Setup = "CREATE TABLE c (id INTEGER PRIMARY KEY, name TEXT NOT NULL, age INTEGER CHECK (age >= 0), code TEXT UNIQUE,"
        + " d TEXT DEFAULT 'x', at DATETIME DEFAULT CURRENT_TIMESTAMP, twice INTEGER GENERATED ALWAYS AS (age * 2) STORED,"
        + " up TEXT GENERATED ALWAYS AS (upper(name)) VIRTUAL, CONSTRAINT named CHECK (length(name) > 0)); INSERT INTO c (name, age, code) VALUES ('ann', 3, 'A')";

    [Fact]
    public void DefaultsAndGeneratedColumnsFillTheRow()
    {
        using var db = new FileDb(Setup);
        // The new row gets id 2 and the default d of 'x'. at receives a timestamp, so "at IS NOT
        // NULL" is True. twice is 4 * 2 = 8, and up is 'BO'.
        Assert.Equal("2|x|True|8|BO", db.Rows("INSERT INTO c (name, age) VALUES ('bo', 4) RETURNING id, d, at IS NOT NULL, twice, up"));
        // Setting age to 10 recomputes the stored twice as 20 and the virtual up as 'ANN'.
        Assert.Equal("20|ANN", db.Rows("UPDATE c SET age = 10 WHERE id = 1 RETURNING twice, up"));
        Assert.Equal("ann", db.Rows("SELECT name FROM c WHERE up = 'ANN' AND twice = 20"));
    }

    [Theory]
    [InlineData("INSERT INTO c (name) VALUES (NULL)", "Column 'name' cannot be NULL.")]
    [InlineData("UPDATE c SET age = -1", "CHECK constraint failed on table 'c': age >= 0.")]
    [InlineData("INSERT INTO c (name) VALUES ('')", "CHECK constraint failed on table 'c': named.")]
    [InlineData("INSERT INTO c (name, code) VALUES ('bo', 'A')", "Duplicate value in table 'c': (code) = (A) must be unique.")]
    [InlineData("INSERT INTO c (id, name) VALUES (1, 'bo')", "Duplicate primary key in table 'c': (id) = (1).")]
    public void ViolationIsRefusedAndChangesNothing(string sql, string message)
    {
        using var db = new FileDb(Setup);
        Assert.Equal(message, Assert.Throws<ConstraintViolationException>(() => db.Connection.Run(sql)).Message);
        // The expected text is Setup's one row as it was, so the refused statement changed
        // nothing.
        Assert.Equal("1|ann|3|A", db.Rows("SELECT id, name, age, code FROM c"));
    }

    [Theory]
    [InlineData("DELETE FROM p WHERE id = 1", "c:3|2;n:1|NULL;n:2|2")]
    [InlineData("UPDATE p SET id = 10 WHERE id = 1", "c:1|10;c:2|10;c:3|2;n:1|NULL;n:2|2")]
    [InlineData("DELETE FROM p WHERE id = 3", null)]
    [InlineData("UPDATE p SET name = 'tres' WHERE id = 3", null)]
    [InlineData("INSERT INTO cc (pid) VALUES (9)", null)]
    public void ForeignKeyActsOnItsChildren(string sql, string? children)
    {
        // Starting rows: cc ids 1, 2 and 3 point to p 1, 1 and 2; cn ids 1 and 2 point to p 1 and
        // 2; cr points by name to 'three'. Deleting p 1 removes cc 1 and 2 and nulls cn 1.
        // Updating p 1 to 10 moves cc 1 and 2 to 10 and nulls cn 1. Deleting p 3 or renaming it
        // hits cr's RESTRICT, and parent 9 does not exist.
        using var db = new FileDb("PRAGMA foreign_keys = ON; CREATE TABLE p (id INTEGER PRIMARY KEY, name TEXT UNIQUE);"
            + "CREATE TABLE cc (id INTEGER PRIMARY KEY, pid INTEGER REFERENCES p (id) ON DELETE CASCADE ON UPDATE CASCADE);"
            + "CREATE TABLE cn (id INTEGER PRIMARY KEY, pid INTEGER REFERENCES p (id) ON DELETE SET NULL ON UPDATE SET NULL);"
            + "CREATE TABLE cr (id INTEGER PRIMARY KEY, pname TEXT, FOREIGN KEY (pname) REFERENCES p (name) ON DELETE RESTRICT ON UPDATE RESTRICT);"
            + "INSERT INTO p VALUES (1, 'one'), (2, 'two'), (3, 'three'); INSERT INTO cc (pid) VALUES (1), (1), (2);"
            + "INSERT INTO cn (pid) VALUES (1), (2); INSERT INTO cr (pname) VALUES ('three')");
        const string all = "SELECT 'c:' || id, pid FROM cc UNION ALL SELECT 'n:' || id, pid FROM cn";
        if (children is null)
        {
            Assert.Throws<ConstraintViolationException>(() => db.Connection.Run(sql));
            // The refused statement left every child row as it was.
            Assert.Equal("c:1|1;c:2|1;c:3|2;n:1|1;n:2|2", db.Rows(all));
            db.Connection.Run("PRAGMA foreign_keys = OFF");
        }
        // When children is null, this rerun must succeed with foreign keys off. Otherwise it is
        // the statement under test.
        db.Connection.Run(sql);
        if (children is not null) Assert.Equal(children, db.Rows(all));
    }
}
