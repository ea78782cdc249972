using TalleLin.Data;
using Xunit;

namespace TalleLin.Tests.Provider;

public class ErrorTests
{
    [Fact]
    public void SyntaxErrorCarriesItsLineAndColumn()
    {
        using var connection = Db.Memory();
        var error = Assert.Throws<SqlException>(() => connection.Run("SELECT 1;\n  SELEC 2"));
        Assert.Equal((2, 3), (error.Line, error.Column));
        Assert.NotEqual(0, error.ErrorCode);
    }

    [Theory]
    [InlineData("INSERT INTO t VALUES (1, 'a'), (1, 'b')")]
    [InlineData("INSERT INTO t VALUES (2, NULL)")]
    public void ConstraintViolationHasItsOwnType(string sql)
    {
        using var connection = Db.Memory();
        connection.Run("CREATE TABLE t (id INTEGER PRIMARY KEY, name TEXT NOT NULL)");
        Assert.Throws<ConstraintViolationException>(() => connection.Run(sql));
    }
}
