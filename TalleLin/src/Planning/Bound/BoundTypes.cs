/*
 * Maps expression types to schema column types and merges the collations of two operands. Decimal
 * maps to AnyDecimal, and any type without its own entry, such as Null, maps to Text.
 */
using TalleLin.Collations;
using TalleLin.Records;

namespace TalleLin.Planning.Bound;

/// <summary>Type and collation derivation shared by the bound expression builders.</summary>
internal static class BoundTypes
{
    /// <summary>The schema column type an expression type reads and writes as.</summary>
    public static ColumnType Of(DravonixType type) => type switch
    {
        DravonixType.Integer => ColumnType.Integer,
        DravonixType.Real => ColumnType.Real,
        DravonixType.Decimal => ColumnType.AnyDecimal,
        DravonixType.Text => ColumnType.Text,
        DravonixType.Blob => ColumnType.Blob,
        DravonixType.Boolean => ColumnType.Boolean,
        DravonixType.DateTime => ColumnType.DateTime,
        DravonixType.Date => ColumnType.Date,
        DravonixType.Guid => ColumnType.Guid,
        _ => ColumnType.Text
    };

    /// <summary>
    /// Combined collation and strength: explicit over column over none.
    /// </summary>
    public static (CollationKind Collation, CollationStrength Strength) Combine(BoundExpression left,
        BoundExpression right)
    {
        // Precedence is explicit over column over none, left before right within each level. A
        // column collation on the left loses to an explicit one on the right, and when both are
        // explicit the left one wins.
        if (left.CollationStrength == CollationStrength.Explicit)
        {
            return (left.Collation, CollationStrength.Explicit);
        }

        if (right.CollationStrength == CollationStrength.Explicit)
        {
            return (right.Collation, CollationStrength.Explicit);
        }

        if (left.CollationStrength == CollationStrength.Column)
        {
            return (left.Collation, CollationStrength.Column);
        }

        // When neither side is explicit or column-derived, the collation is the enum's default and
        // the strength is None.
        return right.CollationStrength == CollationStrength.Column
            ? (right.Collation, CollationStrength.Column)
            : (default(CollationKind), CollationStrength.None);
    }
}
