/*
 * Describes Db2 and IBM i to the copy code: how to connect, how to list tables and views, which
 * type names to create, and how to convert values before writing. Listing first tries the SYSCAT
 * catalog through the shared base query. On a DbException it repeats the listing with the QSYS2
 * catalog. The type names here and in MapSpecial match up on a round trip: a GUID is created as
 * CHAR(36), and a CHAR or CHARACTER column of size 36 maps back to GUID. ToServerValue turns a
 * boolean into the SMALLINT 1 or 0 and a Guid into its 36-character text.
 */
using System.Data.Common;
using IBM.Data.Db2;

namespace TalleLin.Studio.Interop;

/// <summary>Db2, que tambien cubre AS400 (IBM i).</summary>
public sealed class Db2Dialect : DatabaseDialect
{
    public override ServerEngine Engine => ServerEngine.Db2;

    public override string DisplayName => "DB2 / AS400";

    public override string SampleConnectionString => "Server=localhost:50000;Database=VENTAS;UID=db2inst1";

    public override string PasswordKey => "PWD";

    /// <summary><c>SYSDUMMY1</c> existe en toda la familia Db2 y no requiere privilegios.</summary>
    public override string PingSql => "SELECT 1 FROM SYSIBM.SYSDUMMY1";

    /// <summary>
    /// Lists both tables ('T') and views ('V'), skips every schema whose name starts with SYS, and
    /// orders the rows by schema, then by name.
    /// </summary>
    protected override string TablesSql =>
        "SELECT TABSCHEMA, TABNAME FROM SYSCAT.TABLES WHERE TYPE IN ('T', 'V') AND TABSCHEMA NOT LIKE 'SYS%' ORDER BY 1, 2";

    protected override string IntegerType => "BIGINT";
    protected override string RealType => "DOUBLE";
    protected override string TextType => "CLOB";
    protected override string BlobType => "BLOB";
    protected override string BooleanType => "SMALLINT"; // BOOLEAN solo existe en Db2 11.1 en adelante.
    protected override string DateTimeType => "TIMESTAMP";
    protected override string DateType => "DATE";
    protected override string GuidType => "CHAR(36)";

    public override DbConnection CreateConnection(string connectionString) => new DB2Connection(connectionString);

    /// <summary>Db2 guarda los identificadores sin distinguir mayusculas, asi que se crean en mayusculas.</summary>
    public override string SuggestName(string name) => name.ToUpperInvariant();

    /// <summary>
    /// SYSCAT no es visible en AS400 (IBM i). Si es Db2 se intenta igual, por si el catalogo estuviera
    /// restringido, y en ese caso se cae al catalogo de IBM i.
    /// </summary>
    public override async Task<IReadOnlyList<RemoteTable>> ListTablesAsync(DbConnection connection, CancellationToken cancellationToken)
    {
        // Only a DbException triggers the retry; a cancellation is not a DbException, so it still
        // propagates from the first query.
        try
        {
            return await base.ListTablesAsync(connection, cancellationToken).ConfigureAwait(false);
        }
        catch (DbException)
        {
            return await QueryTablesAsync(connection, IbmISql, cancellationToken).ConfigureAwait(false);
        }
    }

    private const string IbmISql =
        "SELECT TABLE_SCHEMA, TABLE_NAME FROM QSYS2.SYSTABLES WHERE TABLE_TYPE IN ('T', 'P', 'V') AND SYSTEM_TABLE = 'N' ORDER BY 1, 2";

    /// <inheritdoc cref="DecimalType"/>
    protected override string DecimalType(int precision, int scale)
        => string.Create(Invariant, $"DECIMAL({Math.Min(precision, 31)},{Math.Min(scale, 31)})");

    /// <summary>
    /// Lengths up to 8000 keep VARCHAR: 8000 gives VARCHAR(8000), while 8001 gives CLOB.
    /// </summary>
    protected override string VarcharType(int length) => length > 8000 ? "CLOB" : string.Create(Invariant, $"VARCHAR({length})");

    /// <summary>
    /// Every parameter gets the same positional marker, so values bind by the order in which they
    /// are added, and that order must follow the column order.
    /// </summary>
    protected override string ParameterMarker(int index) => "?"; // Db2 usa posicional.

    protected override string ParameterName(int index) => "p" + index.ToString(Invariant);

    protected override TypeMapping? MapSpecial(RemoteColumn column) => column.DataType.ToUpperInvariant() switch
    {
        "CHAR" or "CHARACTER" when column.Size == 36 => new TypeMapping("GUID"),
        "CLOB" or "DBCLOB" => new TypeMapping("TEXT"),
        "XML" or "TIME" => NoEquivalent(column, "TEXT"),
        _ => null,
    };

    /// <summary>
    /// A DateOnly becomes a DateTime at midnight, and any other value passes through unchanged.
    /// </summary>
    protected override object ToServerValue(object value, RemoteColumn target) => value switch
    {
        bool b => b ? (short)1 : (short)0,
        Guid g => g.ToString("D"),
        DateOnly d => d.ToDateTime(TimeOnly.MinValue),
        _ => value,
    };
}
