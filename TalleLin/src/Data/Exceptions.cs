/*
 * Provider exceptions for a broken constraint, a damaged file, a database locked by another
 * writer, and an encrypted file opened without its password. Each exposes the usual three
 * constructors, and the engine's error translation uses the message-and-inner form.
 */
namespace TalleLin.Data;

/// <summary>
/// A constraint was violated.
/// </summary>
public sealed class ConstraintViolationException : TalleLinException
{
	public ConstraintViolationException()
	{
	}

	public ConstraintViolationException(string message) : base(message)
	{
	}

	/// <summary>
	/// The translator passes the engine exception here as the inner exception, so its details stay
	/// reachable.
	/// </summary>
	public ConstraintViolationException(string message, Exception innerException) : base(message, innerException)
	{
	}
}

/// <summary>
/// The database file, or a page an operation touched, failed validation.
/// </summary>
public sealed class CorruptDatabaseException : TalleLinException
{
	public CorruptDatabaseException()
	{
	}

	public CorruptDatabaseException(string message) : base(message)
	{
	}

	public CorruptDatabaseException(string message, Exception innerException) : base(message, innerException)
	{
	}
}

/// <summary>
/// The file is claimed by another writer, or needs a lock that a concurrent transaction holds.
/// </summary>
public sealed class DatabaseLockedException : TalleLinException
{
	public DatabaseLockedException()
	{
	}

	public DatabaseLockedException(string message) : base(message)
	{
	}

	public DatabaseLockedException(string message, Exception innerException) : base(message, innerException)
	{
	}
}

/// <summary>
/// The file is encrypted and no password was given.
/// </summary>
public sealed class KeyRequiredException : TalleLinException
{
	public KeyRequiredException()
	{
	}

	public KeyRequiredException(string message) : base(message)
	{
	}

	public KeyRequiredException(string message, Exception innerException) : base(message, innerException)
	{
	}
}
