/*
 * Represents a column reference resolved to a joined-row ordinal, plus a depth that separates
 * local columns from correlated outer references.
 */
using TalleLin.Collations;
using TalleLin.Functions;
using TalleLin.Planning.Logical;
using TalleLin.Records;
using TalleLin.Sql;
using TalleLin.Sql.Ast;

namespace TalleLin.Planning.Bound;

/// <summary>A column reference, resolved to an ordinal in the joined row. Depth 0 is the innermost query; depth >0 is a correlated outer reference (Ordinal = outer slot offset).</summary>
internal class BoundColumn : BoundExpression
{
    /// <summary>
    /// Depth defaults to 0, so binding a column of the current query needs no depth argument.
    /// </summary>
    public BoundColumn(SourcePosition position, int ordinal, DravonixType type, string name, int depth = 0) : base(position, type)
    {
        this.Ordinal = ordinal;
        this.Depth = depth;
        this.Name = name;
    }

    /// <summary>
    /// Returns the constructor's ordinal here, but it is virtual so a subclass can supply the slot
    /// another way.
    /// </summary>
    public virtual int Ordinal { get; }

    /// <summary>0 for the innermost query's own columns; >0 for a correlated reference into an enclosing query, Ordinal being that outer joined row's slot.</summary>
    public int Depth { get; }

    /// <summary>The source column's name, for diagnostics; null where a column is not a declared one (an internal synthetic, for instance).</summary>
    public string Name { get; }

    /// <summary>True when the column is declared NOT NULL: a real constraint on the stored value, not a prediction. The binder sets it on a base-table column reference; specializations above consume the fact.</summary>
    public bool NotNull { get; init; }
}
