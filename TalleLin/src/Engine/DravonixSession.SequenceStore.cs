/*
 * Keeps a per-table insert counter in memory, seeded from a system table and written back there.
 * Get reads the stored counter on first use, or zero when there is none, and caches it. Raise
 * lifts a counter and marks it dirty. Flush writes each dirty counter to the system table through
 * the current Scope, which must be set before any of these calls because every read and write goes
 * through it. Reset discards the cache, so the next Get reads storage again.
 */
using TalleLin.Catalog;
using TalleLin.Execution.Dml;
using TalleLin.Records;
using TalleLin.Resources;
using TalleLin.Transactions;

namespace TalleLin.Engine;

/// <summary>
/// Per-table insert counters behind <c>seq</c>, kept in a system table and written through the
/// statement's write scope.
/// </summary>
/// <remarks>
/// <para>
/// The counter only ever rises. A row that was deleted keeps its spent number, which keeps
/// <c>last_insert_seq</c> meaningful and a returned value unique for the life of the table.
/// </para>
/// <para>
/// The first use of a table's counter costs a scan of this small table. Every later insert is a
/// map lookup plus the dirty write-back.
/// </para>
/// </remarks>
internal sealed class SequenceStore : ISequenceStore
{
	/// <summary>
	/// Used to find or create the system table in each database and to build the stored name.
	/// </summary>
	private DravonixSession _session;

	/// <summary>
	/// The system table's name: its <c>name</c> is a <c>database.table</c> pair.
	/// </summary>
	public const string TableName = "dravonix_sequence";

	/// <summary>
	/// Column 0 holds the name and column 1 the counter; Get and Flush read and write those
	/// positions.
	/// </summary>
	public const string Sql = $"CREATE TABLE {TableName} (name TEXT NOT NULL PRIMARY KEY, seq INTEGER NOT NULL)";

	/// <summary>
	/// Current counters, one per table, created lazily.
	/// </summary>
	private readonly Dictionary<(string Database, string Table), long> _values;

	/// <summary>
	/// Counters raised but not yet written back.
	/// </summary>
	private readonly HashSet<(string Database, string Table)> _dirty;

	public SequenceStore(DravonixSession session)
	{
		_session = session;
		// Both sets use the same comparer, so a dirty key always finds its counter in _values.
		_values = new(NamePairComparer.Instance);
		_dirty = new(NamePairComparer.Instance);
	}

	/// <summary>
	/// Supplied per statement.
	/// </summary>
	public WriteScope Scope { get; set; } = null!;

	/// <summary>
	/// Drops the in-memory counters, so a statement that fails its own commit cannot leave one
	/// raised above what storage has.
	/// </summary>
	public void Reset()
	{
		_values.Clear();
		_dirty.Clear();
	}

	/// <summary>
	/// The highest value handed out for the table, seeding on first use from the stored counter,
	/// or zero when there is none.
	/// </summary>
	public long Get(string database, string table)
	{
		var key = (database, table);
		if (_values.TryGetValue(key, out var value))
			return value;

		// A missing row caches zero, so a later Get for the same table makes no second scan.
		value = Find(database, table, out var row) ? row![1].AsInt64() : 0;
		_values[key] = value;
		return value;
	}

	/// <summary>
	/// Raises a table's counter to at least <paramref name="rowId"/>, for a row supplied with its
	/// <c>seq</c> already set.
	/// </summary>
	public void Raise(string database, string table, long rowId)
	{
		// Goes through Get so the counter is seeded before the comparison. With a counter of 10,
		// raising to 7 does nothing, and raising to 12 stores 12 and marks the table dirty.
		if (rowId <= Get(database, table))
			return;

		var key = (database, table);
		_values[key] = rowId;
		_dirty.Add(key);
	}

	/// <summary>
	/// Writes back every counter this write raised, inside the same write scope.
	/// </summary>
	public void Flush()
	{
		foreach (var key in _dirty)
		{
			// Creates the system table in that database if it is missing, so the first counter
			// written there has a place to go.
			var systemTable = _session.EnsureSystemTable(key.Database, TableName, Sql);
			var writer = Scope.Writer(key.Database, systemTable);
			var value = DravonixValue.FromInt64(_values[key]);

			// Storage is checked again, which decides between updating the counter's row and
			// inserting a new one.
			if (Find(key.Database, key.Table, out var existing))
			{
				// The stored row is copied, so Update receives the old image unchanged next to the
				// new one.
				var updated = (DravonixValue[])existing!.Clone();
				updated[1] = value;
				writer.Update(existing, updated);
			}
			else
			{
				var row = writer.NewRow();
				row[0] = DravonixValue.FromText(_session.TableName(key.Database, key.Table));
				row[1] = value;
				writer.Prepare(row, true);
				writer.Insert(row);
			}
		}
		// Cleared only after every counter is written, so a failure partway keeps the remaining
		// keys dirty.
		_dirty.Clear();
	}

	/// <summary>
	/// Finds the persisted row for a table, when the table has one.
	/// </summary>
	private bool Find(string database, string table, out DravonixValue[]? row)
	{
		row = null;
		var systemTable = _session.FindSystemTable(database, TableName);
		// A database without the system table has no stored counters, so Get starts from zero.
		if (systemTable is null)
			return false;

		// Reads every row that matches, ignoring case, and uses the first.
		var rows = Scope.Writer(database, systemTable)
			.ReadAll(r => r[0].AsString().Equals(table, StringComparison.OrdinalIgnoreCase));
		if (rows.Count == 0)
			return false;

		row = rows[0];
		return true;
	}
}
