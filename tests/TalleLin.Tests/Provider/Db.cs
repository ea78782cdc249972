/*
 * Helpers for the provider tests. Memory opens a new in-memory connection that the caller must
 * dispose. Run and Scalar create and dispose one command per call. Run can enlist the command in a
 * transaction and returns ExecuteNonQuery's count.
 */
using TalleLin.Data;

namespace TalleLin.Tests.Provider;

/// <summary>Opens private in-memory databases and runs one-line commands on them.</summary>
internal static class Db
{
    public static TalleLinConnection Memory()
    {
        var connection = new TalleLinConnection("Data Source=:memory:");
        connection.Open();
        return connection;
    }

    public static int Run(this TalleLinConnection connection, string sql, TalleLinTransaction? transaction = null)
    {
        using var command = new TalleLinCommand(sql, connection) { Transaction = transaction };
        return command.ExecuteNonQuery();
    }

    public static object? Scalar(this TalleLinConnection connection, string sql)
    {
        using var command = new TalleLinCommand(sql, connection);
        return command.ExecuteScalar();
    }
}
