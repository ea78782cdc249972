/*
 * Picks the provider exception for an engine error according to its kind, and falls back to the
 * base TalleLinException for any other kind.
 */
using TalleLin.Engine;

namespace TalleLin.Data;

internal static class ExceptionTranslator
{
	/// <summary>
	/// A SQL error keeps its line, column and error code but is not wrapped; every other kind keeps
	/// the engine exception as its inner exception.
	/// </summary>
	public static TalleLinException Translate(EngineException exception) => exception.Kind switch
	{
		EngineErrorKind.Corrupt => new CorruptDatabaseException(exception.Message, exception),
		EngineErrorKind.Locked => new DatabaseLockedException(exception.Message, exception),
		EngineErrorKind.Constraint => new ConstraintViolationException(exception.Message, exception),
		EngineErrorKind.Sql => new SqlException(exception.Message, exception.Line, exception.Column, exception.ErrorCode),
		EngineErrorKind.KeyRequired => new KeyRequiredException(exception.Message, exception),
		_ => new TalleLinException(exception.Message, exception),
	};
}
