/*
 * Delivers one statement's rows, either pulled from an operator into a reusable batch or taken
 * from a list already held in memory. Read moves an index through the current batch and refills it
 * from the operator when the batch runs out. Running out, an operator failure, or Dispose all
 * reach Finish, which runs once. Finish disposes the operator, hands a rented batch back to its
 * prepared query, and reports success or failure to the session.
 */
using TalleLin.Execution;
using TalleLin.Planning.Logical;
using TalleLin.Records;
using TalleLin.Resources;

namespace TalleLin.Engine;

/// <summary>
/// The rows of one statement, either streamed from an operator tree batch by batch or held as a
/// list already materialized. Reaching the end, failing, or disposing releases the operator and
/// tells the session the result is over.
/// </summary>
internal sealed class QueryResult : IDisposable
{
	/// <summary>
	/// Shared by every Empty result, which never adds to it.
	/// </summary>
	private static readonly List<DravonixValue[]> NoRows = new();

	private readonly DravonixSession? _session;
	private readonly Operator? _operator;
	private readonly RowBatch? _batch;
	private readonly PreparedQuery? _owner;
	private readonly List<DravonixValue[]>? _rows;
	/// <summary>
	/// Set once Read has returned false or thrown; after that Read returns false and there is no
	/// current row.
	/// </summary>
	private bool _finished;
	/// <summary>
	/// Set by Dispose, after which every access throws ObjectDisposedException.
	/// </summary>
	private bool _closed;
	/// <summary>
	/// Guards Finish, so the operator is disposed and the session told only once, even when Read
	/// ends and Dispose follows.
	/// </summary>
	private bool _ended;
	/// <summary>
	/// Starts before the first row, so the first Read moves it to zero.
	/// </summary>
	private int _index = -1;

	internal QueryResult(DravonixSession session, IReadOnlyList<BoundOutputColumn> columns, Operator source, int width)
	{
		_session = session;
		Columns = columns;
		_operator = source;
		_batch = new RowBatch(width);
	}

	internal QueryResult(DravonixSession session, PreparedQuery prepared, Operator source)
	{
		_session = session;
		Columns = prepared.Columns;
		_operator = source;
		_owner = prepared;
		// The batch is rented from the prepared query and returned to it in Finish for that
		// query's next run.
		_batch = prepared.RentBatch();
	}

	internal QueryResult(IReadOnlyList<BoundOutputColumn> columns, List<DravonixValue[]> rows, long recordsAffected = -1)
	{
		Columns = columns;
		_rows = rows;
		RecordsAffected = recordsAffected;
	}

	/// <summary>
	/// A result with no columns and no rows, carrying only a count of affected records.
	/// </summary>
	public static QueryResult Empty(long recordsAffected = -1) =>
		new(Array.Empty<BoundOutputColumn>(), NoRows, recordsAffected);

	/// <summary>
	/// Stays -1 for a streaming result, which has no count of affected records.
	/// </summary>
	public long RecordsAffected { get; } = -1;

	public IReadOnlyList<BoundOutputColumn> Columns { get; }

	public int FieldCount => Columns.Count;

	internal bool IsStreaming => _operator is not null;

	/// <summary>
	/// The span is cut to the column count, since a batch row may hold more slots than the result
	/// exposes.
	/// </summary>
	public ReadOnlySpan<DravonixValue> Current => CurrentRow().AsSpan(0, Columns.Count);

	public DravonixValue this[int ordinal] => CurrentRow()[ordinal];

	/// <summary>
	/// Moves to the next row, pulling a new batch from the operator when the current one is used
	/// up. Returns false once the rows are exhausted.
	/// </summary>
	public bool Read()
	{
		ObjectDisposedException.ThrowIf(_closed, this);
		if (_finished)
			return false;

		if (_rows is not null)
		{
			if (++_index < _rows.Count)
				return true;

			_finished = true;
			return false;
		}

		try
		{
			// Serves the rows already in the batch before asking the operator for more.
			if (++_index < _batch!.Count)
				return true;

			// A true return means the operator refilled the batch, so reading restarts at its
			// first row.
			if (_operator!.Next(_batch))
			{
				_index = 0;
				return true;
			}
		}
		catch
		{
			// A failing operator ends the result with success false before the exception continues
			// to the caller.
			_finished = true;
			Finish(false);
			throw;
		}

		// The operator has no more rows: the result completes normally.
		_finished = true;
		Finish(true);
		return false;
	}

	/// <summary>
	/// Reads every remaining row, so the statement runs to completion.
	/// </summary>
	public void Drain()
	{
		while (Read())
		{
		}
	}

	private DravonixValue[] CurrentRow()
	{
		ObjectDisposedException.ThrowIf(_closed, this);
		if (_index < 0 || _finished)
			throw new InvalidOperationException(EngineMessages.NoCurrentRow);

		return _rows is null ? _batch![_index] : _rows[_index];
	}

	private void Finish(bool success)
	{
		if (_ended)
			return;

		_ended = true;
		_operator?.Dispose();
		// The batch goes back only to a prepared query that rented it, for reuse on its next run.
		_owner?.ReturnBatch(_batch!);
		_session?.EndResult(this, success);
	}

	public void Dispose()
	{
		if (_closed)
			return;

		// Disposing before the end still reports success, so an abandoned result is not treated as
		// a failure.
		Finish(true);
		_closed = true;
	}
}
