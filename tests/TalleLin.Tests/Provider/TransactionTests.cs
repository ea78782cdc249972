/*
 * Drives one in-memory table through several TalleLinTransaction outcomes. Value 1 is committed; 2
 * is rolled back; 3 is dropped when its transaction is disposed without a commit; 10 and 12 are
 * kept while 11 is undone by rolling back to savepoint "s". Values therefore returns "1,10,12".
 * Ending a transaction twice, or ending one that SQL already ended, throws
 * InvalidOperationException.
 */
using TalleLin.Data;
using Xunit;

namespace TalleLin.Tests.Provider;

public class TransactionTests
{
    [Fact]
    public void CommitKeepsRollbackAndDisposeDropAndSavepointsRollBackToAPoint()
    {
        using var connection = Db.Memory();
        connection.Run("CREATE TABLE t (x INTEGER)");

        var committed = connection.BeginTransaction();
        connection.Run("INSERT INTO t VALUES (1)", committed);
        committed.Commit();
        Assert.Throws<InvalidOperationException>(() => committed.Commit());

        using (var rolledBack = connection.BeginTransaction())
        {
            connection.Run("INSERT INTO t VALUES (2)", rolledBack);
            rolledBack.Rollback();
        }
        using (var disposed = connection.BeginTransaction())
            connection.Run("INSERT INTO t VALUES (3)", disposed);

        using (var saved = connection.BeginTransaction())
        {
            connection.Run("INSERT INTO t VALUES (10)", saved);
            saved.Save("s");
            connection.Run("INSERT INTO t VALUES (11)", saved);
            saved.Rollback("s");
            connection.Run("INSERT INTO t VALUES (12)", saved);
            saved.Commit();
        }
        Assert.Equal("1,10,12", string.Join(",", Values(connection)));

        var endedBySql = connection.BeginTransaction();
        connection.Run("COMMIT", endedBySql);
        // A newer transaction is open, yet the object already ended by the SQL COMMIT must still
        // refuse Rollback instead of acting on the newer one.
        using (connection.BeginTransaction())
            Assert.Throws<InvalidOperationException>(() => endedBySql.Rollback());
    }

    private static List<long> Values(TalleLinConnection connection)
    {
        using var reader = new TalleLinCommand("SELECT x FROM t ORDER BY x", connection).ExecuteReader();
        var values = new List<long>();
        while (reader.Read()) values.Add(reader.GetInt64(0));
        return values;
    }
}
