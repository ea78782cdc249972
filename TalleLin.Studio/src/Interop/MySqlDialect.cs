/*
 * Describes MySQL and MariaDB: how to connect, backtick quoting, the type names to create and the
 * special type mappings. Bulk loading uses MySqlBulkCopy when the connection string enables
 * AllowLoadLocalInfile and falls back to batched inserts otherwise. Tables are listed only from
 * the current database and carry no schema, because the first selected column is NULL.
 */
using System.Data.Common;
using MySqlConnector;

namespace TalleLin.Studio.Interop;

/// <summary>MySQL y MariaDB.</summary>
/// <remarks>
/// La carga masiva usa <c>LOAD DATA LOCAL INFILE</c>, que es el camino mas rapido que tiene
/// MySQL.
/// </remarks>
public sealed class MySqlDialect : DatabaseDialect
{
    public override ServerEngine Engine => ServerEngine.MySql;

    public override string DisplayName => "MySQL / MariaDB";

    public override string SampleConnectionString => "Server=localhost;Database=ventas;User ID=root";

    /// <summary>
    /// <c>DATABASE()</c> limita la lista a la base de datos de la conexion actual.
    /// </summary>
    protected override string TablesSql =>
        "SELECT NULL, TABLE_NAME FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() ORDER BY TABLE_NAME";

    protected override string IntegerType => "BIGINT";
    protected override string RealType => "DOUBLE";
    /// <summary>
    /// VarcharType also returns LONGTEXT above 16000 characters: 20000 gives LONGTEXT, while 255
    /// gives VARCHAR(255).
    /// </summary>
    protected override string TextType => "LONGTEXT";
    protected override string BlobType => "LONGBLOB";
    protected override string BooleanType => "TINYINT(1)";
    protected override string DateTimeType => "DATETIME(6)"; // 6 digitos de fraccion de segundo.
    protected override string DateType => "DATE";
    protected override string GuidType => "CHAR(36)";

    public override DbConnection CreateConnection(string connectionString) => new MySqlConnection(connectionString);

    /// <summary>
    /// Doubles any backtick inside the name, so a`b becomes `a``b`.
    /// </summary>
    public override string QuoteIdentifier(string name)
        => "`" + name.Replace("`", "``", StringComparison.Ordinal) + "`";

    /// <summary>
    /// <c>LOAD DATA LOCAL INFILE</c> obliga a habilitar en la conexion la opcion
    /// <c>AllowLoadLocalInfile</c>. Si no esta activa se inserta por lotes, que es mas lento
    /// pero siempre funciona.
    /// </summary>
    public override async Task<long> BulkInsertAsync(DbConnection connection, RemoteTable table, IReadOnlyList<RemoteColumn> targetColumns,
        DbDataReader source, int batchSize, CancellationToken cancellationToken)
    {
        var my = (MySqlConnection)connection;

        // Reads the flag by parsing the connection's own connection string.
        if (!new MySqlConnectionStringBuilder(my.ConnectionString).AllowLoadLocalInfile)
        {
            // The fallback receives the same table, columns, reader and batch size.
            return await InsertInBatchesAsync(connection, table, targetColumns, source, batchSize, cancellationToken).ConfigureAwait(false);
        }

        // A BulkCopyTimeout of 0 means no time limit, so long loads are not cut off.
        var bulk = new MySqlBulkCopy(my)
        {
            DestinationTableName = QualifiedName(table),
            BulkCopyTimeout = 0,
        };

        // Maps source ordinal i to the target column at position i, so the reader's columns must
        // follow the order of targetColumns.
        for (int i = 0; i < targetColumns.Count; i++)
        {
            bulk.ColumnMappings.Add(new MySqlBulkCopyColumnMapping(i, QuoteIdentifier(targetColumns[i].Name)));
        }

        // The mapped reader is built from the source and the target columns just before writing,
        // and each value is converted as MySqlBulkCopy reads its row.
        MappedDataReader reader = ForServer(source, targetColumns);
        await bulk.WriteToServerAsync(reader, cancellationToken).ConfigureAwait(false);
        // Rows holds the number of rows the bulk copy pulled from the mapped reader.
        return reader.Rows;
    }

    /// <inheritdoc cref="DecimalType"/>
    protected override string DecimalType(int precision, int scale) => string.Create(Invariant, $"DECIMAL({precision},{scale})");

    /// <summary>MySQL no admite <c>VARCHAR(MAX)</c>.</summary>
    protected override string VarcharType(int length) => length > 16000 ? "LONGTEXT" : string.Create(Invariant, $"VARCHAR({length})");

    protected override TypeMapping? MapSpecial(RemoteColumn column)
    {
        // The type name is upper-cased first, so json and JSON match alike; a null result means
        // this dialect has no special case for the type.
        switch (column.DataType.ToUpperInvariant())
        {
            case "JSON": return NoEquivalent(column, "TEXT");
            case "YEAR": return new TypeMapping("INTEGER");

            // TIME no tiene equivalente en ningun destino, y tampoco entra en DATETIME.
            case "TIME":
                return NoEquivalent(column, "TEXT");

            // ENUM y SET son valores con nombre, que pierden su lista al cruzar el motor.
            case "ENUM" or "SET":
                return NoEquivalent(column, "TEXT");

            // La espacial no es portable: sin representacion comun se copia lo que MySql guarda.
            case "GEOMETRY" or "POINT" or "LINESTRING" or "POLYGON":
                return NoEquivalent(column, "BLOB");

            // Every text size maps to the same TEXT mapping.
            case "TEXT" or "TINYTEXT" or "LONGTEXT" or "MEDIUMTEXT":
                return new TypeMapping("TEXT");

            default:
                return null;
        }
    }
}
