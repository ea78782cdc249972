/*
 * A query-plan row whose child rows are attached after construction.
 */
namespace TalleLin.Studio.Services;

/// <summary>A single row of EXPLAIN QUERY PLAN output, tree-shaped.</summary>
public sealed record PlanNode(int Id, int Parent, string Detail)
{
    public List<PlanNode> Children { get; } = new();
}
