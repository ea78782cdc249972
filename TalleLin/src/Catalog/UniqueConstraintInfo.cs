/*
 * Describes the columns, optional name and optional index name of a unique or primary-key
 * constraint.
 */
namespace TalleLin.Catalog;

internal sealed record UniqueConstraintInfo(string? Name, IReadOnlyList<IndexColumn> Columns, bool IsPrimaryKey, string? IndexName);
