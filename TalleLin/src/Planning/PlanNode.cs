/*
 * Base of every physical plan node: the row width it produces, the planner's row estimate, its
 * child nodes, its EXPLAIN text and the operator that runs it.
 */
using TalleLin.Execution;

namespace TalleLin.Planning;

internal abstract class PlanNode
{
    /// <summary>Values per output row; sizes the RowBatch its parent reads.</summary>
    public abstract int Width { get; }

    public double EstimatedRows { get; init; }

    public virtual IEnumerable<PlanNode> Children => [];

    /// <summary>One line of EXPLAIN text for this node.</summary>
    public abstract string Describe();

    public abstract Operator Open(ExecutionContext context);
}
