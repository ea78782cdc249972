/*
 * Checks that BEGIN, COMMIT, END, ROLLBACK and savepoints written in SQL keep or undo rows as
 * expected, and that COMMIT or ROLLBACK with no open transaction throws.
 */
using TalleLin.Data;
using TalleLin.Tests.Provider;
using Xunit;

namespace TalleLin.Tests.Sql;

public class TransactionSqlTests
{
    [Fact]
    public void BeginCommitRollbackAndSavepointsAndAFailedStatementKeepsTheEarlierOnes()
    {
        using var db = new FileDb("CREATE TABLE t (x INTEGER PRIMARY KEY, y TEXT NOT NULL)");
        db.Connection.Run("BEGIN; INSERT INTO t VALUES (1, 'a'); ROLLBACK");
        db.Connection.Run("BEGIN TRANSACTION; INSERT INTO t VALUES (2, 'b'); COMMIT");
        Assert.Throws<SqlException>(() => db.Connection.Run("COMMIT"));

        db.Connection.Run("BEGIN; INSERT INTO t VALUES (3, 'c')");
        // The NULL in the second row fails the whole statement, so neither 4 nor 5 stays, but 3
        // from the earlier statement does, and END then commits 3 and 6.
        Assert.Throws<ConstraintViolationException>(() => db.Connection.Run("INSERT INTO t VALUES (4, 'd'), (5, NULL)"));
        db.Connection.Run("INSERT INTO t VALUES (6, 'e'); END");

        db.Connection.Run("SAVEPOINT s1; INSERT INTO t VALUES (7, 'f'); SAVEPOINT s2; INSERT INTO t VALUES (8, 'g'); ROLLBACK TO s2;"
            + "INSERT INTO t VALUES (9, 'h'); RELEASE s2; RELEASE SAVEPOINT s1");
        Assert.Throws<SqlException>(() => db.Connection.Run("ROLLBACK"));
        // Savepoints opened outside BEGIN kept 7 and 9 and undid 8. Here both 10 and 11 go with
        // the final ROLLBACK, so the file holds 2, 3, 6, 7 and 9.
        db.Connection.Run("BEGIN; SAVEPOINT s; INSERT INTO t VALUES (10, 'i'); ROLLBACK TO SAVEPOINT s; RELEASE s; INSERT INTO t VALUES (11, 'j'); ROLLBACK");
        db.Reopen();
        Assert.Equal("2;3;6;7;9", db.Rows("SELECT x FROM t"));
    }
}
