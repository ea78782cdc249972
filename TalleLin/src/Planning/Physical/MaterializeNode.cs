/*
 * Reads its child source once, on the first Reset, and keeps a copy of only its own region of each
 * row. Every later Reset rewinds the stored rows, and MoveNext writes each one back into the
 * caller's row at Offset before applying the optional predicate.
 */
using TalleLin.Execution;
using TalleLin.Records;

namespace TalleLin.Planning.Physical;

/// <summary>Captures its child when opened and replays only the child's slots afterward, so a
/// correlated subquery sees one capture no matter how often the surrounding join restarts it.</summary>
internal sealed class MaterializeNode : SourceNode
{
    public required SourceNode Source { get; init; }
    public required int Offset { get; init; }
    public required int RegionWidth { get; init; }
    public Func<DravonixValue[], ExecutionContext, bool>? Predicate { get; init; }

    /// <summary>Complete predicate as SQL text, retained for EXPLAIN QUERY PLAN.</summary>
    public new string? PredicateText { get; init; }

    public override IEnumerable<PlanNode> Children => [this.Source];

    public override string Describe()
    {
        return this.PredicateText is null ? "MATERIALIZE" : "MATERIALIZE FILTER " + this.PredicateText;
    }

    public override SourceCursor OpenCursor(ExecutionContext context) => new Cursor(this, context);

    private sealed class Cursor : SourceCursor
    {
        private MaterializeNode node;
        private ExecutionContext context;
        private List<DravonixValue[]>? _rows;
        private int _index;

        public Cursor(MaterializeNode node, ExecutionContext context)
        {
            this.node = node;
            this.context = context;
        }

        public override void Reset(DravonixValue[] row)
        {
            context.ThrowIfCancelled();
            // Rows are loaded on the first Reset only; later resets reuse them even when the outer
            // row has changed.
            _rows ??= Load();
            _index = 0;
        }

        private List<DravonixValue[]> Load()
        {
            var rows = new List<DravonixValue[]>();
            using var cursor = node.Source.OpenCursor(context);
            // A private row buffer of full width, so loading never touches the caller's row.
            var sink = new DravonixValue[node.RowWidth];
            cursor.Reset(sink);
            while (cursor.MoveNext(sink))
            {
                // Copies just the region slots, since the sink is reused for the next row.
                rows.Add(sink.AsSpan(node.Offset, node.RegionWidth).ToArray());
            }
            return rows;
        }

        public override bool MoveNext(DravonixValue[] row)
        {
            while (_index < _rows!.Count)
            {
                // Only the region slots are overwritten, so the rest of the caller's row stays as
                // it was.
                _rows[_index++].CopyTo(row, node.Offset);
                if (node.Predicate is null || node.Predicate(row, context))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
