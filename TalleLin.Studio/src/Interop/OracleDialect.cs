/*
 * Describes Oracle to the copy code: how to connect, how to list the user's own tables and views,
 * the type names to create, the mapping of Oracle types to the shared type names, and a bulk
 * insert built on ODP.NET array binding. Type names are compared through Key, which upper-cases
 * them and strips underscores and spaces, so LONG RAW becomes LONGRAW and BINARY_DOUBLE becomes
 * BINARYDOUBLE. BulkInsertAsync picks an OracleDbType for each target column with OracleType and
 * normalizes each value with ToOracle into per-column buffers. It hands each full buffer, and the
 * final partial one, to FlushAsync, which binds them as arrays and runs the insert once per batch.
 */
using System.Data.Common;
using System.Text;
using Oracle.ManagedDataAccess.Client;
using TalleLin.Studio.Resources;

namespace TalleLin.Studio.Interop;

/// <summary>Oracle, mediante ODP.NET (<c>Oracle.ManagedDataAccess.Core</c>, gestionado puro).</summary>
public sealed class OracleDialect : DatabaseDialect
{
    public override ServerEngine Engine => ServerEngine.Oracle;

    public override string DisplayName => "Oracle";

    public override string SampleConnectionString => "Data Source=localhost:1521/FREEPDB1;User Id=ventas";

    /// <summary><c>DUAL</c> siempre existe y nunca falta permiso para verlo.</summary>
    public override string PingSql => "SELECT 1 FROM DUAL";

    /// <summary>
    /// Uses USER as the schema for every row and orders tables and views together by name.
    /// </summary>
    protected override string TablesSql =>
        "SELECT USER, TABLE_NAME FROM USER_TABLES UNION ALL SELECT USER, VIEW_NAME FROM USER_VIEWS ORDER BY 2";

    protected override string IntegerType => "NUMBER(19)";
    protected override string RealType => "BINARY_DOUBLE";
    protected override string TextType => "NCLOB";
    protected override string BlobType => "BLOB";
    protected override string BooleanType => "NUMBER(1)";
    protected override string DateTimeType => "TIMESTAMP";
    protected override string DateType => "DATE"; // En Oracle DATE ya lleva la hora.
    protected override string GuidType => "RAW(16)";

    public override DbConnection CreateConnection(string connectionString) => new OracleConnection(connectionString);

    /// <summary>
    /// Los nombres sin comillas se guardan en mayusculas, asi que se crea en mayusculas para que
    /// el nombre escrito por el usuario coincida.
    /// </summary>
    public override string SuggestName(string name) => name.ToUpperInvariant();

    /// <summary>Oracle binds by ':' and the name, as the bulk insert's :pN markers do.</summary>
    protected override string ParameterMarker(int index) => ":p" + index.ToString(Invariant);

    protected override string ParameterName(int index) => "p" + index.ToString(Invariant);

    /// <summary>
    /// Oracle no tiene bulk copy gestionado, asi que se usa <c>INSERT ... VALUES</c> con
    /// <b>array binding</b>: una sola ida y vuelta por lote en vez de una por fila.
    /// </summary>
    public override async Task<long> BulkInsertAsync(DbConnection connection, RemoteTable table, IReadOnlyList<RemoteColumn> targetColumns,
        DbDataReader source, int batchSize, CancellationToken cancellationToken)
    {
        // Builds INSERT INTO <table> (c0, c1, ...) VALUES (:p0, :p1, ...), with one :pN
        // placeholder for each target column.
        var insert = new StringBuilder("INSERT INTO ").Append(QualifiedName(table)).Append(" (");
        var types = new OracleDbType[targetColumns.Count];
        // The buffers are column-major: buffers[i][r] holds column i of batch row r, and each
        // array is reused for every batch.
        var buffers = new object[targetColumns.Count][];

        for (int i = 0; i < targetColumns.Count; i++)
        {
            insert.Append(i == 0 ? string.Empty : ", ").Append(QuoteIdentifier(targetColumns[i].Name));
            // OracleType reads the target column's DataType. A NUMBER with scale 0 and precision 1
            // to 18 binds as Int64, precision 19 or a non-zero scale binds as Decimal, and any
            // name it does not list binds as Varchar2.
            types[i] = OracleType(targetColumns[i]);
            // batchSize must be at least 1, because each row is stored at index count before the
            // batch check.
            buffers[i] = new object[batchSize];
        }

        insert.Append(") VALUES (");

        for (int i = 0; i < targetColumns.Count; i++)
        {
            insert.Append(i == 0 ? ":p" : ", :p").Append(i.ToString(Invariant));
        }

        insert.Append(')');

        await using OracleCommand command = ((OracleConnection)connection).CreateCommand();
        command.CommandText = insert.ToString();
        // A CommandTimeout of 0 removes the time limit, and BindByName matches each :pN
        // placeholder to the parameter named pN that FlushAsync adds.
        command.CommandTimeout = 0;
        command.BindByName = true;

        long rows = 0;
        int count = 0;

        // Reads source column i for target column i, so the source reader must already list its
        // columns in the order of targetColumns.
        while (await source.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            for (int i = 0; i < targetColumns.Count; i++)
            {
                // Nulls go in as DBNull.Value. Other values pass through ToOracle, which converts
                // them to the CLR type of the chosen OracleDbType: a bool bound as Int64 becomes 1
                // or 0, and a decimal bound as BinaryDouble becomes a double.
                buffers[i][count] = source.IsDBNull(i) ? DBNull.Value : ToOracle(source.GetValue(i), types[i]);
            }

            // Example: with batchSize 500 and 1203 rows, two batches of 500 flush here, the
            // remaining 203 flush after the loop, and the method returns 1203.
            if (++count == batchSize)
            {
                rows += await FlushAsync(command, types, buffers, count, cancellationToken).ConfigureAwait(false);
                count = 0;
            }
        }

        if (count > 0)
        {
            rows += await FlushAsync(command, types, buffers, count, cancellationToken).ConfigureAwait(false);
        }

        return rows;
    }

    /// <inheritdoc cref="DecimalType"/>
    protected override string DecimalType(int precision, int scale) => string.Create(Invariant, $"NUMBER({precision},{scale})");

    /// <summary>Oracle no admite <c>NVARCHAR2(MAX)</c>; por encima de 2000 caracteres se usa NCLOB.</summary>
    protected override string VarcharType(int length) => length > 2000 ? "NCLOB" : string.Create(Invariant, $"NVARCHAR2({length})");

    protected override TypeMapping? MapSpecial(RemoteColumn column)
    {
        // Example: TIMESTAMP WITH TIME ZONE becomes TIMESTAMPWITHTIMEZONE, which no case lists, so
        // it reaches the default branch and maps through Utc.
        string key = Key(column.DataType);

        switch (key)
        {
            // Un NUMBER(1) sin escala es un booleano y un NUMBER sin escala de hasta 19 digitos es
            // un entero; el resto se queda como decimal para no perder digitos.
            case "NUMBER" or "DECIMAL" or "INT16" or "INT32" or "INT64":
                // NUMBER(1,0) becomes BOOLEAN, NUMBER(10,0) becomes INTEGER, and NUMBER(20,0) or
                // NUMBER(10,2) stay decimal; a precision of 0 also falls to Decimal.
                if (column is { Precision: 1, Scale: 0 })
                {
                    return new TypeMapping("BOOLEAN");
                }

                return column is { Precision: > 1 and <= 19, Scale: 0 } ? new TypeMapping("INTEGER") : Decimal(column);

            case "DOUBLE" or "SINGLE" or "FLOAT" or "BINARYDOUBLE" or "BINARYFLOAT":
                return new TypeMapping("REAL");

            // RAW(16) es el UUID de Oracle; el resto de RAW es binario.
            case "RAW":
                // Only a size of exactly 16 is read as a GUID, which matches GuidType RAW(16).
                return column.Size == 16 ? new TypeMapping("GUID") : new TypeMapping("BLOB");

            case "LONGRAW" or "BLOB":
                return new TypeMapping("BLOB");

            case "NCLOB" or "CLOB" or "LONG":
                return new TypeMapping("TEXT");

            // DATE de Oracle tambien guarda la hora; se avisa con una nota.
            case "DATE":
                // The mapping carries a note from the resources in addition to the DATE type.
                return new TypeMapping("DATE", Strings.InteropOracleDate);

            case "TIMESTAMPLTZ" or "TIMESTAMPTZ":
                return Utc(column);

            case "TIMESTAMP":
                return new TypeMapping("DATETIME");

            // ROWID no sirve fuera de su tabla y XMLTYPE/BFILE no se pueden leer en bloque:
            // se copia el valor serializado para no perder el dato.
            case "UROWID" or "XMLTYPE" or "ROWID" or "BFILE":
                return NoEquivalent(column, "TEXT");

            default:
                // Catches the spelled-out forms such as TIMESTAMPWITHLOCALTIMEZONE; the short
                // forms are handled by their own case above.
                if (key.StartsWith("TIMESTAMPWITH", StringComparison.Ordinal))
                {
                    return Utc(column);
                }

                // Los intervalos son un par de numeros con unidad: ningun destino los representa,
                // asi que se copia el valor serializado en vez de fallar toda la tabla.
                return key.StartsWith("INTERVAL", StringComparison.Ordinal) ? NoEquivalent(column, "TEXT") : null;
        }
    }

    /// <summary>Quita los espacios y guiones bajos para que la clave no dependa del servidor.</summary>
    private static string Key(string dataType) => dataType.ToUpperInvariant().Replace("_", string.Empty, StringComparison.Ordinal).Replace(" ", string.Empty, StringComparison.Ordinal);

    /// <summary>Tipo nativo de ODP.NET para un valor ya convertido por el mapeo.</summary>
    private static OracleDbType OracleType(RemoteColumn column) => Key(column.DataType) switch
    {
        "NUMBER" or "DECIMAL" or "INT16" or "INT32" or "INT64"
            when column is { Scale: 0, Precision: > 0 and <= 18 } => OracleDbType.Int64,
        "NUMBER" or "DECIMAL" or "INT16" or "INT32" or "INT64" => OracleDbType.Decimal,
        "DOUBLE" or "FLOAT" or "BINARYDOUBLE" => OracleDbType.BinaryDouble,
        "SINGLE" or "BINARYFLOAT" => OracleDbType.BinaryFloat,
        "NCHAR" or "NVARCHAR2" => OracleDbType.NVarchar2,
        "NCLOB" => OracleDbType.NClob,
        "CLOB" or "LONG" => OracleDbType.Clob,
        "LONGRAW" or "BLOB" => OracleDbType.Blob,
        "RAW" => OracleDbType.Raw,
        "DATE" => OracleDbType.Date,
        var k when k.StartsWith("TIMESTAMP", StringComparison.Ordinal) => OracleDbType.TimeStamp,
        _ => OracleDbType.Varchar2,
    };

    /// <summary>
    /// ODP.NET no acepta cualquier CLR para cada tipo (no convierte <c>long</c> a NUMBER ni
    /// <c>Guid</c> a RAW), asi que el valor se normaliza conservando la clase del campo.
    /// <c>decimal</c> y <c>DateTime</c> ya coinciden con lo que ODP.NET espera, y los textos y
    /// binarios pasan por la conversion normal del motor.
    /// </summary>
    private static object ToOracle(object value, OracleDbType type) => type switch
    {
        OracleDbType.Int64 => Convert.ToInt64(value, Invariant),
        OracleDbType.Decimal => Convert.ToDecimal(value, Invariant),
        OracleDbType.BinaryDouble => Convert.ToDouble(value, Invariant),
        OracleDbType.BinaryFloat => Convert.ToSingle(value, Invariant),
        OracleDbType.Blob or OracleDbType.Raw => DravonixValues.Converter("BLOB")(value),
        OracleDbType.Date or OracleDbType.TimeStamp => DravonixValues.Converter("DATETIME")(value),
        _ => DravonixValues.Text(value)!,
    };

    /// <summary>
    /// Envia el lote con array binding y devuelve las filas insertadas.
    /// </summary>
    private static async Task<long> FlushAsync(OracleCommand command, OracleDbType[] types, object[][] buffers, int count, CancellationToken cancellationToken)
    {
        // The parameters are rebuilt on every flush because the last batch may be shorter and
        // needs arrays of its own length.
        command.Parameters.Clear();
        // ArrayBindCount tells ODP.NET how many rows each array parameter holds, so one execution
        // inserts count rows.
        command.ArrayBindCount = count;

        for (int i = 0; i < types.Length; i++)
        {
            // Solo se corta el arreglo si el lote quedo incompleto.
            object[] values = count == buffers[i].Length ? buffers[i] : buffers[i][..count];

            // For a partial batch, the range copies the first count elements into a new array and
            // leaves the buffer intact. A full batch passes the buffer itself, and the next batch
            // overwrites it only after this call has finished.
            command.Parameters.Add(new OracleParameter("p" + i.ToString(Invariant), types[i])
            {
                Value = values,
            });
        }

        // Returns count rather than the value from ExecuteNonQueryAsync.
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        return count;
    }
}
