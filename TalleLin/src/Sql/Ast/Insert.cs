/*
 * Models an INSERT: the target, an optional column list, a conflict policy, and one row source
 * among VALUES rows, a SELECT or DEFAULT VALUES. It also holds an optional upsert clause and a
 * RETURNING projection. The row sources are independent properties, so the parser must set only
 * one of them. The planner tells the forms apart by which one is non-null or true.
 */
#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary>How an <c>INSERT</c> reacts to a row that would break a table constraint.</summary>
internal enum InsertConflict
{
    /// <summary>
    /// This is the first member and so the enum's default value, which means an InsertStatement
    /// whose Conflict is never set gets Abort.
    /// </summary>
    Abort,
    Replace,
    Ignore,
    Rollback,
    Fail,
}

/// <summary><c>INSERT INTO [schema.]table [(columns)] VALUES (...), (...)</c> or <c>INSERT INTO [schema.]table [(columns)] SELECT ...</c>.</summary>
internal sealed class InsertStatement(SourcePosition position) : SqlStatement(position)
{
    /// <summary>The target table.</summary>
    public required ObjectName Table { get; init; }

    /// <summary>The named columns, or empty when the value rows line up with the whole table schema.</summary>
    public IReadOnlyList<string> Columns { get; init; } = Array.Empty<string>();

    /// <summary>How a violating row is reacted to, whose default is <see cref="InsertConflict.Abort"/>.</summary>
    public InsertConflict Conflict { get; init; }

    /// <summary>
    /// The projection evaluated against each inserted row — one per inserted row — or empty when the
    /// statement has no <c>RETURNING</c>.
    /// </summary>
    public IReadOnlyList<SelectItem> Returning { get; init; } = Array.Empty<SelectItem>();

    /// <summary>The literal rows of a <c>VALUES</c> form, else <c>null</c>.</summary>
    public IReadOnlyList<IReadOnlyList<SqlExpression>>? Values { get; init; }

    /// <summary>The source query of an <c>INSERT ... SELECT</c> form, else <c>null</c>.</summary>
    public SelectStatement? Select { get; init; }

    /// <summary>Whether the statement is <c>DEFAULT VALUES</c>: one row of every column's default.</summary>
    public bool DefaultValues { get; init; }

    /// <summary>The upsert clause of <c>ON CONFLICT ...</c>, else <c>null</c>.</summary>
    public UpsertClause? OnConflict { get; init; }
}
