/*
 * Holds one query batch as its column names, type names and cached rows, plus a flag marking the
 * cache as truncated.
 */
namespace TalleLin.Studio.Services;

/// <summary>
/// One executed batch, cached as read so filtering and sorting run in memory.
/// </summary>
public sealed class ResultSet(IReadOnlyList<string> columns, IReadOnlyList<string> types)
{
    public RowCollection Rows { get; } = [];
    public IReadOnlyList<string> Columns { get; } = columns;
    public IReadOnlyList<string> Types { get; } = types;
    public bool IsTruncated { get; set; }
}
