/*
 * Runs a cached script one statement at a time on the connection's session and exposes only the
 * statements that return columns as results. Start or StartAsync registers the reader as the
 * connection's active reader and runs statements up to the first one with columns. NextResult
 * disposes the current result and continues. Statements without columns are disposed at once, but
 * their affected-row counts still accumulate. Close drains the remaining statements. End then
 * clears the active reader, notifies the command, stops the scope and closes the connection when
 * CommandBehavior.CloseConnection is set. Failures while reading, advancing or closing go through
 * Fail, which tears the reader down before the command translates and rethrows the error.
 */
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Globalization;
using TalleLin.Engine;
using TalleLin.Planning.Logical;
using TalleLin.Resources;

namespace TalleLin.Data;

/// <summary>Strict forward-only reader over a pull-based TalleLin result.</summary>
public sealed class TalleLinDataReader : DbDataReader {
	/// <summary>
	/// Cached completed tasks let ReadAsync and IsDBNullAsync return without allocating, since both
	/// run synchronously.
	/// </summary>
	private static readonly Task<bool> TrueTask = Task.FromResult(true);
	private static readonly Task<bool> FalseTask = Task.FromResult(false);

	private readonly TalleLinCommand _command;
	private readonly TalleLinConnection _connection;
	private readonly CachedScript _script;
	private readonly IReadOnlyDictionary<string, Records.DravonixValue> _parameters;
	private readonly CommandBehavior _behavior;
	private readonly CancellationToken _token;
	private CommandScope _scope;
	/// <summary>
	/// Index of the next statement in _script to run; it only increases.
	/// </summary>
	private int _next;
	private QueryResult? _result;
	/// <summary>
	/// Set when HasRows has already pulled a row to answer its question; the next Read must hand
	/// over that row instead of pulling another.
	/// </summary>
	private bool _pendingRow;
	/// <summary>
	/// Whether the result's Current row may be read by the value getters.
	/// </summary>
	private bool _hasRow;
	private bool _closed;
	/// <summary>
	/// Stays -1 until some statement reports a non-negative count (see Accept).
	/// </summary>
	private int _recordsAffected = -1;

	internal TalleLinDataReader(TalleLinCommand command, TalleLinConnection connection, CachedScript script,
		IReadOnlyDictionary<string, Records.DravonixValue> parameters, CommandBehavior behavior,
		CancellationToken token, CommandScope scope) {
		_command = command;
		_connection = connection;
		_script = script;
		_parameters = parameters;
		_behavior = behavior;
		_token = token;
		_scope = scope;
	}

	/// <summary>Returns the current nesting depth. TalleLin does not expose nested rows.</summary>
	public override int Depth => 0;
	/// <summary>Returns the column count of the current result (zero when there is no result).</summary>
	public override int FieldCount => _result?.FieldCount ?? 0;

	/// <summary>Indicates whether the current result contains at least one row.</summary>
	public override bool HasRows {
		// Answers by reading one row ahead and parking it in _pendingRow, so asking never loses a
		// row; no result, or a result with no columns, gives false.
		get {
			ThrowIfClosed();
			if (_result is null || _result.FieldCount == 0) {
				return false;
			}
			if (_hasRow || _pendingRow) {
				return true;
			}
			_pendingRow = ReadResult();
			return _pendingRow;
		}
	}

	/// <summary>Indicates whether the reader has been closed.</summary>
	public override bool IsClosed => _closed;
	/// <summary>Returns the number of rows changed, inserted, or deleted; -1 until a statement reports affected rows.</summary>
	public override int RecordsAffected => _recordsAffected;
	/// <summary>Returns the number of columns visible on a non-fixed-layout reader (same as FieldCount).</summary>
	public override int VisibleFieldCount => FieldCount;

	/// <summary>Returns the value at the column ordinal or throws for out-of-range read access.</summary>
	public override object this[int ordinal] => GetValue(ordinal);
	/// <summary>Returns the value of the named column or throws when the column is missing.</summary>
	public override object this[string name] => GetValue(GetOrdinal(name));

	public override bool Read() {
		ThrowIfClosed();
		if (_result is null) {
			return false;
		}
		// Hands over the row parked by HasRows, so that row is not skipped.
		if (_pendingRow) {
			_pendingRow = false;
			_hasRow = true;
			return true;
		}
		// With no current result, Read returns false instead of throwing.
		_hasRow = ReadResult();
		return _hasRow;
	}

	public override Task<bool> ReadAsync(CancellationToken cancellationToken) {
		// Only this token is checked; the row pull itself runs synchronously on the calling
		// thread.
		cancellationToken.ThrowIfCancellationRequested();
		return Read() ? TrueTask : FalseTask;
	}

	public override bool NextResult() {
		ThrowIfClosed();
		try {
			// The result is disposed before advancing; if Advance finds no further statement with
			// columns, _result stays null and later Read calls return false.
			CloseResult();
			return Advance();
		} catch (Exception ex) {
			// Fail runs first so that the reader is closed and the scope is stopped with the raw
			// error before the translated exception reaches the caller.
			Fail(ex);
			throw _command.Translate(ex);
		}
	}

	public override async Task<bool> NextResultAsync(CancellationToken cancellationToken) {
		ThrowIfClosed();
		try {
			CloseResult();
			return await AdvanceAsync().ConfigureAwait(false);
		} catch (Exception ex) {
			Fail(ex);
			throw _command.Translate(ex);
		}
	}

	public override void Close() {
		if (_closed) {
			return;
		}
		try {
			CloseResult();
			// Runs every remaining statement even when the caller stopped reading early; results
			// with columns are disposed unread, but their affected-row counts are still added.
			while (Advance()) {
				CloseResult();
			}
		} catch (Exception ex) {
			Fail(ex);
			throw _command.Translate(ex);
		}
		// End comes after draining, so the count handed to the scope covers the whole script.
		End(null);
	}

	public override async Task CloseAsync() {
		if (_closed) {
			return;
		}
		try {
			CloseResult();
			while (await AdvanceAsync().ConfigureAwait(false)) {
				CloseResult();
			}
		} catch (Exception ex) {
			Fail(ex);
			throw _command.Translate(ex);
		}
		End(null);
	}

	/// <summary>Reads the current value as a boolean.</summary>
	public override bool GetBoolean(int ordinal) {
		Records.DravonixValue value = Value(ordinal);
		return ValueConverter.ToBoolean(value, GetName(ordinal));
	}

	/// <summary>Reads INTEGER values in the range 0..255.</summary>
	public override byte GetByte(int ordinal) => checked((byte)GetInt64(ordinal));

	/// <summary>Copies BLOB bytes from a zero-based offset into the caller's destination buffer.</summary>
	public override long GetBytes(int ordinal, long dataOffset, byte[]? buffer, int bufferOffset, int length) {
		Records.DravonixValue value = Value(ordinal);
		if (value.Type != Records.DravonixType.Blob) {
			throw ValueConverter.InvalidCast(value, GetName(ordinal), typeof(byte[]));
		}
		byte[] blob = value.AsBlob();
		// A null buffer asks only for the total length.
		if (buffer is null) {
			return blob.Length;
		}
		// Copies what remains after dataOffset, capped by length; for example, a 10-byte blob with
		// offset 8 and length 5 copies 2 bytes.
		int copied = (int)Math.Max(0, Math.Min(length, blob.Length - dataOffset));
		Array.Copy(blob, dataOffset, buffer, bufferOffset, copied);
		return copied;
	}

	/// <summary>Reads the first UTF-16 code unit of a non-empty TEXT value.</summary>
	public override char GetChar(int ordinal) {
		string text = GetString(ordinal);
		// Empty text throws an invalid cast instead of returning a default character.
		return text.Length > 0 ? text[0] : throw ValueConverter.InvalidCast(Value(ordinal), GetName(ordinal), typeof(char));
	}

	/// <summary>Copies TEXT characters from a zero-based offset into the caller's destination buffer.</summary>
	public override long GetChars(int ordinal, long dataOffset, char[]? buffer, int bufferOffset, int length) {
		string text = GetString(ordinal);
		if (buffer is null) {
			return text.Length;
		}
		// For example, "hello" with offset 3 and length 10 copies the 2 characters "lo".
		int copied = (int)Math.Max(0, Math.Min(length, text.Length - dataOffset));
		text.CopyTo((int)dataOffset, buffer, bufferOffset, copied);
		return copied;
	}

	/// <summary>Maps the declared column type to the SQL type name.</summary>
	public override string GetDataTypeName(int ordinal) => Column(ordinal).Type.ToSql();

	/// <summary>The CLR type GetValue returns for the column's non-NULL values.</summary>
	public override Type GetFieldType(int ordinal) => ValueConverter.FieldType(Column(ordinal).ValueType);

	/// <summary>Reads the current value as a date and time.</summary>
	public override DateTime GetDateTime(int ordinal) {
		Records.DravonixValue value = Value(ordinal);
		return ValueConverter.ToDateTime(value, GetName(ordinal));
	}

	/// <summary>Reads the current value as a decimal.</summary>
	public override decimal GetDecimal(int ordinal) {
		Records.DravonixValue value = Value(ordinal);
		return ValueConverter.ToDecimal(value, GetName(ordinal));
	}

	/// <summary>Reads the current value as a double.</summary>
	public override double GetDouble(int ordinal) {
		Records.DravonixValue value = Value(ordinal);
		return ValueConverter.ToDouble(value, GetName(ordinal));
	}

	/// <summary>
	/// closeReader false means enumerating the rows leaves the reader open.
	/// </summary>
	public override IEnumerator GetEnumerator() => new DbEnumerator(this, closeReader: false);

	/// <summary>Returns the typed value with no implicit coercion beyond the supported primitive conversions.</summary>
	public override T GetFieldValue<T>(int ordinal) {
		Records.DravonixValue value = Value(ordinal);
		string name = GetName(ordinal);
		// NULL yields null for reference types and Nullable types, but throws for string and for
		// plain value types such as int.
		if (value.IsNull) {
			return default(T) is null && typeof(T) != typeof(string)
				? default!
				: throw ValueConverter.InvalidCast(value, name, typeof(T));
		}
		// Each exact type is tested before the ToClr fallback; the narrower integer types use
		// checked casts, so out-of-range values throw OverflowException.
		if (typeof(T) == typeof(long)) {
			return (T)(object)ValueConverter.ToInt64(value, name);
		}
		if (typeof(T) == typeof(int)) {
			return (T)(object)checked((int)ValueConverter.ToInt64(value, name));
		}
		if (typeof(T) == typeof(string)) {
			return (T)(object)ValueConverter.ToText(value, name);
		}
		if (typeof(T) == typeof(decimal)) {
			return (T)(object)ValueConverter.ToDecimal(value, name);
		}
		if (typeof(T) == typeof(double)) {
			return (T)(object)ValueConverter.ToDouble(value, name);
		}
		if (typeof(T) == typeof(bool)) {
			return (T)(object)ValueConverter.ToBoolean(value, name);
		}
		if (typeof(T) == typeof(DateTime)) {
			return (T)(object)ValueConverter.ToDateTime(value, name);
		}
		if (typeof(T) == typeof(DateOnly)) {
			return (T)(object)ValueConverter.ToDate(value, name);
		}
		if (typeof(T) == typeof(DateTimeOffset)) {
			// SpecifyKind only relabels the value as UTC without shifting the clock time, so a
			// stored 10:00 becomes 10:00 +00:00.
			DateTime utc = DateTime.SpecifyKind(ValueConverter.ToDateTime(value, name), DateTimeKind.Utc);
			return (T)(object)new DateTimeOffset(utc);
		}
		if (typeof(T) == typeof(Guid)) {
			return (T)(object)ValueConverter.ToGuid(value, name);
		}
		if (typeof(T) == typeof(short)) {
			return (T)(object)checked((short)ValueConverter.ToInt64(value, name));
		}
		if (typeof(T) == typeof(byte)) {
			return (T)(object)checked((byte)ValueConverter.ToInt64(value, name));
		}
		if (typeof(T) == typeof(float)) {
			// The narrowing cast is unchecked, so doubles beyond float range become infinity.
			return (T)(object)(float)ValueConverter.ToDouble(value, name);
		}
		// Any other T succeeds only if ToClr already produces an instance of that type.
		if (ValueConverter.ToClr(value) is T typed) {
			return typed;
		}
		throw ValueConverter.InvalidCast(value, name, typeof(T));
	}

	/// <summary>Reads the current value through the double conversion.</summary>
	public override float GetFloat(int ordinal) => (float)GetDouble(ordinal);

	/// <summary>Reads the current value as a GUID.</summary>
	public override Guid GetGuid(int ordinal) {
		Records.DravonixValue value = Value(ordinal);
		return ValueConverter.ToGuid(value, GetName(ordinal));
	}

	/// <summary>Reads INTEGER values in the range -32768..32767.</summary>
	public override short GetInt16(int ordinal) => checked((short)GetInt64(ordinal));
	/// <summary>Reads INTEGER values in the 32-bit signed range.</summary>
	public override int GetInt32(int ordinal) => checked((int)GetInt64(ordinal));

	/// <summary>Reads the current value as a 64-bit integer.</summary>
	public override long GetInt64(int ordinal) {
		Records.DravonixValue value = Value(ordinal);
		return ValueConverter.ToInt64(value, GetName(ordinal));
	}

	/// <summary>Returns the current projection name.</summary>
	public override string GetName(int ordinal) => Column(ordinal).Name;

	/// <summary>Prefers an exact case-sensitive match, then a case-insensitive match for the result columns.</summary>
	public override int GetOrdinal(string name) {
		// Two passes make an exact match win: with columns "id" and "Id", "Id" returns 1, while
		// "ID" falls to the case-insensitive pass and returns 0.
		ArgumentNullException.ThrowIfNull(name);
		IReadOnlyList<BoundOutputColumn> columns = Columns();
		for (int i = 0; i < columns.Count; i++) {
			if (columns[i].Name.Equals(name, StringComparison.Ordinal)) {
				return i;
			}
		}
		for (int i = 0; i < columns.Count; i++) {
			if (columns[i].Name.Equals(name, StringComparison.OrdinalIgnoreCase)) {
				return i;
			}
		}
		// Also thrown when there is no current result, since Columns is then empty.
		throw new IndexOutOfRangeException(string.Format(CultureInfo.CurrentCulture, EngineMessages.ReaderColumnNotFound, name));
	}

	/// <summary>Reads the current value as text.</summary>
	public override string GetString(int ordinal) {
		Records.DravonixValue value = Value(ordinal);
		return ValueConverter.ToText(value, GetName(ordinal));
	}

	/// <summary>Returns the CLR value for the current row according to the CLR adapter mapping.</summary>
	public override object GetValue(int ordinal) {
		Records.DravonixValue value = Value(ordinal);
		return ValueConverter.ToClr(value);
	}

	/// <summary>Copies as many column values as fit into the destination array, up to its length or the column count.</summary>
	public override int GetValues(object[] values) {
		ArgumentNullException.ThrowIfNull(values);
		// For example, a 3-slot array over 5 columns fills 3 slots and returns 3.
		int count = Math.Min(values.Length, FieldCount);
		for (int i = 0; i < count; i++) {
			values[i] = GetValue(i);
		}
		return count;
	}

	/// <summary>Returns whether the current value is NULL.</summary>
	public override bool IsDBNull(int ordinal) => Value(ordinal).IsNull;

	public override Task<bool> IsDBNullAsync(int ordinal, CancellationToken cancellationToken)
		=> IsDBNull(ordinal) ? TrueTask : FalseTask;

	/// <summary>Returns one ADO.NET schema row per projected column.</summary>
	public override DataTable GetSchemaTable() {
		ThrowIfClosed();
		// With no current result, the table is built from an empty column list.
		return SchemaTables.ForResult(_connection.Session, Columns(), this);
	}

	protected override void Dispose(bool disposing) {
		if (disposing && !_closed) {
			try {
				// Close already routes failures through Fail and translation; only
				// TalleLinException is swallowed here, so other exception types still leave
				// Dispose.
				Close();
			} catch (TalleLinException) {
				// Dispose must not throw.
			}
		}
		base.Dispose(disposing);
	}

	/// <summary>
	/// The result of Advance is ignored: when no statement returns columns, _result stays null and
	/// Read simply returns false.
	/// </summary>
	internal void Start() {
		_connection.ActiveReader = this;
		Advance();
	}

	internal async ValueTask StartAsync() {
		_connection.ActiveReader = this;
		await AdvanceAsync().ConfigureAwait(false);
	}

	internal void Fail(Exception error) {
		// After End, Close, Fail and Dispose all return at once, and other members throw
		// ReaderClosed.
		if (_closed) {
			return;
		}
		try {
			CloseResult();
		} catch (Exception cleanup) when (cleanup is EngineException or TalleLinException or OperationCanceledException) {
			// The original error matters; reader teardown still completes below.
		}
		End(error);
	}

	private bool Advance() {
		while (_next < _script.Statements.Count) {
			// _next moves before the statement runs, so a statement that throws is not run again
			// by a later NextResult or Close.
			QueryResult result = _connection.Session.RunStatement(_script, _next++, _parameters, _token);
			if (Accept(result)) {
				return true;
			}
		}
		return false;
	}

	private async ValueTask<bool> AdvanceAsync() {
		while (_next < _script.Statements.Count) {
			QueryResult result = await _connection.Session
				.RunStatementAsync(_script, _next++, _parameters, _token).ConfigureAwait(false);
			if (Accept(result)) {
				return true;
			}
		}
		return false;
	}

	private bool Accept(QueryResult result) {
		if (result.RecordsAffected >= 0) {
			// The first report turns -1 into 0 before adding, and each count is capped at
			// int.MaxValue; for example, -1 followed by reports of 3, -1 and 2 gives 5.
			_recordsAffected = (_recordsAffected < 0 ? 0 : _recordsAffected) + (int)Math.Min(int.MaxValue, result.RecordsAffected);
		}
		// Results without columns become nothing the caller can read, so they are disposed here.
		if (result.FieldCount > 0) {
			_result = result;
			return true;
		}
		result.Dispose();
		return false;
	}

	private void CloseResult() {
		// Flags are cleared before disposal so that getters cannot read from a disposed result.
		_pendingRow = false;
		_hasRow = false;
		QueryResult? result = _result;
		_result = null;
		result?.Dispose();
	}

	private void End(Exception? error) {
		// Marked closed first so that any later Close, Fail or Dispose returns at once.
		_closed = true;
		_result = null;
		// Clears the slot only if it still points at this reader, leaving any other registered
		// reader alone.
		if (ReferenceEquals(_connection.ActiveReader, this)) {
			_connection.ActiveReader = null;
		}
		_command.Finished();
		_scope.Stop(_recordsAffected, error);
		// The connection is closed last, after the command and the scope have been notified.
		if ((_behavior & CommandBehavior.CloseConnection) != 0) {
			_connection.Close();
		}
	}

	private bool ReadResult() {
		try {
			// A failing row pull closes the reader through Fail, so after a thrown Read the reader
			// is closed.
			return _result!.Read();
		} catch (Exception ex) {
			Fail(ex);
			throw _command.Translate(ex);
		}
	}

	private IReadOnlyList<BoundOutputColumn> Columns() {
		ThrowIfClosed();
		return _result?.Columns ?? [];
	}

	private BoundOutputColumn Column(int ordinal) {
		IReadOnlyList<BoundOutputColumn> columns = Columns();
		// The unsigned cast turns negative ordinals into large values, so one comparison checks
		// both bounds; for example, -1 becomes 4294967295.
		return unchecked((uint)ordinal) < (uint)columns.Count
			? columns[ordinal]
			: throw new IndexOutOfRangeException(string.Format(CultureInfo.CurrentCulture, EngineMessages.ReaderOrdinalOutOfRange, ordinal, columns.Count));
	}

	private Records.DravonixValue Value(int ordinal) {
		// The ordinal and the closed state are checked before the current row, so a bad ordinal
		// throws IndexOutOfRangeException even when no row is loaded.
		_ = Column(ordinal);
		return _hasRow && _result is not null
			? _result.Current[ordinal]
			: throw new InvalidOperationException(EngineMessages.NoCurrentRow);
	}

	private void ThrowIfClosed() {
		if (_closed) {
			throw ProviderErrors.InvalidOperation(EngineMessages.ReaderClosed);
		}
	}
}
