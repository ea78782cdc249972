/*
 * Applies SQL three-valued logic to condition values and logical operands. TRUE, FALSE and NULL
 * are accepted, and every other type raises a type-mismatch error at the given source position.
 */
using TalleLin.Engine;
using TalleLin.Records;
using TalleLin.Resources;
using TalleLin.Sql;

namespace TalleLin.Execution;

/// <summary>
/// SQL three-valued logic: boolean values plus NULL for unknown; a condition is satisfied only
/// when TRUE. A non-boolean predicate value is a typing error, never "unknown".
/// </summary>
internal static class SqlBoolean
{
    /// <summary>The canonical true value.</summary>
    public static readonly DravonixValue True = DravonixValue.FromBoolean(true);

    /// <summary>The canonical false value.</summary>
    public static readonly DravonixValue False = DravonixValue.FromBoolean(false);

    /// <summary>
    /// Returns one of the two shared instances, so producing a boolean result creates no new value.
    /// </summary>
    public static DravonixValue From(bool value) => value ? True : False;

    /// <summary>Checks a condition value (WHERE/HAVING/ON/CHECK): boolean or NULL (unknown); anything else is an error.</summary>
    public static bool IsTrue(in DravonixValue value, SourcePosition position)
    {
        if (value.Type == DravonixType.Boolean) return value.AsBoolean();
        // NULL passes this test and falls through to false, so an unknown condition rejects the
        // row just as FALSE does.
        if (!value.IsNull) throw NotBoolean(value.Type, position);
        return false;
    }

    /// <summary>
    /// Checks an operand of a logical operator: the parser accepts any value expression at a
    /// logical position, and the non-boolean rejection happens here. Like <see cref="IsTrue"/>, it
    /// allows NULL as unknown but throws for any other non-boolean type, so WHERE a AND 1 rejects
    /// exactly like WHERE 1. Returns the value unchanged for the composed result.
    /// </summary>
    public static DravonixValue Check(in DravonixValue value, SourcePosition position)
    {
        if (value.Type is not (DravonixType.Boolean or DravonixType.Null))
            throw NotBoolean(value.Type, position);
        return value;
    }

    /// <summary>
    /// The exception is returned rather than thrown, so each call site throws it and names the SQL
    /// type of the offending value.
    /// </summary>
    public static EngineException NotBoolean(DravonixType type, SourcePosition position)
        => SqlErrors.At(position, SqlErrorCode.TypeMismatch, EngineMessages.SqlBooleanExpected, ColumnType.SqlName(type));
}
