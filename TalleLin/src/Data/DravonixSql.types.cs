/*
 * Measures one command from Start to Stop. Stop increments the command counter, records the
 * duration and flags a slow query. It also writes start and stop events and closes the tracing
 * activity with any count or error attached. The struct holds the start timestamp, and its _done
 * flag makes a second Stop do nothing.
 */
using System.Diagnostics;
using TalleLin.Engine;

namespace TalleLin.Data;

/// <summary>
/// Times one command between <see cref="Start"/> and <see cref="Stop"/>, moving the counters,
/// writing the event source, and filling an activity when one is listened for. Stopping acts
/// only once.
/// </summary>
internal struct CommandScope
{
	private readonly long _start;
	private readonly string? _sql;
	private readonly int _slowMs;
	private Activity? _activity;
	private bool _done;

	private CommandScope(string? sql, int slowMs, string? dataSource)
	{
		_sql = sql;
		_slowMs = slowMs;
		_start = Stopwatch.GetTimestamp();
		// An activity is started only when something listens to the source, so untraced commands
		// carry no activity.
		_activity = Source.HasListeners()
			? Source.StartActivity("tallelin.command", ActivityKind.Client)
			: null;
		if (_activity is not null)
		{
			_activity.SetTag("db.system", "tallelin");
			_activity.SetTag("db.namespace", dataSource);
			_activity.SetTag("db.query.text", sql);
		}
		DravonixEventSource.Log.CommandStart(sql);
		_done = false;
	}

	/// <summary>
	/// The source is named TalleLin and carries the assembly's version when it has one.
	/// </summary>
	public static readonly ActivitySource Source = new(
		"TalleLin",
		typeof(CommandScope).Assembly.GetName().Version?.ToString());

	public static CommandScope Start(string? sql, TalleLinConnection connection)
		=> new(sql, connection.SlowQueryMs, connection.DataSource);

	public void Stop(long recordsAffected, Exception? error = null)
	{
		// A scope with no SQL text records nothing at all, and a second Stop returns here.
		if (_done || _sql is null)
			return;

		_done = true;
		var elapsedMs = Stopwatch.GetElapsedTime(_start).TotalMilliseconds;
		// A threshold of zero or less turns slow detection off. With 200 ms, a 250 ms command
		// counts as slow.
		var slow = _slowMs > 0 && elapsedMs >= _slowMs;

		EngineMetrics.Commands.Add(1);
		// The duration is recorded only while the histogram has a listener.
		if (EngineMetrics.CommandDuration.Enabled)
			EngineMetrics.CommandDuration.Record(elapsedMs);
		if (slow)
		{
			EngineMetrics.SlowQueries.Add(1);
			DravonixEventSource.Log.SlowQuery(elapsedMs, _sql);
		}

		DravonixEventSource.Log.CommandStop(elapsedMs, recordsAffected);
		if (_activity is not null)
		{
			// A negative count means no count is known, so no tag is set.
			if (recordsAffected >= 0)
				_activity.SetTag("tallelin.records_affected", recordsAffected);
			if (slow)
				_activity.SetTag("tallelin.slow_query", true);
			if (error is not null)
			{
				_activity.SetStatus(ActivityStatusCode.Error, error.Message);
				_activity.SetTag("error.type", error.GetType().FullName);
			}
			_activity.Dispose();
			// The activity is ended once and cleared, so later calls cannot reach it.
			_activity = null;
		}
	}
}
