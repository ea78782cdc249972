/*
 * Checks schema metadata. GetSchema with no argument lists six collections; named collections take
 * restriction arrays whose null entries leave that position unrestricted; an unknown collection
 * name throws ArgumentException. The second test reads a reader's schema table on an empty table
 * and expects each row to agree with the reader's own field types, base table and column, sizes
 * and precision.
 */
using System.Data;
using TalleLin.Data;
using Xunit;

namespace TalleLin.Tests.Provider;

public class SchemaTests
{
    [Fact]
    public void GetSchemaListsEveryCollection()
    {
        using var connection = Db.Memory();
        connection.Run("CREATE TABLE t (id INTEGER PRIMARY KEY, name TEXT NOT NULL); CREATE INDEX ix ON t (name DESC);" +
                       "CREATE VIEW v AS SELECT id FROM t;" +
                       "CREATE TRIGGER tr AFTER INSERT ON t BEGIN UPDATE t SET name = name WHERE id = NEW.id; END");

        Assert.Equal(6, connection.GetSchema().Rows.Count);
        Assert.Contains(connection.GetSchema("Tables").Rows.Cast<DataRow>(), row => (string)row["TABLE_NAME"] == "t");
        // [null, "t"] restricts by table name only. Columns come back in declaration order, so
        // index 0 is id and index 1 is name.
        var columns = connection.GetSchema("Columns", [null, "t"]).Rows.Cast<DataRow>().ToList();
        Assert.Equal(("id", true), ((string)columns[0]["COLUMN_NAME"], (bool)columns[0]["PRIMARY_KEY"]));
        Assert.Equal(("name", false), ((string)columns[1]["COLUMN_NAME"], (bool)columns[1]["IS_NULLABLE"]));
        var index = connection.GetSchema("Indexes", [null, "t", "ix"]).Rows[0];
        // The COLUMNS value keeps the DESC direction from the index definition.
        Assert.Equal("name DESC", index["COLUMNS"]);
        Assert.Equal("v", connection.GetSchema("Views").Rows[0]["TABLE_NAME"]);
        var trigger = connection.GetSchema("Triggers", [null, "t"]).Rows[0];
        Assert.Equal(("tr", "AFTER", "INSERT"), ((string)trigger["TRIGGER_NAME"], (string)trigger["TIMING"], (string)trigger["EVENT"]));
        Assert.Throws<ArgumentException>(() => connection.GetSchema("Sequences"));
    }

    [Fact]
    public void GetSchemaTableDescribesEachResultColumnLikeTheReader()
    {
        using var connection = Db.Memory();
        connection.Run("CREATE TABLE t (id INTEGER PRIMARY KEY, name VARCHAR(20) NOT NULL, price DECIMAL(8,2))");
        // Table t has no rows, so the schema comes entirely from the declared columns and the
        // expression, not from data.
        using var reader = new TalleLinCommand("SELECT id, name, price, 1.5 AS half FROM t", connection).ExecuteReader();
        var rows = reader.GetSchemaTable().Rows.Cast<DataRow>().ToList();

        for (var i = 0; i < rows.Count; i++)
            Assert.Equal(reader.GetFieldType(i), rows[i]["DataType"]);
        // INTEGER maps to long, VARCHAR to string and DECIMAL to decimal.
        Assert.Equal(new[] { typeof(long), typeof(string), typeof(decimal) }, rows.Take(3).Select(row => (Type)row["DataType"]));
        Assert.Equal(("t", "id", true), ((string)rows[0]["BaseTableName"], (string)rows[0]["BaseColumnName"], (bool)rows[0]["IsKey"]));
        // VARCHAR(20) gives a ColumnSize of 20, and NOT NULL makes AllowDBNull false.
        Assert.Equal((20, false), ((int)rows[1]["ColumnSize"], (bool)rows[1]["AllowDBNull"]));
        Assert.Equal(((short)8, (short)2), ((short)rows[2]["NumericPrecision"], (short)rows[2]["NumericScale"]));
        // The literal 1.5 has no base column, so it is marked as an expression and named by its
        // alias.
        Assert.Equal(("half", true), ((string)rows[3]["ColumnName"], (bool)rows[3]["IsExpression"]));
    }
}
