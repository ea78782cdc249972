using TalleLin.Tools;
using Xunit;

namespace TalleLin.Tests.Tools;

public class ValueTextTests : ToolsTest
{
    /// <summary>Text → ValueParser → ValueText.Plain gives the text back, and so does the value's SQL literal stored in a column of that type.</summary>
    [Theory]
    [InlineData("INTEGER", "-42")]
    [InlineData("BIGINT", "9007199254740993")]
    [InlineData("REAL", "1.5")]
    [InlineData("DECIMAL(10,2)", "12.34")]
    [InlineData("BOOLEAN", "TRUE")]
    [InlineData("DATETIME", "2024-03-05 10:20:30.5")]
    [InlineData("DATE", "2024-03-05")]
    [InlineData("GUID", "0f8fad5b-d9cb-469f-a165-70867728950e")]
    [InlineData("BLOB", "01FF")]
    [InlineData("VARCHAR(20)", " O'Brien ")]
    public void ParsedValueRoundTripsAsTextAndLiteral(string type, string text)
    {
        object value = ValueParser.Parse(text, type)!;
        Assert.Equal(text, ValueText.Plain(value));

        Exec($"CREATE TABLE r (v {type}); INSERT INTO r VALUES ({ValueText.Literal(value)})");
        Assert.Equal(text, ValueText.Plain(Rows("SELECT v FROM r")[0][0]));
    }
}
