/*
 * Creates tables c and o and a view on c, then runs the SQL that IndexSql, TriggerSql and
 * TableRename build against the same database and checks the schema reloaded afterwards. The
 * rename checks use that one reloaded schema, so the foreign key from o and the view on c both
 * count as c's dependants.
 */
using TalleLin.Studio.Services;
using Xunit;

namespace TalleLin.Studio.Tests;

public class DesignerTests : StudioTest
{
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
        // Read again so that c.Indexes holds the index created just above, which the rename looks
        // up by name.
        c = Table("c");
        Db.Execute(IndexSql.Rename(c, c.Indexes.Single(i => i.Name == index), "by_name"));
        var schema = Db.LoadSchema();
        c = schema.AllTables.Single(t => t.Name == "c");

        Assert.Equal("ux_c_name", index);
        Assert.True(Assert.Single(c.Indexes, i => i.Name == "by_name").IsUnique);
        Assert.Equal(("AFTER", "INSERT"), (schema.AllTriggers.Single().Timing, schema.AllTriggers.Single().Event));
        Assert.Equal(new[] { "o", "names" }, TableRename.ReferencedBy(schema, c));
        // Validate returns an error text for a clash and null for an accepted name. "O" is refused
        // because it matches the existing table o when case is ignored, and "clients" is accepted.
        Assert.NotNull(TableRename.Validate(schema, c, "O"));
        Assert.NotNull(TableRename.Validate(schema, c, "by_name"));
        Assert.NotNull(TableRename.Validate(schema, c, "dravonix_c"));
        Assert.Null(TableRename.Validate(schema, c, "clients"));

        // The engine refuses to rename c while the view uses it, which is why ReferencedBy lists it.
        Db.Execute(TableRename.Sql(schema.AllViews.Single(), "client_names"));
        Db.Execute(TableRename.Sql(schema.AllTables.Single(t => t.Name == "o"), "orders"));
        Assert.Equal(new[] { "client_names" }, Db.LoadSchema().AllViews.Select(v => v.Name));
        Assert.Equal("c", Table("orders").ForeignKeys.Single().Table);

        // A view renamed in an attached database stays in that database.
        Db.Execute("ATTACH DATABASE '" + PathOf("aux.tallelin") + "' AS aux; CREATE TABLE aux.p (x INTEGER); CREATE VIEW aux.px AS SELECT x FROM p");
        Db.Execute(TableRename.Sql(Db.LoadSchema().AllViews.Single(v => v.Schema == "aux"), "xs"));
        Assert.Equal("aux", Db.LoadSchema().AllViews.Single(v => v.Name == "xs").Schema);
    }
}
