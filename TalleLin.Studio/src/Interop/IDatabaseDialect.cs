/*
 * The face of a server connector that the transfers, the exports and the server windows use;
 * DatabaseDialect implements it for every engine.
 */
using System.Data.Common;

namespace TalleLin.Studio.Interop;

/// <summary>What the transfers and the server windows ask of a connector.</summary>
public interface IDatabaseDialect
{
    ServerEngine Engine { get; }
    string DisplayName { get; }
    string SampleConnectionString { get; }
    string PasswordKey { get; }
    string PingSql { get; }

    DbConnection CreateConnection(string connectionString);
    string QuoteIdentifier(string name);
    string SuggestName(string name);
    string QualifiedName(RemoteTable table);

    Task<IReadOnlyList<RemoteTable>> ListTablesAsync(DbConnection connection, CancellationToken cancellationToken);
    Task<IReadOnlyList<RemoteColumn>> DescribeAsync(DbConnection connection, string selectSql, CancellationToken cancellationToken);

    TypeMapping ToDravonix(RemoteColumn column);
    string FromDravonix(string dravonixType);
    string CreateTableSql(RemoteTable table, IReadOnlyList<ColumnMap> columns);

    Task<long> BulkInsertAsync(DbConnection connection, RemoteTable table, IReadOnlyList<RemoteColumn> targetColumns,
        DbDataReader source, int batchSize, CancellationToken cancellationToken);
}
