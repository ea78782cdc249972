/*
 * Attaches a file, an in-memory and a keyed database to a file database and queries across them.
 * Rows prints each result as "x|one;z|three". The aux join keeps only t ids 1 and 3, because u has
 * no row for 2. After DETACH, a name no longer resolves and querying it throws SqlException. The
 * keyed file accepts only the key it was created with.
 */
using System.Data.Common;
using TalleLin.Data;
using TalleLin.Tests.Provider;
using Xunit;

namespace TalleLin.Tests.Sql;

public class AttachTests
{
    [Fact]
    public void AttachedFileMemoryAndKeyedDatabasesJoinMainAndDetach()
    {
        using var db = new FileDb("CREATE TABLE t (id INTEGER PRIMARY KEY, a TEXT); INSERT INTO t (a) VALUES ('x'), ('y'), ('z')");
        var folder = Path.GetDirectoryName(db.Connection.DataSource)!;
        using var attach = new TalleLinCommand("ATTACH DATABASE @file AS aux", db.Connection);
        // The file path is passed as a parameter, while later ATTACH statements put the path in a
        // literal.
        attach.Parameters.AddWithValue("@file", Path.Combine(folder, "aux.tl"));
        attach.ExecuteNonQuery();
        db.Connection.Run("CREATE TABLE aux.u (tid INTEGER, note TEXT); INSERT INTO aux.u VALUES (1, 'one'), (3, 'three')");
        Assert.Equal("x|one;z|three", db.Rows("SELECT t.a, u.note FROM main.t JOIN aux.u ON u.tid = t.id ORDER BY t.id"));

        db.Connection.Run("ATTACH ':memory:' AS mem; CREATE TABLE mem.m (v INTEGER); INSERT INTO mem.m VALUES (42)");
        Assert.Equal("42", db.Rows("SELECT v FROM mem.m"));
        db.Connection.Run("DETACH mem; DETACH DATABASE aux");
        Assert.Throws<SqlException>(() => db.Rows("SELECT v FROM mem.m"));

        var encrypted = Path.Combine(folder, "enc.tl");
        db.Connection.Run($"ATTACH '{encrypted}' AS enc KEY 'secret'; CREATE TABLE enc.e (s TEXT); INSERT INTO enc.e VALUES ('hidden'); DETACH enc");
        // ThrowsAny accepts any DbException subtype for both a wrong key and a missing key.
        Assert.ThrowsAny<DbException>(() => db.Connection.Run($"ATTACH '{encrypted}' AS enc KEY 'wrong'"));
        Assert.ThrowsAny<DbException>(() => db.Connection.Run($"ATTACH '{encrypted}' AS enc"));
        db.Connection.Run($"ATTACH '{encrypted}' AS enc KEY 'secret'");
        // Reattaching with the right key reads the row written before the detach.
        Assert.Equal("hidden", db.Rows("SELECT s FROM enc.e"));
    }
}
