/*
 * Checks that a script splits into its statements and that SqlFormatter writes a parsed statement
 * back as SQL text without its comments. It also checks that words starting a clause after a table
 * or column name stay clause words, so the text formats back unchanged.
 */
using TalleLin.Sql;
using TalleLin.Sql.Ast;
using Xunit;

namespace TalleLin.Tests.Sql;

public class SqlParserTests
{
    [Fact]
    public void ScriptBecomesStatementsThatFormatBack()
    {
        // The semicolons split the script into three statements, the line comment between them
        // counts as none, and the block comment inside the SELECT is gone from its formatted text.
        var statements = SqlParser.ParseScript(
            "CREATE TABLE t (id INTEGER PRIMARY KEY, name TEXT);\n-- rows\nINSERT INTO t (name) VALUES ('O''Brien');\n"
            + "SELECT t.name AS n FROM t /* filter */ WHERE id >= 1;");

        Assert.Equal(3, statements.Count);
        Assert.IsType<InsertStatement>(statements[1]);
        Assert.Equal("SELECT t.name AS n FROM t WHERE id >= 1", SqlFormatter.Format(statements[2]));
    }

    /// <summary>
    /// If WHERE, LEFT, UNION, SET or RETURNING were read as an alias of the name before it, the
    /// formatted text would differ from the input. "from" and "key" in double quotes are column
    /// names.
    /// </summary>
    [Theory]
    [InlineData("SELECT a FROM t WHERE a > 1")]
    [InlineData("SELECT a FROM t LEFT JOIN u ON t.id = u.id")]
    [InlineData("SELECT a FROM t UNION SELECT b FROM u ORDER BY a LIMIT 2 OFFSET 1")]
    [InlineData("UPDATE t SET a = 1")]
    [InlineData("DELETE FROM t RETURNING a")]
    [InlineData("SELECT \"from\", \"key\" FROM t")]
    public void ClauseWordIsNeverAnAlias(string sql)
    {
        Assert.Equal(sql, SqlFormatter.Format(SqlParser.ParseStatement(sql)));
    }
}
