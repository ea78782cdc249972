/*
 * Evaluates built-in SQL functions on a fresh in-memory connection per case.
 * ScalarFunctionsGiveTheirResults compares the single value, converted to text with the invariant
 * culture so decimals use '.', with the expected string. BadArgumentsAreSqlErrors expects a
 * SqlException carrying the given ErrorCode.
 */
using System.Globalization;
using TalleLin.Data;
using TalleLin.Tests.Provider;
using Xunit;

namespace TalleLin.Tests.Execution;

public class FunctionTests
{
    /// <summary>
    /// Each query joins several results with || so one row checks many functions. ROUND(2.345, 2)
    /// gives 2.35 for both the decimal literal and the e0 literal; ROUND(1250, -2) gives 1300;
    /// TRUNC(-2.789, 1) cuts toward zero to -2.7. SUBSTR's negative start counts from the end, so
    /// -5 on 'héllo wörld' starts at 'w' and 3 characters give 'wör'. LENGTH counts characters, so
    /// 'héllo' is 5. The DATEDIFF from 2024-01-01 to 2024-03-01 is 31 + 29 = 60 in that leap year.
    /// The arithmetic case adds 1024 + 4 + 2 + 3 + 2 = 1035.
    /// </summary>
    [Theory]
    [InlineData("SELECT ROUND(2.345, 2) || ' ' || ROUND(2.345e0, 2) || ' ' || ROUND(1250, -2) || ' ' || TRUNC(-2.789, 1)", "2.35 2.35 1300 -2.7")]
    [InlineData("SELECT SUBSTR('héllo wörld', -5, 3) || SUBSTR('abcde', 4, -2) || LENGTH('héllo') || INSTR('héllo', 'l')", "wörbc53")]
    [InlineData("SELECT '[' || TRIM('xxhixx', 'x') || LTRIM('  a  ') || ']'", "[hia  ]")]
    [InlineData("SELECT REPLACE('a-b-c', '-', '+') || REPEAT('ab', 2) || HEX('hi')", "a+b+cabab6869")]
    [InlineData("SELECT LPAD('7', 3, '0') || RPAD('abcdef', 3)", "007abc")]
    [InlineData("SELECT CONCAT_WS(', ', 'a', NULL, 2) || CONCAT('|', NULL, 1.5)", "a, 2|1.5")]
    [InlineData("SELECT SPLIT_PART('a,b,c', ',', -1) || SPLIT_PART('a,b,c', ',', 2) || SPLIT_PART('a,b', ',', 5)", "cb")]
    [InlineData("SELECT REGEXP_REPLACE('2024-01-31', '(\\d+)-(\\d+)-(\\d+)', '$3/$2/$1') || REGEXP_COUNT('a1b22', '\\d+') || REGEXP_SUBSTR('a1b22', '\\d{2}')", "31/01/2024222")]
    [InlineData("SELECT STRFTIME('%Y-%m-%d %j %W', DATEADD(month, 1, EOMONTH('2024-01-10'))) || ' ' || DATEDIFF(day, '2024-01-01', '2024-03-01')", "2024-02-29 060 09 60")]
    [InlineData("SELECT POWER(2, 10) + SQRT(16) + LOG(100) + LOG(10, 1000) + MOD(17, 5)", "1035")]
    [InlineData("SELECT IIF(2 > 1, 'yes', 'no') || COALESCE(NULLIF('a', 'a'), '-') || IIF(NULL, 1, 2.5) || MAX(1, 2.5, 2)", "yes-2.52.5")]
    [InlineData("SELECT JSON_SET(JSON_OBJECT('a', 1, 'b', NULL), '$.c', '[2]', '$.a', 'x')", "{\"a\":\"x\",\"b\":null,\"c\":[2]}")]
    [InlineData("SELECT HEX(FROM_BASE64('aGk='))", "6869")]
    public void ScalarFunctionsGiveTheirResults(string sql, string expected)
    {
        using var connection = Db.Memory();
        // Invariant conversion keeps the expected text independent of the machine's culture.
        Assert.Equal(expected, Convert.ToString(connection.Scalar(sql), CultureInfo.InvariantCulture));
    }

    [Theory]
    [InlineData("SELECT SUBSTR('a')", 2005)]
    [InlineData("SELECT LPAD(1, 2)", 2006)]
    [InlineData("SELECT REGEXP_LIKE('a', '(')", 2022)]
    [InlineData("SELECT REGEXP_LIKE('a', 'a', 'q')", 2022)]
    [InlineData("SELECT DATEADD(hour, 1, CAST('2024-01-01' AS DATE))", 2022)]
    [InlineData("SELECT JSON_OBJECT(NULL, 1)", 2022)]
    [InlineData("SELECT RAISE(ABORT, 'x')", 2017)]
    public void BadArgumentsAreSqlErrors(string sql, int code)
    {
        using var connection = Db.Memory();
        // Only the ErrorCode is compared, not the message text.
        Assert.Equal(code, Assert.Throws<SqlException>(() => connection.Scalar(sql)).ErrorCode);
    }
}
