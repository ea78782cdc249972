/*
 * Executes one SQL submission on a thread-pool thread and walks every result set the reader
 * returns. For each set, it announces a ResultSet through dispatch, then hands over rows in lists
 * of up to BatchSize and stops the set at maxRows. Messages, counts and elapsed time are gathered
 * into a QueryOutcome that the task returns. Errors of the handled exception types become messages
 * rather than faulting the task. For each set, resultStarted is dispatched before any of its
 * rowsRead calls.
 */
using System.Diagnostics;
using System.Globalization;
using TalleLin.Data;
using TalleLin.Studio.Resources;

namespace TalleLin.Studio.Services;

/// <summary>Whether a message informs or reports an error.</summary>
public enum QueryMessageKind { Info, Error }

/// <param name="Kind">Whether the message is informational or an error.</param>
/// <param name="Line">1-based within the whole submission, 0 when the server gave none.</param>
public sealed record QueryMessage(QueryMessageKind Kind, string Text, int Line = 0, int Column = 0)
{
    public bool IsError => Kind == QueryMessageKind.Error;

    /// <summary>
    /// A position is only present when the server reported a line.
    /// </summary>
    public bool HasPosition => Line > 0;
}

/// <summary>
/// Everything the Messages tab reports once a submission has finished.
/// </summary>
/// <param name="ResultCount">
/// How many result sets the statements produced, including ones cut short by the row cap.
/// </param>
public sealed record QueryOutcome(IReadOnlyList<QueryMessage> Messages, int ResultCount, long RowCount, TimeSpan Elapsed)
{
    /// <summary>
    /// True as soon as any message is an error, which includes cancellation.
    /// </summary>
    public bool Failed
    {
        get
        {
            foreach (QueryMessage message in Messages)
            {
                if (message.IsError)
                {
                    return true;
                }
            }

            return false;
        }
    }
}

/// <summary>
/// Runs a submission off the UI thread and marshals every grid update back
/// through the dispatch callback.
///
/// Results stream: a result set is announced as soon as its column list is known, and
/// rows are handed over every <see cref="BatchSize"/> rows, so the first rows of a large
/// <c>SELECT</c> show before the whole answer has been read.
/// </summary>
public static class QueryRunner
{
    public const int BatchSize = 2000;

    public static Task<QueryOutcome> RunAsync(
        TalleLinConnection connection,
        string sql,
        int lineOffset,
        Action<ResultSet> resultStarted,
        Action<ResultSet, List<object[]>> rowsRead,
        Action<Action> dispatch,
        long maxRows,
        CancellationToken cancellationToken)
    {
        // The callbacks are only ever invoked through dispatch, so the caller decides which thread
        // runs them.
        return Task.Run(() => Run(connection, sql, lineOffset, resultStarted, rowsRead, dispatch, maxRows, cancellationToken));
    }

    private static QueryOutcome Run(
        TalleLinConnection connection,
        string sql,
        int lineOffset,
        Action<ResultSet> resultStarted,
        Action<ResultSet, List<object[]>> rowsRead,
        Action<Action> dispatch,
        long maxRows,
        CancellationToken cancellationToken)
    {
        var messages = new List<QueryMessage>();
        Stopwatch stopwatch = Stopwatch.StartNew();
        int resultCount = 0;
        long rowCount = 0;

        try
        {
            using TalleLinCommand command = connection.CreateCommand();
            command.CommandText = sql;
            command.CommandTimeout = 0;
            using CancellationTokenRegistration register = cancellationToken.Register(command.Cancel);
            using TalleLinDataReader reader = command.ExecuteReader();
            // Cancelling the token calls command.Cancel while the reader is in use; the using
            // declarations release the reader first, then the registration, then the command.
            do
            {
                // Statements with no columns produce no result set; continue jumps to the while
                // condition, so NextResult still advances.
                if (reader.FieldCount == 0)
                {
                    continue;
                }

                var columnNames = new string[reader.FieldCount];
                var columnTypes = new string[reader.FieldCount];
                for (int i = 0; i < columnNames.Length; i++)
                {
                    columnNames[i] = reader.GetName(i);
                    columnTypes[i] = reader.GetDataTypeName(i);
                }

                // The same instance is passed to every later rowsRead call for this set.
                var result = new ResultSet(columnNames, columnTypes);
                resultCount++;
                dispatch(() => resultStarted(result));

                var batch = new List<object[]>(BatchSize);
                long readInResult = 0;
                while (reader.Read())
                {
                    var row = new object[columnNames.Length];
                    for (int i = 0; i < row.Length; i++)
                    {
                        object value = reader.GetValue(i);
                        // DBNull becomes a plain null, which the report and grid code treat as
                        // NULL.
                        row[i] = value is DBNull ? null : value;
                    }

                    batch.Add(row);
                    readInResult++;
                    if (batch.Count == BatchSize)
                    {
                        // The filled list is handed off and a new one is started, because the
                        // dispatched callback may run later and must not see rows added afterward.
                        List<object[]> full = batch;
                        dispatch(() => rowsRead(result, full));
                        batch = new List<object[]>(BatchSize);
                    }

                    // Checked after adding, so the set keeps exactly maxRows rows. For example,
                    // maxRows 5000 gives batches of 2000, 2000 and a final 1000. The remaining
                    // rows are left unread, and the cap applies to each result set separately.
                    if (readInResult >= maxRows)
                    {
                        result.IsTruncated = true;
                        messages.Add(new QueryMessage(
                            QueryMessageKind.Info,
                            string.Format(CultureInfo.CurrentCulture, Strings.MessageTruncated, maxRows)));
                        break;
                    }
                }

                // Always dispatched, even when empty, e.g. when the row count is an exact multiple
                // of BatchSize or the set has no rows.
                List<object[]> last = batch;
                dispatch(() => rowsRead(result, last));
                rowCount += readInResult;
                messages.Add(new QueryMessage(
                    QueryMessageKind.Info,
                    string.Format(CultureInfo.CurrentCulture, Strings.MessageRows, readInResult)));
            }
            while (reader.NextResult());

            // Read once all results are consumed, and reported only when it is not negative.
            if (reader.RecordsAffected >= 0)
            {
                messages.Add(new QueryMessage(
                    QueryMessageKind.Info,
                    string.Format(CultureInfo.CurrentCulture, Strings.MessageRowsAffected, reader.RecordsAffected)));
            }
        }
        catch (SqlException ex)
        {
            messages.Add(new QueryMessage(
                QueryMessageKind.Error,
                ex.Message,
                ex.Line > 0 ? ex.Line + lineOffset : 0,
                ex.Column));
        }
        catch (OperationCanceledException)
        {
            messages.Add(new QueryMessage(QueryMessageKind.Error, Strings.MessageCancelled));
        }
        catch (Exception ex) when (ex is TalleLinException or InvalidOperationException or ArgumentException)
        {
            // Exception types not listed here are not caught and fault the returned task.
            messages.Add(new QueryMessage(QueryMessageKind.Error, ex.Message));
        }

        // The elapsed time is always reported, even after an error, and includes the time spent
        // inside the dispatch calls.
        stopwatch.Stop();
        messages.Add(new QueryMessage(
            QueryMessageKind.Info,
            string.Format(CultureInfo.CurrentCulture, Strings.MessageElapsed, stopwatch.Elapsed.TotalMilliseconds.ToString("0.###", CultureInfo.CurrentCulture))));

        return new QueryOutcome(messages, resultCount, rowCount, stopwatch.Elapsed);
    }
}
