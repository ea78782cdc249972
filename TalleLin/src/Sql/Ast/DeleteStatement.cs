#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary><c>DELETE FROM [schema.]table [[AS] alias] [WHERE expr]</c>.</summary>
internal sealed class DeleteStatement(SourcePosition position) : SqlStatement(position)
{
    /// <summary>The target table.</summary>
    public required ObjectName Table { get; init; }

    /// <summary>The alias the target table may be referenced by, or <c>null</c>.</summary>
    public string? Alias { get; init; }

    /// <summary>The row filter, or <c>null</c> to delete every row.</summary>
    public SqlExpression? Where { get; init; }

    /// <summary>
    /// The projection evaluated against each row as it is deleted — one per matching row — or empty
    /// when the statement has no <c>RETURNING</c>.
    /// </summary>
    public IReadOnlyList<SelectItem> Returning { get; init; } = Array.Empty<SelectItem>();
}
