/*
 * A subquery whose child plan is not executed during binding; Kind selects scalar, EXISTS or IN.
 * Only the IN form's Operand counts as a tree child, so walks never enter Plan. Any subquery
 * invalidates a signature and never compares equal, and only a correlated one makes an expression
 * row-dependent.
 */
using TalleLin.Collations;
using TalleLin.Sql;
using TalleLin.Records;

namespace TalleLin.Planning.Bound;

/// <summary>A subquery: scalar, EXISTS, or IN.</summary>
internal sealed class BoundSubquery : BoundExpression
{
    public BoundSubquery(SourcePosition position, SubqueryKind kind, PlanNode plan, DravonixType type)
        : base(position, type)
    {
        Kind = kind;
        Plan = plan;
    }

    public SubqueryKind Kind { get; }

    /// <summary>The unexecuted child plan.</summary>
    public PlanNode Plan { get; }

    /// <summary>True when the subtree reads an outer scope.</summary>
    public bool IsCorrelated { get; init; }

    public int Id { get; init; }

    /// <summary>For IN only: the outer operand.</summary>
    public BoundExpression? Operand { get; init; }

    public bool Negated { get; init; }

    public CollationKind CompareCollation { get; init; }

    /// <summary>Type of the projected column.</summary>
    public DravonixType ColumnType { get; init; }
}
