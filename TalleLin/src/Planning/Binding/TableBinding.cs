/*
 * Bundles what a write statement needs to keep one table's derived data consistent. TableBinding
 * holds the table's generated, default and CHECK expressions plus its IndexBinding entries. Each
 * IndexBinding pairs an index's bound key expressions and optional partial predicate with string
 * signatures.
 */
using TalleLin.Catalog;
using TalleLin.Planning.Bound;

namespace TalleLin.Planning.Binding;

/// <summary>Pre-bound maintenance expressions for one table — generated
/// columns, defaults in declaration order, and CHECK constraints paired
/// with their metadata, all bound against the table's own row layout
/// (slot = declaration ordinal).</summary>
internal sealed record TableBinding(IReadOnlyList<BoundExpression> Generated,
    IReadOnlyList<BoundExpression> Defaults,
    IReadOnlyList<(CheckConstraintInfo Meta, BoundExpression Expr)> Checks)
{
    /// <summary>Pre-bound indexes of the table. They and
    /// the predicate forms referenced by frozen batch plans are recorded on
    /// the plan for teardown.</summary>
    public IReadOnlyList<IndexBinding> Indexes { get; init; }
        = Array.Empty<IndexBinding>();
}

/// <summary>One index maintained by a write statement: the catalog entry
/// (also storing the DDL creation triple), its
/// column expressions bound against the table layout, its partial
/// predicate (null for a full index), and the canonical
/// literal-neutral signature of each for plan-cache predicate recording.</summary>
internal sealed record IndexBinding(IndexInfo Index,
    IReadOnlyList<BoundExpression> Columns, BoundExpression? Predicate)
{
    /// <summary>
    /// Both signature lists are required, so every IndexBinding must supply them when it is
    /// created.
    /// </summary>
    public required IReadOnlyList<string> ColumnSignatures { get; init; }
    /// <summary>
    /// Entries are nullable, unlike ColumnSignatures, matching the nullable Predicate.
    /// </summary>
    public required IReadOnlyList<string?> PredicateSignatures { get; init; }
}
