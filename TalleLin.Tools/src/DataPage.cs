/*
 * One page of a query result as the data viewer hands it out: headers, types and display rows.
 */
namespace TalleLin.Tools;

/// <summary>One page of a query as display text; null stands for NULL.</summary>
public sealed record DataPage(string[] Columns, string[] Types, IReadOnlyList<string?[]> Rows, bool HasMore);
