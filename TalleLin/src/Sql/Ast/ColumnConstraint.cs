/*
 * Describes one column-level constraint as a kind tag plus a flat set of optional members. The
 * parser sets only the members that the kind needs. Unused members keep their defaults (null,
 * false, or the enum's default collation), so the planner must switch on Kind before it reads
 * anything else. Otherwise a default such as false or the first collation could be taken for a
 * written value.
 */
using TalleLin.Collations;

#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary>
/// A constraint attached to a single column in a <c>CREATE TABLE</c>. Every kind names its column
/// implicitly by position in the definition, so the node carries no column name of its own. Which
/// member each kind uses is documented on the member.
/// </summary>
internal sealed class ColumnConstraint(SourcePosition position, ColumnConstraintKind kind) : SqlNode(position)
{
    /// <summary>
    /// Decides which other members are meaningful. For example, PrimaryKey reads Descending and
    /// Autoincrement, and Collate reads Collation. Expression serves DEFAULT, CHECK and generated
    /// columns alike, so its meaning also depends on this kind.
    /// </summary>
    public ColumnConstraintKind Kind { get; } = kind;

    /// <summary>The constraint's own name, from <c>CONSTRAINT name</c>; <c>null</c> when anonymous.</summary>
    public string? Name { get; init; }

    /// <summary>
    /// The literal after <c>DEFAULT</c>, the checked expression after <c>CHECK (</c>, or the expression
    /// after <c>GENERATED ALWAYS AS</c>. Null for the kinds that carry none of these.
    /// </summary>
    public SqlExpression? Expression { get; init; }

    /// <summary>The collation after <c>COLLATE</c>. Only meaningful for <see cref="ColumnConstraintKind.Collate"/>.</summary>
    public CollationKind Collation { get; init; }

    /// <summary>The referenced table, and optional columns, for a column-level <c>REFERENCES</c>.</summary>
    public ForeignKeyClause? Reference { get; init; }

    /// <summary>Sort order of a <c>PRIMARY KEY</c>. Only meaningful for <see cref="ColumnConstraintKind.PrimaryKey"/>.</summary>
    public bool Descending { get; init; }

    /// <summary>Whether an <c>AUTOINCREMENT</c> keyword followed a <c>PRIMARY KEY</c>.</summary>
    public bool Autoincrement { get; init; }

    /// <summary>Whether a <c>STORED</c> keyword followed a <c>GENERATED ALWAYS AS</c> expression.</summary>
    public bool Stored { get; init; }

    /// <summary>Whether the constraint was written in its short form.</summary>
    public bool ShortForm { get; init; }
}
