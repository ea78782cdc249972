/*
 * Checks that three SQL faults each throw SqlException carrying its own code: a cut-off
 * expression, a missing table, and two values given to the one-column table t.
 */
using TalleLin.Data;
using Xunit;

namespace TalleLin.Tests;

public class SqlErrorCodeTests
{
    [Theory]
    [InlineData("SELECT 1 +", 1102)]
    [InlineData("SELECT * FROM missing", 2001)]
    [InlineData("INSERT INTO t VALUES (1, 2)", 2009)]
    public void SqlFaultReportsItsCode(string sql, int code)
    {
        using var connection = new TalleLinConnection("Data Source=:memory:");
        connection.Open();
        using var command = connection.CreateCommand();
        // Table t is created first, so the INSERT case reaches its value count instead of failing
        // on a missing table.
        command.CommandText = "CREATE TABLE t (a INTEGER)";
        command.ExecuteNonQuery();
        command.CommandText = sql;

        var error = Assert.Throws<SqlException>(() => command.ExecuteNonQuery());

        Assert.Equal(code, error.ErrorCode);
    }
}
