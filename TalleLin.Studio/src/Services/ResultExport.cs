/*
 * Adapts a cached result set to the exporters and the markdown renderer, walking rows in the order
 * a result view displays them. `ResultSetReader` presents the cached rows as a forward-only
 * `DbDataReader`. It hides the columns before `firstColumn` and maps each read position through
 * the view, so the workbook, JSON, insert script and CSV writers all consume the same row
 * sequence. `Write` picks the format from the file path and hands the reader to the matching
 * writer. `ToMarkdown` walks the same mapping directly into a string.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using TalleLin.Tools;

namespace TalleLin.Studio.Services;

/// <summary>
/// Exports a cached <see cref="ResultSet"/> in CSV (the Tools exporter),
/// JSON, markdown, SQL INSERT script or XLSX (the Tools workbook writer).
/// </summary>
public static class ResultExport
{
    public const string Csv = "csv";
    public const string Excel = "xlsx";
    public const string Json = "json";
    public const string Sql = "sql";
    public const string Pdf = "pdf";
    public const string Print = "print";
    public const string Markdown = "markdown";

    private sealed class ResultSetReader(ResultSet result, ResultView? view, int firstColumn) : DbDataReader
    {
        /// <summary>
        /// The row count is fixed at construction: the view's displayed count when a view is given,
        /// which includes any pinned rows, otherwise every cached row.
        /// </summary>
        private readonly int _count = view?.Count(result.Rows.Count) ?? result.Rows.Count;
        private int _position = -1;
        private object[]? _row;

        /// <summary>
        /// Leading columns are hidden by shifting ordinals, so with 5 columns and `firstColumn` 1
        /// the reader reports 4 fields and ordinal 0 reads cached column 1.
        /// </summary>
        public override int FieldCount => result.Columns.Count - firstColumn;
        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));
        public override int RecordsAffected => -1;
        public override bool HasRows => _count > 0;
        public override bool IsClosed => false;
        public override int Depth => 0;

        /// <summary>Advances through the rows the view presents, in view order.</summary>
        public override bool Read()
        {
            // Each call advances one position, and once past the end the row is cleared, so a
            // reader over 3 rows succeeds at positions 0, 1 and 2 and returns false on the fourth
            // call and every call after it.
            if ((_position = _position + 1) >= _count) { _row = null; return false; }
            // The view turns a display position into a cached row index; with no view the position
            // is the index itself.
            _row = result.Rows[view?.DataRow(_position) ?? _position];
            return true;
        }

        public override bool NextResult() => false;
        public override string GetName(int ordinal) => result.Columns[ordinal + firstColumn];

        public override int GetOrdinal(string name)
        {
            for (var index = 0; index < FieldCount; index++)
                if (string.Equals(GetName(index), name, StringComparison.OrdinalIgnoreCase)) return index;
            // A name that matches no visible column, compared case-insensitively, throws instead
            // of returning a sentinel.
            throw new IndexOutOfRangeException(name);
        }

        public override string GetDataTypeName(int ordinal) => result.Types[ordinal + firstColumn];
        public override Type GetFieldType(int ordinal) => typeof(object);
        /// <summary>
        /// Before the first `Read`, after the last one, or for a null cell, the value comes back as
        /// `DBNull`, so writers see one representation of missing values.
        /// </summary>
        public override object GetValue(int ordinal) => _row?[ordinal + firstColumn] ?? DBNull.Value;
        public override int GetValues(object[] values)
        {
            var count = Math.Min(values.Length, FieldCount);
            for (var index = 0; index < count; index++) values[index] = GetValue(index);
            return count;
        }

        public override bool IsDBNull(int ordinal) => GetValue(ordinal) is DBNull;
        public override bool GetBoolean(int ordinal) => Convert.ToBoolean(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override byte GetByte(int ordinal) => Convert.ToByte(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override long GetBytes(int ordinal, long dataOffset, byte[]? buffer, int bufferOffset, int length) => throw new NotSupportedException();
        public override char GetChar(int ordinal) => Convert.ToChar(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override long GetChars(int ordinal, long dataOffset, char[]? buffer, int bufferOffset, int length) => throw new NotSupportedException();
        public override DateTime GetDateTime(int ordinal) => Convert.ToDateTime(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override decimal GetDecimal(int ordinal) => Convert.ToDecimal(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override double GetDouble(int ordinal) => Convert.ToDouble(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override float GetFloat(int ordinal) => Convert.ToSingle(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override Guid GetGuid(int ordinal) => (Guid)GetValue(ordinal);
        public override short GetInt16(int ordinal) => Convert.ToInt16(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override int GetInt32(int ordinal) => Convert.ToInt32(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override long GetInt64(int ordinal) => Convert.ToInt64(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override string GetString(int ordinal) => Convert.ToString(GetValue(ordinal), CultureInfo.InvariantCulture) ?? string.Empty;
        public override System.Collections.IEnumerator GetEnumerator() => throw new NotSupportedException();
    }

    /// <summary>Writes the cached rows, in the given view order when one is applied, to a file and returns the rows written.</summary>
    public static long Write(ResultSet result, ResultView? view, int firstColumn, string table, string file,
        CancellationToken cancellationToken = default)
    {
        // One reader serves whichever writer is chosen below and is disposed when the method
        // returns.
        using var reader = new ResultSetReader(result, view, firstColumn);
        // The export format is decided from the target file path alone, not from the table or the
        // view.
        var format = DataTransfer.FormatOf(file);

        // XLSX is a binary zip, all the others write text.
        if (format == ExportFormat.Excel)
            return XlsxWriter.Write(reader, file, table, cancellationToken);

        // Text formats overwrite the file and write UTF-8 without a byte order mark.
        using var writer = new StreamWriter(file, append: false, new UTF8Encoding(false));

        if (format == ExportFormat.Json)
            return JsonExporter.Write(reader, writer, cancellationToken);

        if (format == ExportFormat.InsertScript)
            return InsertScriptWriter.Write(reader, table, writer, cancellationToken);

        // Only the CSV branch sets CRLF line endings; JSON and the insert script have already
        // returned with the writer's default newline.
        writer.NewLine = "\r\n";
        // One builder is reused for the header and for every row, so each line is produced by
        // `CsvWriter` into it before being written.
        var line = new StringBuilder();
        CsvWriter.WriteHeader(reader, line);
        writer.WriteLine(line);

        // The header line is not counted, so an export of 3 rows returns 3.
        long written = 0;
        while (reader.Read())
        {
            CsvWriter.WriteRow(reader, line);
            writer.WriteLine(line);
            written++;
        }
        return written;
    }

    /// <summary>Renders the cached rows, in the given view order when one is applied, as a markdown table.</summary>
    public static string ToMarkdown(ResultSet result, ResultView? view, int firstColumn)
    {
        // The header row escapes each visible column name so a pipe or line break in a name cannot
        // split a cell.
        var builder = new StringBuilder().Append('|');
        for (var column = firstColumn; column < result.Columns.Count; column++)
            builder.Append(' ').Append(Cell(result.Columns[column])).Append(" |");
        // The separator row right-aligns columns whose type name looks numeric (`--:`) and
        // left-aligns the rest.
        builder.Append('\n').Append('|');
        for (var column = firstColumn; column < result.Columns.Count; column++)
            builder.Append(ResultView.IsNumericType(result.Types[column]) ? " --: |" : " --- |");
        builder.Append('\n');

        // Rows are visited in display order through the same view mapping the reader uses, so
        // markdown and file exports list the same rows.
        var count = view?.Count(result.Rows.Count) ?? result.Rows.Count;
        for (var viewRow = 0; viewRow < count; viewRow++)
        {
            var row = result.Rows[view?.DataRow(viewRow) ?? viewRow];
            builder.Append('|');
            for (var column = firstColumn; column < result.Columns.Count; column++)
                builder.Append(' ').Append(row[column] is null or DBNull ? "NULL" : Cell(ValueText.Plain(row[column]) ?? string.Empty)).Append(" |");
            builder.Append('\n');
        }
        return builder.ToString();
    }

    /// <summary>Keeps a value from breaking the markdown table.</summary>
    private static string Cell(string text) => text.Replace("|", "\\|", StringComparison.Ordinal)
        .Replace("\r\n", " ", StringComparison.Ordinal).Replace('\n', ' ');
}
