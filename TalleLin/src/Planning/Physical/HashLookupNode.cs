/*
 * Joins through a hash table: on the first Reset the cursor reads every row of Source, drops rows
 * with a NULL key, and groups copies of each row's frame slice under its encoded BuildKeys. The
 * table then lives as long as the cursor. Each later Reset evaluates ProbeKeys against the outer
 * row and selects the matching bucket. MoveNext writes each stored slice back into the frame at
 * Offset and applies the residual predicate before reporting a match.
 */
using System;
using System.Collections.Generic;
using TalleLin.Execution;
using TalleLin.Records;

namespace TalleLin.Planning.Physical;

/// <summary>
/// One level of an equi-join chain: when the level being opened has no usable
/// index, its source is materialised once into a hash table keyed on the columns
/// equated to outer references, and each outer row then probes it in place of a
/// rescan or a per-row B-tree — O(n + m) rather than O(n × m).
///
/// Only an INNER or CROSS equality reaches this level. A LEFT JOIN whose
/// right side has no index still uses the nested-loop guard, so the
/// unmatched-outer-row case stays where its NULL-extension logic already lives.
/// The build keeps source order inside each bucket, so a query without ORDER BY
/// returns the same rows in the same order it always did.
/// </summary>
internal sealed class HashLookupNode : SourceNode
{
    public required SourceNode Source { get; init; }

    /// <summary>
    /// Offset and RegionWidth mark the slice of the frame that Source writes, which Build stores
    /// and MoveNext restores.
    /// </summary>
    public required int Offset { get; init; }

    public required int RegionWidth { get; init; }

    /// <summary>Key expressions evaluated against the materialised rows.</summary>
    public required Evaluator[] BuildKeys { get; init; }

    /// <summary>Key expressions evaluated against the rows already in the frame.</summary>
    public required Evaluator[] ProbeKeys { get; init; }

    /// <summary>
    /// The same columns encode both the build keys and the probe keys, so equal values on either
    /// side produce identical bytes.
    /// </summary>
    public required HashKeyColumn[] KeyColumns { get; init; }

    public required string KeyText { get; init; }

    public Func<DravonixValue[], ExecutionContext, bool>? Predicate { get; init; }

    public string? PredicateText { get; init; }

    public override IEnumerable<PlanNode> Children => [Source];

    public override string Describe() =>
        "HASH JOIN ON " + KeyText + (PredicateText is null ? string.Empty : " FILTER " + PredicateText);

    public override SourceCursor OpenCursor(ExecutionContext context) => new Cursor(this, context);

    private sealed class Cursor : SourceCursor
    {
        private readonly HashLookupNode _node;
        private readonly ExecutionContext _context;
        /// <summary>
        /// _table is null until the first Reset and is then reused for every outer row.
        /// </summary>
        private Dictionary<byte[], List<DravonixValue[]>>? _table;
        /// <summary>
        /// _matches is null when the probe missed or a probe key was NULL, and MoveNext then
        /// returns false straight away.
        /// </summary>
        private List<DravonixValue[]>? _matches;
        private int _index;
        /// <summary>
        /// This key array is reused for every probe.
        /// </summary>
        private readonly DravonixValue[] _key;

        public Cursor(HashLookupNode node, ExecutionContext context)
        {
            _node = node;
            _context = context;
            _key = new DravonixValue[node.BuildKeys.Length];
        }

        public override void Reset(DravonixValue[] row)
        {
            _context.ThrowIfCancelled();
            // Built on first use, so the cost is paid only when this level is
            // actually reached — an empty outer side costs nothing.
            _table ??= Build();

            // The previous matches are cleared before probing, so an early return on a NULL key
            // leaves no stale bucket behind.
            _matches = null;
            _index = 0;
            for (var k = 0; k < _key.Length; k++)
            {
                _key[k] = _node.ProbeKeys[k](row, _context);
                if (_key[k].IsNull) return; // NULL equals nothing, on either side
            }

            // On a miss TryGetValue sets _matches to null.
            _table.TryGetValue(HashKey.Encode(_key, _node.KeyColumns), out _matches);
        }

        private Dictionary<byte[], List<DravonixValue[]>> Build()
        {
            var table = new Dictionary<byte[], List<DravonixValue[]>>(ByteArrayComparer.Instance);
            using var source = _node.Source.OpenCursor(_context);
            // The source cursor writes its columns into this full-width row; it is reset once and
            // read to the end.
            var row = new DravonixValue[_node.RowWidth];
            source.Reset(row);
            var key = new DravonixValue[_node.BuildKeys.Length];
            while (source.MoveNext(row))
            {
                var nullKey = false;
                for (var k = 0; k < key.Length; k++)
                {
                    key[k] = _node.BuildKeys[k](row, _context);
                    // Every key is evaluated even after a NULL one has been found; the row is
                    // dropped only after the loop.
                    nullKey |= key[k].IsNull;
                }

                if (nullKey) continue; // a NULL-keyed row can never equal anything

                // Rows with equal encoded keys are appended to one bucket in the order the source
                // produced them.
                var encoded = HashKey.Encode(key, _node.KeyColumns);
                if (!table.TryGetValue(encoded, out var bucket))
                {
                    bucket = [];
                    table.Add(encoded, bucket);
                }

                // Only the frame's own columns are kept.
                bucket.Add(row.AsSpan(_node.Offset, _node.RegionWidth).ToArray());
            }

            return table;
        }

        /// <summary>
        /// MoveNext continues from _index within the current bucket, so successive calls return
        /// each match once.
        /// </summary>
        public override bool MoveNext(DravonixValue[] row)
        {
            if (_matches is null) return false;
            while (_index < _matches.Count)
            {
                // With Offset 4 and RegionWidth 2, stored values 0 and 1 go to row[4] and row[5];
                // the predicate then sees the outer values together with the restored ones.
                _matches[_index++].CopyTo(row, _node.Offset);
                if (_node.Predicate is null || _node.Predicate(row, _context)) return true;
            }

            return false;
        }
    }
}
