/*
 * Exception whose message is shown to the tool's user as is, as with the localized table-not-found
 * errors raised by the catalog and dump code.
 */
namespace TalleLin.Tools;

/// <summary>A message meant for the tool's user; everything else is a programming error.</summary>
public sealed class ToolException : Exception
{
    public ToolException()
    {
    }

    public ToolException(string message) : base(message)
    {
    }

    public ToolException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
