/*
 * Checks how SQL text is split into tokens and how malformed text is reported. Each bad input must
 * throw EngineException with its code and the 1-based line and column where the fault starts. Each
 * well-formed token must come back with its kind, its text without quotes, prefix or doubled
 * quote, and its position.
 */
using TalleLin.Engine;
using TalleLin.Sql;
using Xunit;

namespace TalleLin.Tests.Sql;

public class SqlLexerTests
{
    public static IEnumerable<object[]> Malformed()
    {
        yield return ["SELECT 'abc", 1002, 1, 8];
        yield return ["SELECT \"col", 1003, 1, 8];
        yield return ["SELECT 1 /* open", 1004, 1, 10];
        yield return ["SELECT X'ABC'", 1006, 1, 8];
        yield return ["SELECT ?", 1007, 1, 8];
        yield return ["SELECT 1\n  FROM t # x", 1001, 2, 10];
        yield return [new string(' ', SqlErrors.MaxStatementLength + 1), 1201, 1, 1];
    }

    /// <summary>
    /// The rows come from a method rather than InlineData, because the over-long string is built at
    /// run time and attribute arguments must be constants.
    /// </summary>
    [Theory]
    [MemberData(nameof(Malformed), DisableDiscoveryEnumeration = true)]
    public void MalformedTextFailsWithCodeAndPosition(string sql, int code, int line, int column)
    {
        var error = Assert.Throws<EngineException>(() => SqlParser.ParseScript(sql));

        Assert.Equal((code, line, column), (error.ErrorCode, error.Line, error.Column));
    }

    [Theory]
    [InlineData("'it''s'", nameof(TokenKind.String), "it's")]
    [InlineData("\"a\"\"b\"", nameof(TokenKind.Identifier), "a\"b")]
    [InlineData("x'0aFF'", nameof(TokenKind.Blob), "0aFF")]
    [InlineData("12", nameof(TokenKind.Integer), "12")]
    [InlineData(".5", nameof(TokenKind.Decimal), ".5")]
    [InlineData("1.5e-3", nameof(TokenKind.Real), "1.5e-3")]
    [InlineData("$p1", nameof(TokenKind.Parameter), "p1")]
    [InlineData(":p", nameof(TokenKind.Parameter), "p")]
    [InlineData("->>", nameof(TokenKind.DoubleArrow), "->>")]
    [InlineData("!=", nameof(TokenKind.NotEqual), "!=")]
    [InlineData("||", nameof(TokenKind.Concat), "||")]
    public void TokenReadsItsKindAndText(string sql, string kind, string text)
    {
        var tokens = SqlLexer.Tokenize("-- note\n" + sql + " /* end */");

        Assert.Equal(2, tokens.Count);
        Assert.Equal((kind, text, 2, 1), (tokens[0].Kind.ToString(), tokens[0].Text, tokens[0].Position.Line, tokens[0].Position.Column));
        Assert.Equal(TokenKind.EndOfInput, tokens[1].Kind);
    }
}
