/*
 * Checks that each unsupported construct is refused with code 1103, with a message naming the
 * feature and its position, and with the position also in the error's own fields. Nothing runs:
 * table a stays empty even for the INSERT case.
 */
using TalleLin.Data;
using TalleLin.Tests.Provider;
using Xunit;

namespace TalleLin.Tests.Sql;

public class RefusedSyntaxTests
{
    /// <summary>
    /// The column is 1-based and points at the first word of the construct. In "SELECT * FROM a
    /// RIGHT JOIN", RIGHT starts at column 17; for INSERT OR FAIL it is OR, at column 8.
    /// </summary>
    [Theory]
    [InlineData("SELECT * FROM a RIGHT JOIN a b ON a.id = b.id", "RIGHT JOIN", 17)]
    [InlineData("SELECT * FROM a FULL JOIN a b ON a.id = b.id", "FULL JOIN", 17)]
    [InlineData("SELECT * FROM a JOIN a b USING (id)", "JOIN ... USING", 26)]
    [InlineData("UPDATE a SET v = b.v FROM a b", "UPDATE ... FROM", 22)]
    [InlineData("INSERT OR FAIL INTO a VALUES (1, 'x')", "INSERT OR FAIL", 8)]
    [InlineData("CREATE TABLE w (id INTEGER PRIMARY KEY) WITHOUT ROWID", "WITHOUT", 41)]
    [InlineData("WITH m AS MATERIALIZED (SELECT 1) SELECT * FROM m", "MATERIALIZED", 11)]
    [InlineData("SELECT COUNT(*) FILTER (WHERE id > 1) FROM a", "FILTER (WHERE ...)", 17)]
    [InlineData("SELECT SUM(id) OVER (ORDER BY id GROUPS 1 PRECEDING) FROM a", "GROUPS", 34)]
    public void UnsupportedSyntaxFailsWithItsCode(string sql, string feature, int column)
    {
        using var db = new FileDb("CREATE TABLE a (id INTEGER PRIMARY KEY, v TEXT)");
        var error = Assert.Throws<SqlException>(() => db.Connection.Run(sql));
        Assert.Equal((1103, $"Not supported: {feature}. (line 1, column {column})", 1, column), (error.ErrorCode, error.Message, error.Line, error.Column));
        Assert.Equal(0L, db.Connection.Scalar("SELECT COUNT(*) FROM a"));
    }
}
