/*
 * Syntax nodes for a WITH clause. The clause holds one recursive flag and an ordered list of
 * common table expressions, and each expression pairs a name and an optional column list with the
 * SELECT that defines its rows.
 */
namespace TalleLin.Sql.Ast;

// Una definición común de `WITH name [(cols)] AS (SELECT)`.
// `Columns` es la lista de columnas que renombra la expresión
// (`WITH x (a, b) AS …`); vacía significa que la CTE conserva los nombres que su
// propio SELECT produce.
internal sealed class WithClause : SqlNode
{
    public WithClause(SourcePosition position, bool recursive, IReadOnlyList<CommonTableExpression> tables)
        : base(position)
    {
        Recursive = recursive;
        Tables = tables;
    }

    /// <summary>
    /// Kept once for the whole clause rather than per table, so every entry in Tables shares the
    /// same setting.
    /// </summary>
    public bool Recursive { get; }

    public IReadOnlyList<CommonTableExpression> Tables { get; }
}

internal sealed class CommonTableExpression : SqlNode
{
    public CommonTableExpression(SourcePosition position, string name,
        IReadOnlyList<string> columns, SelectStatement select) : base(position)
    {
        Name = name;
        Columns = columns;
        Select = select;
    }

    public string Name { get; }

    public IReadOnlyList<string> Columns { get; }

    public SelectStatement Select { get; }
}
