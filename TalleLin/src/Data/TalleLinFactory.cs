/*
 * Hands out fresh provider objects through the DbProviderFactory contract, so generic data-access
 * code can create connections, commands, builders and parameters. The private constructor makes
 * Instance the only factory.
 */
using System.Data.Common;

namespace TalleLin.Data;

/// <summary>Creates TalleLin ADO.NET provider objects.</summary>
public sealed class TalleLinFactory : DbProviderFactory {
	/// <summary>Gets the singleton provider factory.</summary>
	public static readonly TalleLinFactory Instance = new();
	private TalleLinFactory() { }
	public override DbCommand CreateCommand() => new TalleLinCommand();
	public override DbConnection CreateConnection() => new TalleLinConnection();
	public override DbConnectionStringBuilder CreateConnectionStringBuilder() => new TalleLinConnectionStringBuilder();
	public override DbParameter CreateParameter() => new TalleLinParameter();
	/// <summary>Indicates batching support; TalleLin exposes ordered scripts instead of ADO.NET batches.</summary>
	public override bool CanCreateBatch => false;
}
