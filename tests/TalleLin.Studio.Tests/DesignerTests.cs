using TalleLin.Studio.Services;
using Xunit;

namespace TalleLin.Studio.Tests;

public class DesignerTests : StudioTest
{
    [Fact]
    public void DesignedTableIsCreatedThenAltered()
    {
        var design = TableDesign.New();
        design.Name = "items";
        design.Columns.Add(new ColumnDesign { Name = "title", Type = "TEXT", NotNull = true, Default = "'none'" });
        design.Indexes.Add(new IndexDesign { Columns = "title" });

        var create = TableSqlGenerator.Generate(design);
        Assert.Equal(new[]
        {
            "CREATE TABLE \"items\" (\n    \"id\" INTEGER PRIMARY KEY,\n    \"title\" TEXT NOT NULL DEFAULT 'none'\n)",
            "CREATE INDEX \"ix_items_title\" ON \"items\" (\"title\")",
        }, create);
        create.ForEach(sql => Db.Execute(sql));

        var loaded = TableDesign.From(Table("items"));
        Assert.True(loaded.Columns[1].IsExisting);
        loaded.Name = "products";
        loaded.Columns[1].Name = "name";
        loaded.Columns.Add(new ColumnDesign { Name = "price", Type = "DECIMAL(10,2)" });
        loaded.Indexes.Clear();

        var alter = TableSqlGenerator.Generate(loaded);
        Assert.Equal(new[]
        {
            "ALTER TABLE \"items\" RENAME COLUMN \"title\" TO \"name\"",
            "ALTER TABLE \"items\" ADD COLUMN \"price\" DECIMAL(10,2)",
            "DROP INDEX \"ix_items_title\"",
            "ALTER TABLE \"items\" RENAME TO \"products\"",
        }, alter);
        alter.ForEach(sql => Db.Execute(sql));
        Assert.Equal(new[] { "id", "name", "price" }, Table("products").Columns.Select(c => c.Name));
        Assert.DoesNotContain(Table("products").Indexes, i => i.Origin == "c");
    }

    [Fact]
    public void IndexTriggerAndRenameScriptsRunOnTheDatabase()
    {
        Db.Execute("CREATE TABLE c (id INTEGER PRIMARY KEY, name TEXT);"
            + "CREATE TABLE o (id INTEGER PRIMARY KEY, c_id INTEGER REFERENCES c (id));"
            + "CREATE VIEW names AS SELECT name FROM c");
        var c = Table("c");
        IndexColumnSpec[] columns = [new("name", true)];
        var index = IndexSql.SuggestName(c, columns, unique: true);

        Db.Execute(IndexSql.Create(c, index, true, columns));
        Db.Execute(TriggerSql.Template(c));
        c = Table("c");
        Db.Execute(IndexSql.Rename(c, c.Indexes.Single(i => i.Name == index), "by_name"));
        var schema = Db.LoadSchema();
        c = schema.AllTables.Single(t => t.Name == "c");

        Assert.Equal("ux_c_name", index);
        Assert.True(Assert.Single(c.Indexes, i => i.Name == "by_name").IsUnique);
        Assert.Equal(("AFTER", "INSERT"), (schema.AllTriggers.Single().Timing, schema.AllTriggers.Single().Event));
        Assert.Equal(new[] { "o", "names" }, TableRename.ReferencedBy(schema, c));
        Assert.NotNull(TableRename.Validate(schema, c, "O"));
        Assert.NotNull(TableRename.Validate(schema, c, "by_name"));
        Assert.NotNull(TableRename.Validate(schema, c, "dravonix_c"));
        Assert.Null(TableRename.Validate(schema, c, "clients"));

        // The engine refuses to rename c while the view uses it, which is why ReferencedBy lists it.
        Db.Execute(TableRename.Sql(schema.AllViews.Single(), "client_names"));
        Db.Execute(TableRename.Sql(schema.AllTables.Single(t => t.Name == "o"), "orders"));
        Assert.Equal(new[] { "client_names" }, Db.LoadSchema().AllViews.Select(v => v.Name));
        Assert.Equal("c", Table("orders").ForeignKeys.Single().Table);
    }

    [Fact]
    public void ViewDesignGivesSqlThatReadsBackIntoTheSameDesign()
    {
        Db.Execute("CREATE TABLE c (id INTEGER PRIMARY KEY, name TEXT);"
            + "CREATE TABLE o (id INTEGER PRIMARY KEY, c_id INTEGER REFERENCES c (id), total DECIMAL(10,2))");
        var design = new ViewDesign(Db.LoadSchema());
        var c = design.AddTable("c");
        var o = design.AddTable("o");
        // The foreign key suggests o.c_id = c.id; keeping every row of c makes it c LEFT JOIN o.
        Assert.Single(design.Joins).Type = DesignJoinType.Right;
        design.Toggle(c.Columns[1], true);
        design.Toggle(o.Columns[2], true);
        design.Find(o.Columns[2])!.Aggregate = "SUM";
        design.Find(c.Columns[1])!.Sort = "ASC";

        var sql = design.ToSql();
        Db.Execute("CREATE VIEW totals AS\n" + sql);
        var again = new ViewDesign(Db.LoadSchema());

        Assert.Equal("SELECT c.name,\n       SUM(o.total) AS sum_total\nFROM c\nLEFT JOIN o ON c.id = o.c_id\nGROUP BY c.name\nORDER BY c.name", sql);
        Assert.True(again.TryLoad(ViewDesign.SelectOf(Db.LoadSchema().AllViews.Single().Sql)));
        Assert.Equal(sql, again.ToSql());
        Assert.Equal(DesignJoinType.Left, Assert.Single(again.Joins).Type);
        Assert.False(again.TryLoad("SELECT name FROM c LIMIT 0"));
        Assert.Empty(again.Tables);
    }
}
