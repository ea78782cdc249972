using TalleLin.Data;
using TalleLin.Tests.Provider;
using Xunit;

namespace TalleLin.Tests.Sql;

public sealed class ExplainPragmaTests : IClassFixture<ExplainPragmaTests.Shop>
{
    public sealed class Shop : IDisposable
    {
        /// <summary>
        /// Foreign keys are off while the setup runs, so the child row with pid 9 goes in without a
        /// parent. foreign_key_check later reports it as table c, rowid 2, parent p. The UNIQUE
        /// name gives p an automatic index, and v's default of 1.5 shows up in table_info.
        /// </summary>
        internal FileDb Db { get; } = new(
            "PRAGMA foreign_keys = OFF;"
            + "CREATE TABLE p (id INTEGER PRIMARY KEY, name TEXT UNIQUE);"
            + "CREATE TABLE c (id INTEGER PRIMARY KEY, pid INTEGER REFERENCES p(id) ON DELETE CASCADE, v REAL NOT NULL DEFAULT 1.5);"
            + "CREATE INDEX cpv ON c(pid, v DESC);"
            + "INSERT INTO p VALUES (1, 'a'); INSERT INTO c (pid) VALUES (1), (9)");

        public void Dispose() => Db.Dispose();
    }

    private readonly FileDb _db;

    public ExplainPragmaTests(Shop shop) => _db = shop.Db;

    /// <summary>
    /// Plan rows read as step number, parent step and detail. PROJECT is step 1 under 0, and the
    /// SEARCH below it is step 2 under 1. EXPLAIN QUERY PLAN gives the same rows as EXPLAIN. The
    /// DELETE plan reaches c through index cpv, whose leading column is pid.
    /// </summary>
    [Theory]
    [InlineData("EXPLAIN SELECT name FROM p WHERE id = 1", "1|0|PROJECT;2|1|SEARCH p USING ROWID (rowid=?) FILTER (id = 1)")]
    [InlineData("EXPLAIN QUERY PLAN SELECT name FROM p WHERE id = 1", "1|0|PROJECT;2|1|SEARCH p USING ROWID (rowid=?) FILTER (id = 1)")]
    [InlineData("EXPLAIN DELETE FROM c WHERE pid = 1", "1|0|DELETE FROM c;2|1|PROJECT;3|2|SEARCH c USING COVERING INDEX cpv (pid=?) FILTER (pid = 1)")]
    [InlineData("EXPLAIN PRAGMA page_size", "1|0|PRAGMA page_size")]
    [InlineData("PRAGMA table_info(c)", "0|id|INTEGER|1|NULL|1|NULL;1|pid|INTEGER|0|NULL|0|NULL;2|v|REAL|1|1.5|0|NULL")]
    [InlineData("PRAGMA table_list", "main|p|table|2;main|c|table|3")]
    [InlineData("PRAGMA index_list(p)", "0|dravonix_autoindex_p_1|1|u")]
    [InlineData("PRAGMA index_info(cpv)", "0|1|pid|0|BINARY;1|2|v|1|BINARY")]
    [InlineData("PRAGMA foreign_key_list(c)", "0|0|p|pid|id|NO ACTION|CASCADE")]
    [InlineData("PRAGMA foreign_key_check", "c|2|p|0")]
    [InlineData("PRAGMA integrity_check", "ok")]
    [InlineData("PRAGMA page_size", "4096")]
    [InlineData("PRAGMA freelist_count", "0")]
    [InlineData("PRAGMA cache_size", "2000")]
    [InlineData("PRAGMA synchronous", "FULL")]
    [InlineData("PRAGMA foreign_keys", "0")]
    public void ExplainAndPragmaRows(string sql, string expected) => Assert.Equal(expected, _db.Rows(sql));

    /// <summary>
    /// The database file sits in a new temporary folder under the name db.tl. Only its ending and
    /// the shape of the numbers can be fixed.
    /// </summary>
    [Theory]
    [InlineData("PRAGMA database_list", "^0\\|main\\|.+db\\.tl$")]
    [InlineData("PRAGMA database_info", "^file\\|.+db\\.tl;format_version\\|1;page_size\\|4096;page_count\\|\\d+;")]
    [InlineData("PRAGMA page_count", "^[1-9]\\d*$")]
    [InlineData("PRAGMA schema_version", "^[1-9]\\d*$")]
    public void PragmaRowsOfTheFile(string sql, string pattern) => Assert.Matches(pattern, _db.Rows(sql));

    /// <summary>
    /// Each statement is refused on the shared database; page_size can be read, as the cases above
    /// do, but not set.
    /// </summary>
    [Theory]
    [InlineData("PRAGMA no_such_pragma")]
    [InlineData("PRAGMA page_size = 8192")]
    [InlineData("PRAGMA table_info(nope)")]
    public void PragmaRefused(string sql) => Assert.Throws<SqlException>(() => _db.Connection.Run(sql));
}
