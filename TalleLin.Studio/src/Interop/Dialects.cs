/*
 * Holds one shared instance for each supported engine and looks up a dialect by its engine.
 */
namespace TalleLin.Studio.Interop;

/// <summary>Fabrica de dialectos y lista de motores soportados.</summary>
public static class Dialects
{
    /// <summary>Todos los motores, en el orden en que se ofrecen al conectar.</summary>
    public static IReadOnlyList<IDatabaseDialect> All { get; } =
    [
        new SqlServerDialect(),
        new MySqlDialect(),
        new PostgreSqlDialect(),
        new OracleDialect(),
        new Db2Dialect(),
    ];

    /// <summary>
    /// Scans All in order and returns the first dialect whose Engine matches; an engine with no
    /// instance in All throws ArgumentOutOfRangeException.
    /// </summary>
    public static IDatabaseDialect For(ServerEngine engine)
    {
        foreach (IDatabaseDialect dialect in All)
        {
            if (dialect.Engine == engine)
            {
                return dialect;
            }
        }

        throw new ArgumentOutOfRangeException(nameof(engine));
    }
}
