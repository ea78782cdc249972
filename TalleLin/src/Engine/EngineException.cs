/*
 * One exception type for engine failures, tagged with a kind. SQL errors also carry a line, column
 * and error code. Factory methods format their message with the invariant culture. When given no
 * arguments, they return the format text unchanged, so braces in it are not treated as
 * placeholders.
 */
using System.Globalization;

namespace TalleLin.Engine;

/// <summary>An engine failure that carries enough information to be reported consistently.</summary>
internal sealed class EngineException : Exception
{
    public EngineException(EngineErrorKind kind, string message) : base(message) => Kind = kind;
    public EngineException(EngineErrorKind kind, string message, Exception innerException) : base(message, innerException) => Kind = kind;

    /// <summary>
    /// This constructor always sets the kind to Sql.
    /// </summary>
    public EngineException(string message, int line, int column, int errorCode) : base(message)
    {
        Kind = EngineErrorKind.Sql;
        Line = line;
        Column = column;
        ErrorCode = errorCode;
    }

    public EngineErrorKind Kind { get; }
    public int Line { get; }
    public int Column { get; }
    public int ErrorCode { get; }

    /// <summary>A structural problem with a database file.</summary>
    public static EngineException Corrupt(string format, params ReadOnlySpan<object?> args) => new(EngineErrorKind.Corrupt, Format(format, args));

    /// <summary>A general failure.</summary>
    public static EngineException General(string format, params ReadOnlySpan<object?> args) => new(EngineErrorKind.General, Format(format, args));

    /// <summary>A constraint violation.</summary>
    public static EngineException Constraint(string format, params ReadOnlySpan<object?> args) => new(EngineErrorKind.Constraint, Format(format, args));

    /// <summary>The database is locked.</summary>
    public static EngineException Locked(string format, params ReadOnlySpan<object?> args) => new(EngineErrorKind.Locked, Format(format, args));

    /// <summary>Format a message the same way, without creating an exception.</summary>
    public static string Detail(string format, params ReadOnlySpan<object?> args) => Format(format, args);

    /// <summary>
    /// For example, "missing {x}" with no arguments comes back as written. With arguments,
    /// string.Format fills the placeholders.
    /// </summary>
    private static string Format(string format, ReadOnlySpan<object?> args)
        => args.IsEmpty ? format : string.Format(CultureInfo.InvariantCulture, format, args);
}
