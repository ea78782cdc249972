/*
 * One table index, as the schema loader assembles it.
 */
namespace TalleLin.Studio.Services;

public sealed record SchemaIndex(
    string Name,
    bool IsUnique,
    string Origin,
    IReadOnlyList<string> Columns,
    string? Sql);
