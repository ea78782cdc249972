/*
 * Exception that carries a trigger's RAISE(IGNORE) as control flow out of the statement.
 */
namespace TalleLin.Engine;

/// <summary>
/// Signals a trigger's <c>RAISE(IGNORE)</c>.
/// </summary>
internal sealed class TriggerIgnoreException : Exception
{
	/// <summary>
	/// The parameterless form uses the clause itself as its message.
	/// </summary>
	public TriggerIgnoreException() : base("RAISE(IGNORE)")
	{
	}

	public TriggerIgnoreException(string message) : base(message)
	{
	}

	public TriggerIgnoreException(string message, Exception innerException) : base(message, innerException)
	{
	}
}
