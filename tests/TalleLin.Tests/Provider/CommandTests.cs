/*
 * Exercises the provider's ADO.NET-style command on in-memory connections. Tests run
 * multi-statement scripts and bind typed parameters, then read them back through typed getters,
 * including NULL handling. They also cover moving across result sets, closing the connection with
 * the reader, parameter name prefixes, Prepare, timeout and cancellation.
 */
using System.Data;
using TalleLin.Data;
using Xunit;

namespace TalleLin.Tests.Provider;

public class CommandTests
{
    [Fact]
    public void ScriptRunsEveryStatementAndReadsTypedValues()
    {
        using var connection = Db.Memory();
        // The script has one CREATE and two one-row INSERTs, and 2 is the count expected back.
        Assert.Equal(2, connection.Run(
            "CREATE TABLE t (id INTEGER PRIMARY KEY, name TEXT, price DECIMAL(10,2), at DATETIME, ok BOOLEAN, d DATE, g GUID, b BLOB, r REAL);" +
            "INSERT INTO t (id, name) VALUES (1, 'uno'); INSERT INTO t (id) VALUES (2)"));
        var guid = Guid.NewGuid();
        using (var update = new TalleLinCommand(
            "UPDATE t SET price = @price, at = @at, ok = @ok, d = @d, g = @g, b = @b, r = @r WHERE id = 1", connection))
        {
            update.Parameters.AddWithValue("@price", 12.50m);
            // Written as UTC and compared later with an unspecified-kind value; DateTime equality
            // ignores Kind, so only the ticks must match.
            update.Parameters.AddWithValue("@at", new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc));
            update.Parameters.AddWithValue("@ok", true);
            update.Parameters.AddWithValue("@d", new DateOnly(2024, 1, 2));
            update.Parameters.AddWithValue("@g", guid);
            update.Parameters.AddWithValue("@b", new byte[] { 1, 2, 3 });
            update.Parameters.AddWithValue("@r", 0.5);
            Assert.Equal(1, update.ExecuteNonQuery());
        }
        Assert.Equal(2L, connection.Scalar("SELECT COUNT(*) FROM t"));

        // One reader walks both SELECT results; the UPDATE between them yields no result set but
        // counts toward RecordsAffected.
        using var command = new TalleLinCommand(
            "SELECT id, name, price, at, ok, d, g, b, r FROM t ORDER BY id; UPDATE t SET name = 'x'; SELECT name FROM t WHERE id = 2",
            connection);
        using (var reader = command.ExecuteReader())
        {
            Assert.True(reader.Read());
            Assert.Equal((1, "uno", 12.50m, new DateTime(2024, 1, 2, 3, 4, 5), true),
                (reader.GetInt32(0), reader.GetString(1), reader.GetDecimal(2), reader.GetDateTime(3), reader.GetBoolean(4)));
            Assert.Equal((new DateOnly(2024, 1, 2), guid, 0.5), (reader.GetFieldValue<DateOnly>(5), reader.GetGuid(6), reader.GetDouble(8)));
            Assert.Equal(new byte[] { 1, 2, 3 }, (byte[])reader.GetValue(7));
            Assert.True(reader.Read());
            // Row 2 has NULL price and name. Nullable reads give null and GetValue gives DBNull,
            // while non-nullable reads throw InvalidCastException.
            Assert.Null(reader.GetFieldValue<decimal?>(2));
            Assert.Equal(DBNull.Value, reader.GetValue(2));
            Assert.Throws<InvalidCastException>(() => reader.GetDecimal(2));
            Assert.Throws<InvalidCastException>(() => reader.GetFieldValue<int>(1));
            Assert.False(reader.Read());

            // By the final SELECT the UPDATE has run, so row 2's name is x.
            Assert.True(reader.NextResult());
            Assert.True(reader.Read());
            Assert.Equal("x", reader.GetString(0));
            Assert.False(reader.NextResult());
            reader.Close();
            // Read after Close: the UPDATE changed both rows.
            Assert.Equal(2, reader.RecordsAffected);
        }

        // With CloseConnection, closing the reader closes its connection too.
        using var closing = new TalleLinCommand("SELECT 1", connection).ExecuteReader(CommandBehavior.CloseConnection);
        closing.Close();
        Assert.Equal(ConnectionState.Closed, connection.State);
    }

    [Fact]
    public void NamedParametersTakeAnyPrefixAndAMissingOneIsRefused()
    {
        using var connection = Db.Memory();
        using var command = new TalleLinCommand("SELECT @a + $a + :a", connection);
        command.Parameters.AddWithValue("a", 2);
        // One parameter named a, without a prefix, matches @a, $a and :a: 2 + 2 + 2 gives 6,
        // returned as a long.
        Assert.Equal(6L, command.ExecuteScalar());

        command.Parameters.Clear();
        command.Parameters.AddWithValue("@b", 2);
        // @b is unused and a is missing, so execution is refused.
        Assert.Throws<SqlException>(() => command.ExecuteScalar());

        command.Parameters[0].ParameterName = "@a";
        // Renamed to @a, the parameter is still found by the bare name a. A plain object value
        // cannot be bound, and the error names '@a'.
        command.Parameters["a"].Value = new object();
        Assert.Contains("'@a'", Assert.Throws<TalleLinException>(() => command.ExecuteScalar()).Message);
    }

    [Fact]
    public void PrepareParsesWithoutRunningAndTimeoutAndCancelStopACommand()
    {
        using var connection = Db.Memory();
        connection.Run("CREATE TABLE t (x INTEGER)");
        using var insert = new TalleLinCommand("INSERT INTO t VALUES (1)", connection);
        // Prepare only parses: the count stays 0 until the command runs. A misspelled keyword
        // fails at Prepare itself.
        insert.Prepare();
        Assert.Equal(0L, connection.Scalar("SELECT COUNT(*) FROM t"));
        Assert.Equal(1, insert.ExecuteNonQuery());
        Assert.Throws<SqlException>(() => new TalleLinCommand("SELEC 1", connection).Prepare());

        // The recursive CTE has no stop condition, so only the timeout or a cancel ends it.
        const string endless = "WITH RECURSIVE c(n) AS (SELECT 1 UNION ALL SELECT n + 1 FROM c) SELECT COUNT(*) FROM c";
        using var timed = new TalleLinCommand(endless, connection) { CommandTimeout = 1 };
        Assert.Throws<TalleLinException>(() => timed.ExecuteScalar());
        Assert.Throws<ArgumentOutOfRangeException>(() => timed.CommandTimeout = -1);

        using var cancelled = new TalleLinCommand(endless, connection) { CommandTimeout = 20 };
        var started = DateTime.UtcNow;
        // Cancel comes from another thread after 200 ms. The 20-second timeout and the 10-second
        // bound show that the cancel, not the timeout, ended the command.
        _ = Task.Delay(200).ContinueWith(_ => cancelled.Cancel());
        var error = Record.Exception(() => cancelled.ExecuteScalar());
        Assert.IsAssignableFrom<OperationCanceledException>(error);
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(10));
    }
}
