/*
 * The provider error for a fault in the SQL text: besides the message it keeps the line and column
 * where the fault was found and the engine's SQL error code.
 */
namespace TalleLin.Data;

/// <summary>A SQL statement could not be parsed, bound or run; the position points into its text.</summary>
public sealed class SqlException : TalleLinException
{
    private readonly int _errorCode;

    public SqlException(string message, int line, int column, int errorCode) : base(message)
    {
        Line = line;
        Column = column;
        _errorCode = errorCode;
    }

    /// <summary>One-based line of the fault in the command text; zero when no position is known.</summary>
    public int Line { get; }

    /// <summary>One-based column of the fault in its line.</summary>
    public int Column { get; }

    /// <summary>The engine's SQL error code.</summary>
    public override int ErrorCode => _errorCode;
}
