#nullable enable

namespace TalleLin.Sql.Ast;

/// <summary>
/// A function invocation. <see cref="Star"/> is the spelling of <c>count(*)</c> and is distinct from
/// having no arguments.
/// </summary>
internal sealed class FunctionCallExpression(
    SourcePosition position,
    string name,
    IReadOnlyList<SqlExpression> arguments,
    bool distinct,
    bool star) : SqlExpression(position)
{
    /// <summary>The function name, exactly as written.</summary>
    public string Name { get; } = name;

    /// <summary>The arguments, in order.</summary>
    public IReadOnlyList<SqlExpression> Arguments { get; } = arguments;

    /// <summary>Whether the call was written with <c>DISTINCT</c> before its argument, such as <c>count(DISTINCT x)</c>.</summary>
    public bool Distinct { get; } = distinct;

    /// <summary>
    /// Whether the call was written with <c>*</c> rather than an expression, where <c>count(*)</c> is its
    /// own form rather than an argument list.
    /// </summary>
    public bool Star { get; } = star;

    /// <summary>
    /// The window this call is run over, written as <c>OVER</c>; <c>null</c> when it is an ordinary
    /// call. A window call names the partition and frame each row's value is computed within, so the
    /// function sees the rows around it instead of only its own.
    /// </summary>
    public WindowSpec? Over { get; init; }
}
