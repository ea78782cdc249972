/*
 * The provider's own error type, derived from DbException so callers can catch it through the
 * common base class.
 */
using System.Data.Common;

namespace TalleLin.Data;

/// <summary>Represents an TalleLin ADO.NET provider error.</summary>
public class TalleLinException : DbException {
	public TalleLinException() : base() { }
	public TalleLinException(string message) : base(message) { }
	public TalleLinException(string message, Exception innerException) : base(message, innerException) { }
}
