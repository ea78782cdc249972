#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary><c>VACUUM [schema-name] [INTO filename]</c>.</summary>
internal sealed class VacuumStatement(SourcePosition position, string? schema, SqlExpression? into)
    : SqlStatement(position)
{
    /// <summary>The schema to rewrite, else <c>null</c>.</summary>
    public string? Schema { get; } = schema;

    /// <summary>The destination file, else <c>null</c> for an in-place rewrite.</summary>
    public SqlExpression? Into { get; } = into;
}
