/*
 * Moves rows between a database connection and files. FormatOf maps the file extension to a
 * format; Export streams a query's reader into the matching writer, and Import wraps the file in a
 * record source that CsvImporter inserts into the table. Both directions return a row count and
 * take a cancellation token.
 */
using System;
using System.Data.Common;
using System.IO;
using TalleLin.Data;
using TalleLin.Tools;

namespace TalleLin.Studio.Services;

/// <summary>
/// The options with which this Studio opens a database file: synchronous
/// mode, cache size and foreign-key enforcement.
/// </summary>
public sealed record DatabaseOpenOptions(
    TalleLinSynchronousMode Synchronous,
    int CacheSize,
    bool ForeignKeys);

/// <summary>
/// Format-delegating file transfer: the extension picks the serializer
/// (.csv/.txt CSV, .json JSONL, .xlsx Excel, .sql insert script) and the
/// command text picks the rows. Sources are streams or DbDataReaders, so
/// large tables move without materializing their content.
/// </summary>
public static class DataTransfer
{
    /// <summary>
    /// Extensions compare case-insensitively; anything other than .json, .xlsx or .sql, including
    /// .txt or no extension, is treated as CSV.
    /// </summary>
    public static ExportFormat FormatOf(string file) =>
        Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".json" => ExportFormat.Json,
            ".xlsx" => ExportFormat.Excel,
            ".sql" => ExportFormat.InsertScript,
            _ => ExportFormat.Csv
        };

    /// <summary>Runs <paramref name="sql"/> and writes every row.</summary>
    public static long Export(TalleLinConnection connection, string sql, string table, string file,
        System.Threading.CancellationToken cancellationToken = default)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // By ADO.NET convention 0 removes the command timeout, so a long export is limited only by
        // cancellation.
        command.CommandTimeout = 0;
        using TalleLinDataReader reader = command.ExecuteReader();
        ExportFormat format = FormatOf(file);
        // XlsxWriter writes from the path itself, so this returns before any text writer opens the
        // file.
        if (format == ExportFormat.Excel)
            return XlsxWriter.Write(reader, file, table, cancellationToken);
        // UTF-8 without a byte order mark; declared after the reader, the writer is disposed
        // first, flushing the file while the reader is still open.
        using var writer = new StreamWriter(file, false, new System.Text.UTF8Encoding(false));

        switch (format)
        {
            case ExportFormat.Json:
                return JsonExporter.Write(reader, writer, cancellationToken);
            case ExportFormat.InsertScript:
                return InsertScriptWriter.Write(reader, table, writer, cancellationToken);
            default:
                writer.NewLine = "\r\n";   // CRLF on every platform.
                // The header and every row are built into this one builder and then written as a
                // line.
                var line = new System.Text.StringBuilder();
                CsvWriter.WriteHeader(reader, line);
                writer.WriteLine(line.ToString());
                long csvRows = 0;
                while (reader.Read())
                {
                    CsvWriter.WriteRow(reader, line);
                    writer.WriteLine(line.ToString());
                    // Cancellation is checked every 10,000 rows, so a cancel takes effect between
                    // batches and leaves the rows already written in the file.
                    if (++csvRows % 10000 == 0) cancellationToken.ThrowIfCancellationRequested();
                }
                return csvRows;
        }
    }

    /// <summary>Inserts every record of the file into <paramref name="table"/>.</summary>
    public static long Import(TalleLinConnection connection, string file, string table,
        out bool created, Action<long>? progress = null,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // Each format reaches the same CsvImporter.Import through its own record source, with
        // created, progress and cancellation passed through unchanged.
        switch (FormatOf(file))
        {
            case ExportFormat.Json:
                using (var stream = File.OpenRead(file))
                using (var json = new JsonRecordSource(stream))
                    return CsvImporter.Import(connection, json, file, table, out created, progress, cancellationToken);
            case ExportFormat.Excel:
                using (var xlsx = new XlsxRecordSource(file))
                    return CsvImporter.Import(connection, xlsx, file, table, out created, progress, cancellationToken);
            default:
                // The reader assumes UTF-8, but the true argument lets a byte order mark select
                // another encoding.
                using (var reader = new StreamReader(file, System.Text.Encoding.UTF8, true))
                    return CsvImporter.Import(connection, new CsvReader(reader), file, table, out created, progress, cancellationToken);
        }
    }
}
