/*
 * Represents a parsed ALTER TABLE as a statement holding the target table and exactly one action.
 * The action's kind decides which of its optional members the planner reads, and the rest stay at
 * their defaults.
 */
using TalleLin.Collations;
using TalleLin.Records;

#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary>
/// One action of an <c>ALTER TABLE</c> statement. Only the members the action actually uses are
/// meaningful: <see cref="Column"/> for a column rename or drop, <see cref="NewName"/> for a table or
/// column rename, and <see cref="NewColumn"/> for adding a column.
/// </summary>
internal sealed class AlterTableAction(SourcePosition position, AlterTableActionKind kind) : SqlNode(position)
{
    public AlterTableActionKind Kind { get; } = kind;

    /// <summary>The existing column, for rename column and drop column.</summary>
    public string? Column { get; init; }

    /// <summary>The new table or column name, for the two rename actions.</summary>
    public string? NewName { get; init; }

    /// <summary>The new column, for add column.</summary>
    public ColumnDefinition? NewColumn { get; init; }

    // The column's parts, set when the action parses its definition.
    public ColumnType Type { get; init; }

    /// <summary>
    /// Null when the parsed column carried no expression.
    /// </summary>
    public SqlExpression? Expression { get; init; }

    /// <summary>
    /// A value type, so an action that never sets it holds the enum's default member rather than
    /// null.
    /// </summary>
    public CollationKind Collation { get; init; }

    /// <summary>
    /// Null unless the parsed column carried a constraint.
    /// </summary>
    public TableConstraint? Constraint { get; init; }
}

/// <summary><c>ALTER TABLE name action</c>.</summary>
internal sealed class AlterTableStatement(SourcePosition position, ObjectName table, AlterTableAction action)
    : SqlStatement(position)
{
    /// <summary>
    /// May carry a schema qualifier, and ToString then prints schema.name.
    /// </summary>
    public ObjectName Table { get; } = table;

    /// <summary>
    /// There is exactly one action per statement, so several alterations need several statements.
    /// </summary>
    public AlterTableAction Action { get; } = action;
}
