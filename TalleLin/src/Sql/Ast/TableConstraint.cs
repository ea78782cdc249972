/*
 * Describes one table-level constraint as a kind plus optional members. Which members apply
 * depends on the kind, so readers should check Kind first.
 */
#nullable enable

using TalleLin.Collations;

namespace TalleLin.Sql.Ast;

/// <summary>A constraint written as its own clause in a <c>CREATE TABLE</c>, covering one or more columns.</summary>
internal sealed class TableConstraint : SqlNode
{
    /// <summary>
    /// An explicit constructor lets Columns start out empty, and an object initializer that runs
    /// afterwards can still replace it.
    /// </summary>
    public TableConstraint(SourcePosition position, TableConstraintKind kind)
        : base(position)
    {
        Kind = kind;
        // Because of this empty default, CHECK and foreign-key constraints expose no key columns
        // instead of null, so callers can iterate without a null test.
        Columns = Array.Empty<IndexedColumn>();
    }

    /// <summary>Which constraint this is.</summary>
    public TableConstraintKind Kind { get; }

    /// <summary>The constraint's own name, from <c>CONSTRAINT name</c>; <c>null</c> when anonymous.</summary>
    public string? Name { get; init; }

    /// <summary>
    /// The key columns, each with its own collation and sort order. Used by a
    /// <see cref="TableConstraintKind.PrimaryKey"/> and a <see cref="TableConstraintKind.Unique"/>
    /// constraint, which SQLite builds an index from.
    /// </summary>
    public IReadOnlyList<IndexedColumn> Columns { get; init; }

    /// <summary>The checked expression of a <see cref="TableConstraintKind.Check"/> constraint, else <c>null</c>.</summary>
    public SqlExpression? Expression { get; init; }

    /// <summary>The referenced table and columns, for a <see cref="TableConstraintKind.ForeignKey"/>.</summary>
    public ForeignKeyClause? Reference { get; init; }
}
