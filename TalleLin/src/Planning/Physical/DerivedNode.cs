/*
 * Feeds the rows of an inner plan into the outer row frame, one row at a time, through a cursor.
 * Reset disposes any running inner operator and opens a new one, so Reset must come before
 * MoveNext. MoveNext pulls batches from that operator, copies a slice of each row into the frame
 * and skips rows that fail the residual predicate.
 */
using System;
using System.Collections.Generic;
using TalleLin.Execution;
using TalleLin.Records;

namespace TalleLin.Planning.Physical;

/// <summary>
/// Scans the materialised result of a derived table or CTE into the query's row
/// frame. The inner plan is opened fresh for each outer loop, so a correlated
/// derived table recomputes under each correlated row.
/// </summary>
internal sealed class DerivedNode : SourceNode
{
    /// <summary>
    /// Only a slice of each of its rows is used: RegionWidth values starting at SourceOffset.
    /// </summary>
    public required PlanNode Plan { get; init; }

    /// <summary>The alias or CTE name; used in plan output.</summary>
    public required string Alias { get; init; }

    /// <summary>The frame offset where this alias's columns start.</summary>
    public required int Offset { get; init; }

    /// <summary>Where the inner plan's own columns start within its output.</summary>
    public int SourceOffset { get; init; }

    /// <summary>The frame width of this alias's own columns.</summary>
    public required int RegionWidth { get; init; }

    /// <summary>A residual filter evaluated once the derived row is scanned.</summary>
    public Func<DravonixValue[], ExecutionContext, bool>? Predicate { get; init; }

    /// <summary>
    /// This text appears only in Describe, after " FILTER ".
    /// </summary>
    public string? PredicateText { get; init; }

    public override IEnumerable<PlanNode> Children => [Plan];

    public override string Describe() =>
        PredicateText is null ? "SCAN SUBQUERY " + Alias : "SCAN SUBQUERY " + Alias + " FILTER " + PredicateText;

    public override SourceCursor OpenCursor(ExecutionContext context) => new Cursor(this, context);

    private sealed class Cursor : SourceCursor
    {
        private readonly DerivedNode _node;
        private readonly ExecutionContext _context;
        private readonly RowBatch _batch;
        private Operator? _operator;
        private int _index;
        private bool _done;

        public Cursor(DerivedNode node, ExecutionContext context)
        {
            _node = node;
            _context = context;
            // A single batch is reused for the life of the cursor across all Resets.
            _batch = new RowBatch(node.Plan.Width);
        }

        /// <summary>
        /// The row argument is not read here; each Reset reruns the inner plan from the beginning.
        /// </summary>
        public override void Reset(DravonixValue[] row)
        {
            _operator?.Dispose();
            _operator = _node.Plan.Open(_context);
            _batch.Clear();
            _index = 0;
            _done = false;
        }

        /// <summary>
        /// The batch is refilled when it has been consumed; _done stops Next from being called
        /// again once the operator has run out.
        /// </summary>
        public override bool MoveNext(DravonixValue[] row)
        {
            while (true)
            {
                if (_index >= _batch.Count)
                {
                    if (_done || !_operator!.Next(_batch))
                    {
                        _done = true;
                        return false;
                    }

                    _index = 0;
                }

                // With SourceOffset 0, RegionWidth 3 and Offset 5, values 0 to 2 of the inner row
                // go to row[5] to row[7]; the predicate then sees the frame with them already
                // written.
                _batch[_index++].AsSpan(_node.SourceOffset, _node.RegionWidth).CopyTo(row.AsSpan(_node.Offset));
                if (_node.Predicate is null || _node.Predicate(row, _context)) return true;
            }
        }

        /// <summary>
        /// Disposes the inner operator that the last Reset opened, if there is one.
        /// </summary>
        public override void Dispose() => _operator?.Dispose();
    }
}
