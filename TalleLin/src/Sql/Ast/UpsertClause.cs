#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary>
/// The clause an <c>INSERT</c> takes <c>ON CONFLICT</c> with: either
/// <c>ON CONFLICT DO NOTHING</c> (<see cref="DoNothing"/>) or
/// <c>ON CONFLICT DO UPDATE SET ...</c> (<see cref="Assignments"/>), optionally targeted at one
/// conflict constraint by <see cref="TargetColumns"/>.
/// </summary>
/// <param name="position">Where the clause begins, for diagnostics.</param>
internal sealed class UpsertClause(SourcePosition position) : SqlNode(position)
{
    /// <summary>
    /// The conflict target's columns in declaration order, or empty for a bare <c>ON CONFLICT</c>
    /// that any violated constraint triggers.
    /// </summary>
    public IReadOnlyList<string> TargetColumns { get; init; } = Array.Empty<string>();

    /// <summary>
    /// <c>true</c> for the discarding <c>DO NOTHING</c> form, which suppresses the violation and keeps
    /// the existing row; <c>false</c> for the <see cref="Assignments"/>-carrying update form.
    /// </summary>
    public bool DoNothing { get; init; }

    /// <summary>
    /// The update form's column assignments, in statement order. Only meaningful when
    /// <see cref="DoNothing"/> is <c>false</c>.
    /// </summary>
    public IReadOnlyList<Assignment> Assignments { get; init; } = Array.Empty<Assignment>();

    /// <summary>
    /// The update form's optional selection predicate. Only meaningful when
    /// <see cref="DoNothing"/> is <c>false</c>; <c>null</c> for an unconditional update.
    /// </summary>
    public SqlExpression? Where { get; init; }
}
