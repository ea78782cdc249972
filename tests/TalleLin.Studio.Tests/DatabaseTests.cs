using System.Data.Common;
using TalleLin.Studio.Services;
using Xunit;

namespace TalleLin.Studio.Tests;

public class DatabaseTests : StudioTest
{
    [Fact]
    public void EncryptedFileOpensOnlyWithItsKeyAfterRekeyAndCopy()
    {
        var file = PathOf("secret.tallelin");
        using (var created = StudioDatabase.Create(file, "k1"))
        {
            Assert.True(created.IsEncrypted);
            created.Execute("CREATE TABLE t (v TEXT); INSERT INTO t VALUES ('x')");
            created.Rekey("k2");
        }

        Assert.ThrowsAny<DbException>(() => StudioDatabase.Open(file, "k1"));
        Assert.ThrowsAny<DbException>(() => StudioDatabase.Open(file, null));
        using var reopened = StudioDatabase.Open(file, "k2");
        reopened.CopyTo(PathOf("copy.tallelin"), "k3");
        using var copy = StudioDatabase.Open(PathOf("copy.tallelin"), "k3");

        Assert.Equal("x", reopened.Scalar("SELECT v FROM t"));
        Assert.Equal("x", copy.Scalar("SELECT v FROM t"));
        Assert.True(copy.IsEncrypted);
    }

    [Fact]
    public void BackupAttachesWithItsSchemaAndTheFileChecksClean()
    {
        Db.Execute("CREATE TABLE a (id INTEGER PRIMARY KEY, name TEXT NOT NULL);"
            + "CREATE INDEX a_name ON a (name);"
            + "CREATE TABLE b (id INTEGER PRIMARY KEY, a_id INTEGER REFERENCES a (id) ON DELETE CASCADE);"
            + "CREATE VIEW v AS SELECT name FROM a;"
            + "CREATE TRIGGER a_ai AFTER INSERT ON a BEGIN SELECT 1; END;"
            + "INSERT INTO a VALUES (1, 'x')");

        Db.Backup(PathOf("backup.tallelin"));
        Db.Attach(PathOf("backup.tallelin"), "bak");
        var schema = Db.LoadSchema();

        Assert.Equal("x", Db.Scalar("SELECT name FROM bak.a"));
        Assert.Equal("bak", Assert.Single(Db.AttachedDatabases()).Schema);
        Assert.Equal(new[] { "ok" }, Db.IntegrityCheck());
        Assert.NotEmpty(Db.Explain("SELECT * FROM a WHERE name = 'x';"));
        Assert.Equal(StudioDatabase.PragmaNames, Db.Pragmas().Select(p => p.Option));

        var main = schema.Databases[0];
        Assert.Equal(new[] { "main", "bak" }, schema.Databases.Select(d => d.Alias));
        Assert.Equal(new[] { "a", "b" }, main.Tables.Where(t => !t.IsSystem).Select(t => t.Name));
        var a = main.Tables[0];
        Assert.Equal(new[] { true, true }, a.Columns.Select(c => c.NotNull));
        Assert.True(a.Columns[0].IsPrimaryKey);
        Assert.Equal(new[] { "name" }, Assert.Single(a.Indexes, i => i.Name == "a_name").Columns);
        var key = Assert.Single(main.Tables[1].ForeignKeys);
        Assert.Equal(("a", "a_id", "id", "CASCADE"), (key.Table, key.From.Single(), key.To.Single(), key.OnDelete));
        Assert.Equal("name", Assert.Single(Assert.Single(main.Views).Columns).Name);
        var trigger = Assert.Single(main.Triggers);
        Assert.Equal(("a", "AFTER", "INSERT"), (trigger.Table, trigger.Timing, trigger.Event));
        Assert.Contains(schema.Databases[1].Tables, t => t.Name == "a");
    }
}
