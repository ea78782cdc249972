/*
 * Groups rows and computes aggregates over them: the first call to Next drains the whole input
 * into groups, and then each group is emitted as one output row in the order it was first seen.
 * Load keeps two views of the groups: a list that fixes the output order, and a dictionary keyed
 * by the encoded group-by bytes for lookup. Step folds each input row into the states of its
 * group. NewGroup creates one state per AggregateSpec, in the same order as Aggregates, and wraps
 * a state in DistinctState when the aggregate is DISTINCT.
 */
using System.Collections.Generic;
using System.Globalization;
using TalleLin.Execution;
using TalleLin.Execution.Aggregates;
using TalleLin.Functions;
using TalleLin.Records;

namespace TalleLin.Planning.Physical;

/// <summary>
/// Hash aggregation. With no group-by columns, there is exactly one group, and it
/// is produced even when the input is empty, so <c>SELECT COUNT(*) FROM t</c> over
/// an empty table returns one row with zero.
/// </summary>
internal sealed class AggregateNode : PlanNode
{
    /// <summary>
    /// Child is read to the end inside Load before any group is emitted, so this operator cannot
    /// return a row until its whole input has been consumed.
    /// </summary>
    public required PlanNode Child { get; init; }
    /// <summary>
    /// These are the group-by expressions, evaluated once per input row; an empty array means one
    /// implicit group.
    /// </summary>
    public required Evaluator[] Keys { get; init; }
    /// <summary>
    /// HashKey.Encode pairs each of these with the key value at the same position, so equal keys
    /// produce equal bytes.
    /// </summary>
    public required HashKeyColumn[] KeyColumns { get; init; }
    public required AggregateSpec[] Aggregates { get; init; }

    /// <summary>
    /// Output rows hold the group-by values first and then one result per aggregate; for example,
    /// GROUP BY a, b with COUNT and SUM gives a width of 2 + 2 = 4.
    /// </summary>
    public override int Width => Keys.Length + Aggregates.Length;

    public override IEnumerable<PlanNode> Children => [Child];

    /// <summary>
    /// With two keys this gives "HASH AGGREGATE (2 keys)"; with one key it gives "HASH AGGREGATE (1
    /// key)".
    /// </summary>
    public override string Describe() =>
        Keys.Length == 0
            ? "AGGREGATE"
            : string.Create(CultureInfo.InvariantCulture, $"HASH AGGREGATE ({Keys.Length} {(Keys.Length == 1 ? "key" : "keys")})");

    public override Operator Open(ExecutionContext context) => new AggregateOperator(this, context);

    /// <summary>
    /// States lines up by index with AggregateNode.Aggregates, so States[i] accumulates the i-th
    /// AggregateSpec.
    /// </summary>
    private sealed class Group(DravonixValue[] keys, AggregateState[] states)
    {
        public DravonixValue[] Keys { get; } = keys;

        public AggregateState[] States { get; } = states;
    }

    private sealed class AggregateOperator : Operator
    {
        private readonly AggregateNode _node;
        private readonly ExecutionContext _context;
        /// <summary>
        /// This is null until the first Next; after that it is the full group list, and entries
        /// before _index have already been emitted and set to null.
        /// </summary>
        private List<Group>? _groups;
        private int _index;

        public AggregateOperator(AggregateNode node, ExecutionContext context)
        {
            _node = node;
            _context = context;
        }

        /// <summary>
        /// Each call fills the batch with up to its capacity of groups, resuming at _index, and
        /// returns false once every group has been emitted.
        /// </summary>
        public override bool Next(RowBatch batch)
        {
            _groups ??= Load();

            batch.Clear();
            var width = _node.Keys.Length;
            while (_index < _groups.Count && !batch.IsFull)
            {
                var group = _groups[_index];
                _groups[_index++] = null!; // let the group go once it has been emitted
                var emitted = batch.Append();
                // Key values fill columns 0 to width-1, and aggregate results follow starting at
                // column width.
                group.Keys.CopyTo(emitted, 0);
                for (var i = 0; i < group.States.Length; i++)
                {
                    emitted[width + i] = group.States[i].Result();
                }
            }

            return batch.Count > 0;
        }

        private List<Group> Load()
        {
            var groups = new List<Group>();
            var index = new Dictionary<byte[], Group>(ByteArrayComparer.Instance);
            using var input = _node.Child.Open(_context);
            var batch = new RowBatch(_node.Child.Width);
            // keySlot is reused for every row and cloned only when a new group is created, so no
            // group shares its key array with a later row.
            var keySlot = new DravonixValue[_node.Keys.Length];

            // No group-by: one group exists before the first row is seen, so an
            // empty input still produces COUNT = 0 and NULL SUM/AVG/MIN/MAX.
            var singleGroup = _node.Keys.Length == 0 ? NewGroup([]) : null;
            if (singleGroup is not null) groups.Add(singleGroup);

            while (input.Next(batch))
            {
                for (var r = 0; r < batch.Count; r++)
                {
                    var row = batch[r];
                    var group = singleGroup;
                    if (group is null)
                    {
                        for (var k = 0; k < keySlot.Length; k++) keySlot[k] = _node.Keys[k](row, _context);
                        // ByteArrayComparer compares the bytes by content, so two rows whose keys
                        // encode to the same bytes land in the same group.
                        var key = HashKey.Encode(keySlot, _node.KeyColumns);
                        if (!index.TryGetValue(key, out group))
                        {
                            group = NewGroup((DravonixValue[])keySlot.Clone());
                            index.Add(key, group);
                            groups.Add(group);
                        }
                    }

                    Step(group, row);
                }
            }

            return groups;
        }

        /// <summary>
        /// The row is applied to every aggregate of the group in spec order; any separator is set
        /// before its value is stepped.
        /// </summary>
        private void Step(Group group, DravonixValue[] row)
        {
            for (var a = 0; a < _node.Aggregates.Length; a++)
            {
                var spec = _node.Aggregates[a];
                var state = group.States[a];

                if (spec.Kind == AggregateKind.CountStar)
                {
                    // COUNT(*) counts every row, even one whose columns are all NULL, so it steps
                    // with a NULL placeholder and evaluates no argument.
                    state.Step(DravonixValue.Null, spec.Position);
                    continue;
                }

                // Argument is non-null for every kind except COUNT(*), which has already been
                // handled above.
                var value = spec.Argument!(row, _context);
                if (value.IsNull && spec.Kind != AggregateKind.JsonGroupArray) continue; // aggregates other than the JSON array skip NULL inputs

                // The separator is evaluated only for rows with a non-NULL value, and the latest
                // one overwrites the last, with a NULL separator becoming an empty string; a
                // DistinctState is unwrapped to reach the GroupConcatState inside it.
                if (spec.Separator is not null)
                {
                    var separator = spec.Separator(row, _context);
                    var inner = state is DistinctState d ? d.Inner : state;
                    ((GroupConcatState)inner).Separator = separator.IsNull ? string.Empty : separator.AsString();
                }

                state.Step(value, spec.Position);
            }
        }

        private Group NewGroup(DravonixValue[] keys)
        {
            var states = new AggregateState[_node.Aggregates.Length];
            for (var i = 0; i < states.Length; i++)
            {
                var spec = _node.Aggregates[i];
                // Any kind not listed here, which includes the concatenating aggregate, gets a
                // GroupConcatState.
                AggregateState state = spec.Kind switch
                {
                    AggregateKind.CountStar or AggregateKind.Count => new CountState(),
                    AggregateKind.Sum => new SumState(average: false),
                    AggregateKind.Avg => new SumState(average: true),
                    AggregateKind.Min => new ExtremeState(max: false, spec.Collation),
                    AggregateKind.Max => new ExtremeState(max: true, spec.Collation),
                    AggregateKind.JsonGroupArray => new JsonArrayState(),
                    _ => new GroupConcatState()
                };

                // COUNT(*) has no argument to deduplicate, so it is never wrapped.
                if (spec.Distinct && spec.Kind != AggregateKind.CountStar)
                {
                    // A Real-typed argument gets KeyNormalization.Double in the DISTINCT key, and
                    // every other type gets KeyNormalization.Exact.
                    var normalization = spec.ArgumentType == DravonixType.Real
                        ? KeyNormalization.Double
                        : KeyNormalization.Exact;
                    state = new DistinctState(state, new HashKeyColumn(normalization, spec.Collation));
                }

                states[i] = state;
            }

            return new Group(keys, states);
        }
    }
}

/// <summary>
/// A planned aggregate: which function, its argument (<see langword="null"/> for
/// <c>COUNT(*)</c>), whether the argument is DISTINCT, and the expression type of
/// its argument — which fixes the key normalisation the DISTINCT set uses.
/// </summary>
internal sealed record AggregateSpec(
    AggregateKind Kind,
    Evaluator? Argument,
    bool Distinct,
    DravonixType ArgumentType,
    Collations.CollationKind Collation,
    Sql.SourcePosition Position)
{
    /// <summary>The separator of a concatenating aggregate, when one is given.</summary>
    public Evaluator? Separator { get; init; }
}
