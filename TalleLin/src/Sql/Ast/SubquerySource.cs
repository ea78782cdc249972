#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary>A parenthesized <c>SELECT</c> in FROM position, optionally aliased.</summary>
internal sealed class SubquerySource(SourcePosition position, SelectStatement select, string? alias)
    : TableSource(position)
{
    /// <summary>The query whose result rows become this source's rows.</summary>
    public SelectStatement Select { get; } = select;

    /// <summary>The name by which the derived rows may be qualified, or <c>null</c> when there is none.</summary>
    public string? Alias { get; } = alias;
}
