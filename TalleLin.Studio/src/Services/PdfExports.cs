/*
 * Turns a query result or an attached-database schema into PDF bytes. It feeds headings,
 * paragraphs, tables and code blocks into a PdfReport and then calls Finish with a formatter for
 * page labels. Result copies the visible rows into strings through an optional ResultView, caps
 * them at MaxRows, and picks portrait or landscape from the column widths. Schema walks each
 * database's tables, indexes, foreign keys, views and triggers in that order.
 */
using System.Globalization;
using TalleLin.Studio.Resources;
using TalleLin.Tools;

namespace TalleLin.Studio.Services;

public static class PdfExports
{
    /// <summary>Upper bound for PDF result rows.</summary>
    public const int MaxRows = 50_000;

    /// <summary>Creates a PDF from a visible result. Portrait is used when possible, otherwise landscape.</summary>
    public static byte[] Result(string title, ResultSet result, ResultView? view = null, int firstColumn = 0)
    {
        var columns = new List<string>();
        var numbers = new List<bool>();
        // Columns before firstColumn are left out. numbers records, for each kept column, whether
        // its type is numeric.
        for (var column = firstColumn; column < result.Columns.Count; column++)
        {
            columns.Add(result.Columns[column]);
            numbers.Add(ResultView.IsNumericType(result.Types[column]));
        }
        // Without a view, all rows are visible. With one, export row i is fetched through
        // view.DataRow, so order and filtering follow the view. For example, 80,000 visible rows
        // give count 50,000.
        var visible = view?.Count(result.Rows.Count) ?? result.Rows.Count;
        var count = Math.Min(visible, MaxRows);
        var rows = new List<string[]>(count);
        for (var row = 0; row < count; row++)
        {
            var values = result.Rows[view?.DataRow(row) ?? row];
            var text = new string[columns.Count];
            for (var column = 0; column < text.Length; column++)
                text[column] = Text(values[column + firstColumn]);
            rows.Add(text);
        }
        var widths = PdfReport.ColumnWidths(columns, rows, 8);
        var needed = 0.0;
        foreach (var width in widths) needed += width;
        // Landscape is chosen only when the summed column widths at 8 pt exceed
        // PdfReport.PortraitContentWidth.
        var landscape = needed > PdfReport.PortraitContentWidth;
        var report = new PdfReport(title, landscape);
        report.Heading(title, 14);
        var generated = string.Format(CultureInfo.CurrentCulture, Strings.PdfGenerated, DateTime.Now.ToString("g", CultureInfo.CurrentCulture)) +
            " · " + string.Format(CultureInfo.CurrentCulture, Strings.PdfRowCount, visible);
        report.Paragraph(generated, 9, .25);
        // The truncation note appears when MaxRows cut the export or when the result was already
        // truncated. The line above still reports every visible row.
        if (count < visible || result.IsTruncated)
            report.Paragraph(string.Format(CultureInfo.CurrentCulture, Strings.PdfRowsTruncated, count), 9, .25);
        report.Table(columns, rows, numbers, 8);
        return report.Finish(PageOf);
    }

    /// <summary>Creates a PDF from the attached schema.</summary>
    public static byte[] Schema(string databaseName, DatabaseSchema schema)
    {
        var title = string.Format(CultureInfo.CurrentCulture, Strings.PdfSchemaTitle, databaseName);
        var report = new PdfReport(title);
        report.Heading(title, 16);
        report.Paragraph(string.Format(CultureInfo.CurrentCulture,
            Strings.PdfGenerated, DateTime.Now.ToString("g", CultureInfo.CurrentCulture)), 9, .25);
        foreach (var database in schema.Databases)
        {
            // main and temp objects are named without a prefix, while attached databases qualify
            // names as alias.name.
            var prefix = database.Alias is "main" or "temp" ? "" : database.Alias + ".";
            var tables = new List<SchemaTable>();
            foreach (var table in database.Tables)
                if (!table.IsSystem) tables.Add(table);
            // A database with only system tables and no views or triggers is skipped entirely.
            if (tables.Count == 0 && database.Views.Count == 0 && database.Triggers.Count == 0) continue;
            // Only attached databases and temp get their own heading, so main's objects follow the
            // title directly.
            if (prefix.Length > 0 || database.Alias == "temp")
            {
                report.Space(6);
                report.Heading(string.Format(CultureInfo.CurrentCulture, Strings.PdfDatabase,
                    database.Alias, database.File), 14);
            }
            foreach (var table in tables)
            {
                report.Space(4);
                report.Heading(Strings.PdfTable + " " + prefix + table.Name, 12);
                var columns = new List<string[]>();
                foreach (var column in table.Columns)
                    columns.Add([ column.Name, column.Type, column.NotNull ? Strings.No : Strings.Yes,
                        column.Generated is null ? column.Default ?? "" : "AS (…) " + column.Generated,
                        column.IsPrimaryKey ? "PK " + column.PrimaryKeyOrder.ToString(CultureInfo.InvariantCulture) : "" ]);
                report.Table([ Strings.PdfColumn, Strings.PdfType, Strings.PdfNullable, Strings.PdfDefault, Strings.PdfKey ], columns, size: 8);
                if (table.Indexes.Count > 0)
                {
                    var indexes = new List<string[]>();
                    foreach (var index in table.Indexes)
                        indexes.Add([ index.Name, index.IsUnique ? Strings.Yes : Strings.No, string.Join(", ", index.Columns) ]);
                    report.Table([ Strings.PdfIndex, Strings.PdfUnique, Strings.PdfColumns ], indexes, size: 8);
                }
                if (table.ForeignKeys.Count > 0)
                {
                    var references = new List<string[]>();
                    foreach (var fk in table.ForeignKeys)
                        references.Add([ string.Join(", ", fk.From), fk.Table + " (" + string.Join(", ", fk.To) + ")",
                            fk.OnDelete, fk.OnUpdate ]);
                    report.Table([ Strings.PdfForeignKey, Strings.PdfReferences, "ON DELETE", "ON UPDATE" ], references, size: 8);
                }
            }
            foreach (var view in database.Views)
            {
                report.Heading(Strings.PdfView + " " + prefix + view.Name, 12);
                report.Code(view.Sql);
            }
            foreach (var trigger in database.Triggers)
            {
                report.Heading(Strings.PdfTrigger + " " + prefix + trigger.Name, 12);
                report.Code(trigger.Sql);
            }
        }
        return report.Finish(PageOf);
    }

    static string PageOf(int page, int count) => string.Format(
        CultureInfo.CurrentCulture, Strings.PdfPageOf, page, count);

    /// <summary>
    /// NULL yields null rather than text. A blob shows only its size, e.g. 1234 bytes gives "BLOB
    /// (1,234 B)" in en-US. Everything else goes through ValueText.Plain.
    /// </summary>
    static string? Text(object? value) => value switch
    {
        null or DBNull => null,
        byte[] blob => "BLOB (" + blob.Length.ToString("N0", CultureInfo.CurrentCulture) + " B)",
        _ => ValueText.Plain(value)
    };
}
