/*
 * Holds the compiled form of a statement so it can be rerun without parsing or planning. A run
 * first compares Dependencies and AttachEpoch with the session's current schema and attachments. A
 * write statement keeps its target table and how its rows are produced: literal value rows, a
 * source plan, or column assignments. It also keeps its conflict handling and an optional
 * RETURNING projection. A query keeps its plan, its output columns and one spare row batch, which
 * QueryResult rents when a run starts and hands back when it finishes.
 */
using TalleLin.Catalog;
using TalleLin.Data;
using TalleLin.Execution;
using TalleLin.Execution.Dml;
using TalleLin.Planning.Logical;
using TalleLin.Records;
using TalleLin.Resources;
using TalleLin.Sql;
using TalleLin.Transactions;
using System.Runtime.CompilerServices;
using TalleLin.Planning;

namespace TalleLin.Engine;

/// <summary>
/// A statement that has been bound, compiled, and if it writes rows, planned against its target:
/// everything a call to it would otherwise recompute, so a value may be bound and the statement run
/// again ever after at a cost of no parsing and no planning.
/// </summary>
/// <remarks>
/// Bound rather than parsed: <see cref="Dependencies"/> is the schema snapshot the statement
/// was resolved against, the same one the plan cache validates. A table that is altered, recreated,
/// or gains an index gets a new version and is found to have moved.
/// <para>
/// <see cref="AttachEpoch"/> is the session's databases at bind time: any change to which
/// databases are attached advances it, and a statement planned under one never runs under another.
/// </para>
/// </remarks>
internal abstract class Prepared
{
	/// <summary>
	/// Which tables have which versions, every qualified alias included, so an attached file is
	/// covered too.
	/// </summary>
	public required IReadOnlyList<(string Table, uint Version)> Dependencies { get; init; }

	/// <summary>
	/// <see cref="DravonixSession.AttachEpoch"/> when the statement was bound.
	/// </summary>
	public required int AttachEpoch { get; init; }
}

/// <summary>
/// A prepared INSERT, UPDATE or DELETE, with its target, value sources, conflict rules and
/// RETURNING projection.
/// </summary>
internal sealed class PreparedDml : Prepared
{
	/// <summary>
	/// The statement's table reference normalized with its schema, so the same table reached as
	/// <c>T</c>, <c>other.T</c>, and <c>main.T</c> is one alias.
	/// </summary>
	public required string Alias { get; init; }

	public required TableInfo Table { get; init; }

	public int[] Targets { get; init; } = [];

	/// <summary>
	/// The value buffer, held so a rebinding refills the same slots rather than allocate.
	/// </summary>
	public DravonixValue[]? ValueBuffer { get; set; }

	public PlanNode? Select { get; init; }

	/// <summary>
	/// Literal or single-source row values, evaluated against a one-row compilation context. Empty
	/// for an <c>INSERT ... SELECT</c> and for an <c>UPDATE</c> or <c>DELETE</c>.
	/// </summary>
	public Evaluator[][] Values { get; init; } = [];

	/// <summary>
	/// The plan feeding an <c>INSERT ... SELECT</c>, an <c>UPDATE</c>, or a <c>DELETE</c>, already
	/// bound and ready to be executed.
	/// </summary>
	public PlanNode? Source { get; init; }

	/// <summary>
	/// Column assignments as target ordinal and evaluator, against the target's single-row context.
	/// </summary>
	public (int Ordinal, Evaluator Value)[] Assignments { get; init; } = [];

	/// <summary>
	/// Whether the statement also has an <c>ON CONFLICT</c> clause to bind against the same row.
	/// </summary>
	public bool HasUpsert { get; init; }

	/// <summary>
	/// The conflict target's column ordinals, naming the unique index any conflict is measured on.
	/// </summary>
	public HashSet<int>? ConflictTarget { get; init; }

	/// <summary>
	/// Whether the clause has no <c>DO UPDATE</c>: the duplicate is dropped and the incoming row
	/// discarded, the statement otherwise behaving exactly as a plain insert.
	/// </summary>
	public bool DoNothing { get; init; }

	/// <summary>
	/// Whether the statement is a plain insert's <c>OR REPLACE</c>: a conflict on any unique
	/// constraint deletes every row the incoming row collides with and inserts it, rather than
	/// resolving through <see cref="ConflictTarget"/>.
	/// </summary>
	public bool Replace { get; init; }

	/// <summary>
	/// Compiled against the existing row, and absent when <c>DO UPDATE</c> has no <c>WHERE</c>.
	/// </summary>
	public Evaluator? UpsertWhere { get; init; }

	/// <summary>
	/// Whether the statement removes rows rather than writing them.
	/// </summary>
	public bool IsDelete { get; init; }

	/// <summary>
	/// The <c>RETURNING</c> projection, evaluated against the table's row type.
	/// </summary>
	public Evaluator[]? Returning { get; init; }

	/// <summary>
	/// The output columns of <see cref="Returning"/>. Empty, and a statement that produces no rows,
	/// without it.
	/// </summary>
	public IReadOnlyList<BoundOutputColumn> ReturningColumns { get; init; } = [];
}

/// <summary>
/// A prepared query: its plan and output columns, plus the one batch that consecutive runs share.
/// </summary>
internal sealed class PreparedQuery : Prepared
{
	public required PlanNode Plan { get; init; }

	public required IReadOnlyList<BoundOutputColumn> Columns { get; init; }

	/// <summary>
	/// Null on the first run, or while the batch is out with a result that has not finished.
	/// </summary>
	private RowBatch? _spare;

	/// <summary>
	/// A batch sized for this statement's plan: the one a previous run returned if there is one,
	/// otherwise a fresh one, so a statement run in a loop does not allocate one on every call.
	/// </summary>
	public RowBatch RentBatch()
	{
		var spare = _spare;
		// Nothing to reuse, so a batch as wide as the plan's rows is created.
		if (spare is null)
			return new RowBatch(Plan.Width);

		// Cleared before being handed out, so a second result running at the same time allocates
		// its own batch instead of sharing this one.
		_spare = null;
		// Rows from the previous run are cleared so they cannot appear in the new result.
		spare.Clear();
		return spare;
	}

	/// <summary>
	/// Returns a batch for the next run to reuse. Keeping only one is the bound: a statement that
	/// runs several results at once simply finds the cache empty again and allocates.
	/// </summary>
	public void ReturnBatch(RowBatch batch) => _spare = batch;
}
