/*
 * Checks the server dialects in both directions. MapToServer plus CreateTableSql turn a TalleLin
 * column list into each engine's CREATE TABLE, and MapToDravonix turns server column descriptions
 * into TalleLin types, setting HasWarning only for the cases marked true. Dialects.For picks the
 * dialect for a ServerEngine value.
 */
using TalleLin.Studio.Interop;
using Xunit;

namespace TalleLin.Studio.Tests;

public class DialectTests
{
    /// <summary>A TalleLin table as ServerTransfer.DescribeDravonix reports it.</summary>
    private static readonly RemoteColumn[] Sale =
    [
        new(0, "Id", "INTEGER", typeof(long), null, null, null, false),
        new(1, "Name", "VARCHAR(40)", typeof(string), 40, null, null, null),
        new(2, "Price", "DECIMAL(12,2)", typeof(decimal), null, 12, 2, null),
        new(3, "Paid", "BOOLEAN", typeof(bool), null, null, null, null),
        new(4, "At", "DATETIME", typeof(DateTime), null, null, null, null),
        new(5, "Photo", "BLOB", typeof(byte[]), null, null, null, null),
        new(6, "Note", "TEXT", typeof(string), null, null, null, null),
    ];

    /// <summary>
    /// Column names keep their case on SQL Server and MySQL, are lower-cased on PostgreSQL and
    /// upper-cased on Oracle and Db2, while the schema and table parsed from "s.Sale" keep their
    /// case everywhere. Only Id, whose last RemoteColumn argument is false rather than null, gets
    /// NOT NULL.
    /// </summary>
    [Theory]
    [InlineData(ServerEngine.SqlServer, "[s].[Sale]", "[Id] BIGINT NOT NULL|[Name] NVARCHAR(40)|[Price] DECIMAL(12,2)|[Paid] BIT|[At] DATETIME2|[Photo] VARBINARY(MAX)|[Note] NVARCHAR(MAX)", "[a\"b]]c`d]")]
    [InlineData(ServerEngine.MySql, "`s`.`Sale`", "`Id` BIGINT NOT NULL|`Name` VARCHAR(40)|`Price` DECIMAL(12,2)|`Paid` TINYINT(1)|`At` DATETIME(6)|`Photo` LONGBLOB|`Note` LONGTEXT", "`a\"b]c``d`")]
    [InlineData(ServerEngine.PostgreSql, "\"s\".\"Sale\"", "\"id\" bigint NOT NULL|\"name\" varchar(40)|\"price\" numeric(12,2)|\"paid\" boolean|\"at\" timestamp|\"photo\" bytea|\"note\" text", "\"a\"\"b]c`d\"")]
    [InlineData(ServerEngine.Oracle, "\"s\".\"Sale\"", "\"ID\" NUMBER(19) NOT NULL|\"NAME\" NVARCHAR2(40)|\"PRICE\" NUMBER(12,2)|\"PAID\" NUMBER(1)|\"AT\" TIMESTAMP|\"PHOTO\" BLOB|\"NOTE\" NCLOB", "\"a\"\"b]c`d\"")]
    [InlineData(ServerEngine.Db2, "\"s\".\"Sale\"", "\"ID\" BIGINT NOT NULL|\"NAME\" VARCHAR(40)|\"PRICE\" DECIMAL(12,2)|\"PAID\" SMALLINT|\"AT\" TIMESTAMP|\"PHOTO\" BLOB|\"NOTE\" CLOB", "\"a\"\"b]c`d\"")]
    public void ExportCreatesTheTableInTheServersTypes(ServerEngine engine, string table, string columns, string quoted)
    {
        var dialect = Dialects.For(engine);

        var sql = dialect.CreateTableSql(RemoteTable.Parse("s.Sale"), ServerTransfer.MapToServer(dialect, Sale));

        Assert.Equal(engine, dialect.Engine);
        // The columns string uses | as a separator, so two columns a|b are expected as "CREATE
        // TABLE t (\n    a,\n    b\n)".
        Assert.Equal("CREATE TABLE " + table + " (\n    " + columns.Replace("|", ",\n    ") + "\n)", sql);
        // Only the engine's own closing quote is doubled: ] on SQL Server, the backtick on MySQL
        // and the double quote on the rest. The other two quote characters pass through unchanged.
        Assert.Equal(quoted, dialect.QuoteIdentifier("a\"b]c`d"));
    }

    /// <summary>
    /// Sizes and precisions steer the choice. SQL Server nvarchar of size -1 becomes TEXT but size
    /// 80 becomes VARCHAR(80); Oracle NUMBER(1,0) becomes BOOLEAN and NUMBER(10,0) becomes INTEGER;
    /// a MySQL DECIMAL(38,6) comes out as DECIMAL(28,6) with a warning.
    /// </summary>
    [Theory]
    [InlineData(ServerEngine.SqlServer, "money", typeof(decimal), null, 19, 4, "DECIMAL(19,4)", false)]
    [InlineData(ServerEngine.SqlServer, "datetimeoffset", typeof(DateTimeOffset), null, null, null, "DATETIME", true)]
    [InlineData(ServerEngine.SqlServer, "nvarchar", typeof(string), -1, null, null, "TEXT", false)]
    [InlineData(ServerEngine.SqlServer, "nvarchar", typeof(string), 80, null, null, "VARCHAR(80)", false)]
    [InlineData(ServerEngine.MySql, "JSON", typeof(string), null, null, null, "TEXT", true)]
    [InlineData(ServerEngine.MySql, "YEAR", typeof(short), null, null, null, "INTEGER", false)]
    [InlineData(ServerEngine.MySql, "DECIMAL", typeof(decimal), null, 38, 6, "DECIMAL(28,6)", true)]
    [InlineData(ServerEngine.PostgreSql, "timestamp with time zone", typeof(DateTime), null, null, null, "DATETIME", true)]
    [InlineData(ServerEngine.PostgreSql, "date", typeof(DateTime), null, null, null, "DATE", false)]
    [InlineData(ServerEngine.Oracle, "NUMBER", typeof(decimal), null, 1, 0, "BOOLEAN", false)]
    [InlineData(ServerEngine.Oracle, "NUMBER", typeof(decimal), null, 10, 0, "INTEGER", false)]
    [InlineData(ServerEngine.Oracle, "RAW", typeof(byte[]), 16, null, null, "GUID", false)]
    [InlineData(ServerEngine.Db2, "CHAR", typeof(string), 36, null, null, "GUID", false)]
    [InlineData(ServerEngine.Db2, "XML", typeof(string), null, null, null, "TEXT", true)]
    public void ImportMapsServerTypesOntoTalleLin(ServerEngine engine, string type, Type clr, int? size, int? precision, int? scale, string expected, bool warns)
    {
        var column = new RemoteColumn(0, "c", type, clr, size, precision, scale, null);

        var map = ServerTransfer.MapToDravonix(Dialects.For(engine), [column]).Single();

        Assert.Equal(expected, map.TargetType);
        Assert.Equal(warns, map.HasWarning);
    }

    [Fact]
    public void OracleSyncStatementsCarryColonMarkers()
    {
        // DatabaseSync writes Marker(i) into its UPDATE, INSERT and DELETE and adds each parameter
        // under MarkerName(i).
        var oracle = (DatabaseDialect)Dialects.For(ServerEngine.Oracle);

        // Marker includes the leading colon that goes into the SQL text, and MarkerName is the
        // same name without it.
        Assert.Equal((":p0", ":p3", "p3"), (oracle.Marker(0), oracle.Marker(3), oracle.MarkerName(3)));
    }
}
