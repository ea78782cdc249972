/*
 * Finds the database named in a connection string, probes whether opening it fails because it is
 * missing, and creates it through a server-level connection. IsMissingAsync and CreateAsync both
 * read the name through Name, and CreateAsync throws when it is absent.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace TalleLin.Studio.Interop;

public static class ServerDatabase
{
    public static string? Name(string connectionString)
    {
        // "Database" wins over "Initial Catalog"; empty values are skipped, but a value of only
        // spaces trims to an empty string.
        DbConnectionStringBuilder builder = new() { ConnectionString = connectionString };
        foreach (string keyword in new[] { "Database", "Initial Catalog" })
        {
            if (builder.TryGetValue(keyword, out object? value) && value is string name && name.Length > 0)
                return name.Trim();
        }
        return null;
    }

    /// <summary>
    /// Only SQL Server error number 4060 or MySQL error code 1049 counts; any other exception gives
    /// false.
    /// </summary>
    public static bool IsMissing(System.Exception exception) => exception switch
    {
        SqlException sql => sql.HasNumber(4060),
        MySqlConnector.MySqlException mysql => mysql.Number == 1049,
        _ => false
    };

    /// <summary>
    /// Any entry in the error collection can match, with the exception's own Number as the
    /// fallback.
    /// </summary>
    static bool HasNumber(this SqlException exception, int number)
    {
        foreach (object? item in exception.Errors)
        {
            if (((SqlError)item).Number == number)
                return true;
        }
        return exception.Number == number;
    }

    public static async Task<bool> IsMissingAsync(IDatabaseDialect dialect, string connectionString, CancellationToken cancellationToken)
    {
        string? name = Name(connectionString);
        // No name means nothing to probe; at the catch below, open errors other than a missing
        // database propagate to the caller.
        if (name == null)
            return false;
        await using DbConnection connection = dialect.CreateConnection(connectionString);
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            return false;
        }
        catch (DbException error) when (IsMissing(error))
        {
            return true;
        }
    }

    public static string CreateSql(IDatabaseDialect dialect, string name) =>
        $"CREATE DATABASE {dialect.QuoteIdentifier(name)}";

    public static async Task CreateAsync(IDatabaseDialect dialect, string connectionString, CancellationToken cancellationToken)
    {
        string name = Name(connectionString) ?? throw new InvalidOperationException();
        DbConnectionStringBuilder builder = new() { ConnectionString = connectionString };
        // Dropping both keywords makes the connection server-level; SQL Server is pointed at
        // master instead, and its pools are cleared so later connections are opened fresh.
        builder.Remove("Initial Catalog");
        builder.Remove("Database");
        if (dialect.Engine == ServerEngine.SqlServer)
        {
            builder["Database"] = "master";
            SqlConnection.ClearAllPools();
        }
        await using DbConnection server = dialect.CreateConnection(builder.ConnectionString);
        await server.OpenAsync(cancellationToken).ConfigureAwait(false);
        await DatabaseExport.ExecuteAsync(server, CreateSql(dialect, name), cancellationToken).ConfigureAwait(false);
        if (dialect.Engine == ServerEngine.SqlServer)
            SqlConnection.ClearAllPools();
        else
            MySqlConnector.MySqlConnection.ClearAllPools();
    }
}
