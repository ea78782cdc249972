/*
 * State that a session keeps for one attached database: its alias, whether the session opened it
 * itself, the transaction and catalog it holds on it, and the change counter from its last read.
 * The two flags are worked out from the current transaction when they are read.
 */
using System.Buffers.Binary;
using TalleLin.Catalog;
using TalleLin.Data;
using TalleLin.Execution;
using TalleLin.Execution.Dml;
using TalleLin.Planning;
using TalleLin.Planning.Logical;
using TalleLin.Records;
using TalleLin.Resources;
using TalleLin.Sql;
using TalleLin.Transactions;

namespace TalleLin.Engine;

/// <summary>
/// The name and state of one attached database: its alias, the database itself, and the
/// transaction and catalog the session holds on it.
/// </summary>
internal sealed class SessionDatabase
{
	public SessionDatabase(string alias, DravonixDatabase database, bool owned)
	{
		Alias = alias;
		Database = database;
		Owned = owned;
	}

	public string Alias { get; }

	public DravonixDatabase Database { get; }

	public bool IsMemory { get; init; }

	/// <summary>
	/// Whether this session attached the database itself rather than being supplied it.
	/// </summary>
	public bool Owned { get; }

	public Transaction? Transaction { get; set; }

	public SchemaCatalog? Catalog { get; set; }

	/// <summary>
	/// The file's change counter as last observed with a read.
	/// </summary>
	public ulong ReadChangeCounter { get; set; }

	public bool HasTransaction
	{
		get
		{
			var transaction = Transaction;
			// The property is read once into a local, so the null check and the IsActive test see
			// the same transaction.
			return transaction is { IsActive: true };
		}
	}

	/// <summary>
	/// Whether the attached database has a write transaction open.
	/// </summary>
	public bool IsWriting
	{
		get
		{
			var transaction = Transaction;
			// True only for an active transaction that is not read-only.
			return transaction is { IsActive: true, IsReadOnly: false };
		}
	}
}
