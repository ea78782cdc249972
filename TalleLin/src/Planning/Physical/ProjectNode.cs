/*
 * Computes each output row by running the projection evaluators over the matching row of one child
 * batch. Every call reads exactly one child batch, so output batches match input batches in size
 * and order, and the output width is the number of projections.
 */
using TalleLin.Execution;
using TalleLin.Records;

namespace TalleLin.Planning.Physical;

/// <summary>Evaluates the result expressions over each input batch, row by row.</summary>
internal sealed class ProjectNode : PlanNode
{
    public required PlanNode Child { get; init; }
    public required Evaluator[] Projections { get; init; }
    public string Label { get; init; } = "PROJECT";

    public override int Width => this.Projections.Length;

    public override IEnumerable<PlanNode> Children => [this.Child];

    public override string Describe()
    {
        return this.Label;
    }

    public override Operator Open(ExecutionContext context) => new ProjectOperator(this, context);

    private sealed class ProjectOperator : Operator
    {
        private ProjectNode node;
        private ExecutionContext context;
        private readonly Operator child;
        private readonly RowBatch input;

        public ProjectOperator(ProjectNode node, ExecutionContext context)
        {
            this.node = node;
            this.context = context;
            child = this.node.Child.Open(this.context);
            // The input batch is sized to the child's width, separate from the caller's batch,
            // which holds projected rows.
            input = new RowBatch(this.node.Child.Width);
        }

        public override bool Next(RowBatch batch)
        {
            batch.Clear();
            if (!child.Next(input))
            {
                return false;
            }

            var projections = this.node.Projections;
            for (var source = 0; source < input.Count; source++)
            {
                var inputRow = input[source];
                // Output row i comes from input row i, so the row count is set only after every
                // row is filled.
                var outputRow = batch.Writable(source);
                for (var position = 0; position < projections.Length; position++)
                {
                    outputRow[position] = projections[position](inputRow, context);
                }
            }
            batch.Count = input.Count;
            return true;
        }

        public override void Dispose() => child.Dispose();
    }
}
