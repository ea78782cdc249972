/*
 * Checks collations on a NOCASE column that carries a unique index. ORDER BY tag COLLATE NOCASE
 * gives A, b, C, where a plain ordinal order would put "b" after "C". ES_CI_AI finds 'José' when
 * comparing with 'jose'. The unique index also applies NOCASE, so inserting 'ABC' collides with
 * 'abc' and throws ConstraintViolationException.
 */
using TalleLin.Data;
using Xunit;

namespace TalleLin.Tests.Sql;

public class CollationTests
{
    [Fact]
    public void CollationsOrderMatchAndKeepUniqueness()
    {
        using var connection = new TalleLinConnection("Data Source=:memory:");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "CREATE TABLE p (name TEXT COLLATE NOCASE, tag TEXT); CREATE UNIQUE INDEX p_name ON p (name);"
            + "INSERT INTO p (name, tag) VALUES ('abc', 'b'), ('José', 'A'), ('Bob', 'C');";
        command.ExecuteNonQuery();

        command.CommandText = "SELECT tag FROM p ORDER BY tag COLLATE NOCASE";
        var tags = new List<string>();
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
                tags.Add(reader.GetString(0));
        }

        Assert.Equal(["A", "b", "C"], tags);
        command.CommandText = "SELECT COUNT(*) FROM p WHERE name = 'jose' COLLATE ES_CI_AI";
        Assert.Equal(1L, Convert.ToInt64(command.ExecuteScalar()));
        command.CommandText = "INSERT INTO p (name, tag) VALUES ('ABC', 'D')";
        Assert.Throws<ConstraintViolationException>(() => command.ExecuteNonQuery());
    }
}
