/*
 * Writes a reader's rows as a one-sheet .xlsx workbook with nothing but System.IO.Compression and
 * XmlWriter: the package parts, a workbook naming the sheet, a style sheet with a date and a
 * date-time format, and the worksheet itself, streamed row by row. Row 1 holds the column names.
 * Numbers and booleans are typed cells, dates are serial numbers in a date style, NULL leaves the
 * cell out, and everything else is an inline string, so no shared-string table is needed.
 * XlsxRecordSource reads the result back.
 */
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Xml;

namespace TalleLin.Tools;

/// <summary>Streams a rectangular sequence into a minimal workbook; returns the record count.</summary>
public static class XlsxWriter
{
    private const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    /// <summary>cellXfs positions: 1 shows a date, 2 a date and time.</summary>
    private const string DateStyle = "1";
    private const string DateTimeStyle = "2";

    /// <summary>
    /// Writes the fixed package parts first, each as a whole string, and then streams the
    /// worksheet. The count returned covers data rows only, not the header row. Because xml is
    /// declared after zip, it is disposed first, which closes the sheet entry before the archive
    /// writes its directory.
    /// </summary>
    public static long Write(DbDataReader reader, string file, string sheet, CancellationToken cancellationToken = default)
    {
        // File.Create replaces any existing file, and the archive owns that stream, so disposing
        // zip closes the file.
        using var zip = new ZipArchive(File.Create(file), ZipArchiveMode.Create);
        // Every part written below must be listed here by path, or matched by the rels and xml
        // defaults.
        Part(zip, "[Content_Types].xml",
            "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
            + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
            + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
            + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
            + "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>"
            + "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>"
            + "</Types>");
        Part(zip, "_rels/.rels",
            "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
            + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/>"
            + "</Relationships>");
        // Excel refuses sheet names over 31 characters or holding any of : \ / ? * [ ].
        string name = string.Concat(sheet.Select(c => ":\\/?*[]".Contains(c) ? '_' : c));
        // Replacing characters keeps the length the same, so only the 31-character cut changes it;
        // a name left empty falls back to Sheet1.
        name = name.Length == 0 ? "Sheet1" : name[..Math.Min(name.Length, 31)];
        // Escape guards the attribute against quotes, ampersands and angle brackets in the sheet
        // name.
        Part(zip, "xl/workbook.xml",
            "<workbook xmlns=\"" + Main + "\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">"
            + "<sheets><sheet name=\"" + System.Security.SecurityElement.Escape(name) + "\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
        // rId1 must match the r:id given to the sheet in workbook.xml.
        Part(zip, "xl/_rels/workbook.xml.rels",
            "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
            + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/>"
            + "<Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/>"
            + "</Relationships>");
        // The cellXfs order sets the style indexes that DateStyle and DateTimeStyle use: 0 is
        // plain, 1 is built-in format 14 (a date), 2 is custom format 164. Reordering the xf
        // elements silently changes how dates display.
        Part(zip, "xl/styles.xml",
            "<styleSheet xmlns=\"" + Main + "\">"
            + "<numFmts count=\"1\"><numFmt numFmtId=\"164\" formatCode=\"yyyy-mm-dd hh:mm:ss\"/></numFmts>"
            + "<fonts count=\"1\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>"
            + "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>"
            + "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>"
            + "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>"
            + "<cellXfs count=\"3\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/>"
            + "<xf numFmtId=\"14\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/>"
            + "<xf numFmtId=\"164\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyNumberFormat=\"1\"/></cellXfs>"
            + "<cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles>"
            + "</styleSheet>");

        // CloseOutput makes disposing xml close the entry stream as well.
        using var xml = XmlWriter.Create(zip.CreateEntry("xl/worksheets/sheet1.xml").Open(), new XmlWriterSettings { CloseOutput = true });
        xml.WriteStartElement("worksheet", Main);
        xml.WriteStartElement("sheetData", Main);
        // The header row is always written, even when the reader has no rows, so an empty result
        // still gives a sheet of column names.
        xml.WriteStartElement("row", Main);
        xml.WriteAttributeString("r", "1");
        for (int i = 0; i < reader.FieldCount; i++)
        {
            Text(xml, Reference(i, 1), reader.GetName(i));
        }
        xml.WriteEndElement();
        long records = 0;
        while (reader.Read())
        {
            // Row 1 is the header, so record 0 goes on row 2, record 1 on row 3, and so on.
            long row = records + 2;
            xml.WriteStartElement("row", Main);
            xml.WriteAttributeString("r", row.ToString(CultureInfo.InvariantCulture));
            for (int i = 0; i < reader.FieldCount; i++)
            {
                Cell(xml, Reference(i, row), reader.GetValue(i));
            }
            xml.WriteEndElement();
            records++;
            // Polled every 10,000 records, as in the other writers.
            if (records % 10000 == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
        }
        // These close sheetData and then worksheet; the document end is written when xml is
        // disposed.
        xml.WriteEndElement();
        xml.WriteEndElement();
        return records;
    }

    /// <summary>
    /// In Create mode an archive has one writable entry at a time, so each part is disposed here
    /// before the next entry, and the streamed sheet is opened last.
    /// </summary>
    private static void Part(ZipArchive zip, string path, string content)
    {
        using var writer = new StreamWriter(zip.CreateEntry(path).Open());
        writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
        writer.Write(content);
    }

    private static void Cell(XmlWriter xml, string reference, object value)
    {
        switch (value)
        {
            case DBNull:
                return;
            // Integer and decimal values are written in invariant culture, so no locale separators
            // reach the file.
            case long or int or short or byte or decimal:
                Number(xml, reference, null, null, Convert.ToString(value, CultureInfo.InvariantCulture)!);
                return;
            // NaN and infinities skip this case and fall to default, so they become text rather
            // than an invalid number.
            case double number when double.IsFinite(number):
                Number(xml, reference, null, null, number.ToString("R", CultureInfo.InvariantCulture));
                return;
            // With t="b" the cell is a boolean holding 1 or 0.
            case bool flag:
                Number(xml, reference, "b", null, flag ? "1" : "0");
                return;
            case DateTime moment:
                // ToOADate gives days from the spreadsheet epoch, with the time of day as the
                // fraction, so midday adds 0.5.
                Number(xml, reference, null, DateTimeStyle, moment.ToOADate().ToString("R", CultureInfo.InvariantCulture));
                return;
            case DateOnly day:
                // A DateOnly is taken at midnight, so its serial is a whole number.
                Number(xml, reference, null, DateStyle, day.ToDateTime(TimeOnly.MinValue).ToOADate().ToString("R", CultureInfo.InvariantCulture));
                return;
            default:
                // Strings and any other type go through ValueText.Plain; a null from Plain writes
                // an empty inline string.
                Text(xml, reference, ValueText.Plain(value) ?? string.Empty);
                return;
        }
    }

    /// <summary>
    /// Leaving out t makes the cell numeric; s, when given, indexes cellXfs in styles.xml.
    /// </summary>
    private static void Number(XmlWriter xml, string reference, string? type, string? style, string value)
    {
        xml.WriteStartElement("c", Main);
        xml.WriteAttributeString("r", reference);
        if (type is not null)
        {
            xml.WriteAttributeString("t", type);
        }
        if (style is not null)
        {
            xml.WriteAttributeString("s", style);
        }
        xml.WriteElementString("v", Main, value);
        xml.WriteEndElement();
    }

    private static void Text(XmlWriter xml, string reference, string text)
    {
        xml.WriteStartElement("c", Main);
        xml.WriteAttributeString("r", reference);
        // inlineStr puts the text inside the cell itself, so the package needs no sharedStrings
        // part.
        xml.WriteAttributeString("t", "inlineStr");
        xml.WriteStartElement("is", Main);
        xml.WriteStartElement("t", Main);
        // Keeps leading and trailing spaces, which a reader would otherwise drop.
        xml.WriteAttributeString("xml", "space", null, "preserve");
        xml.WriteString(text);
        xml.WriteEndElement();
        xml.WriteEndElement();
        xml.WriteEndElement();
    }

    /// <summary>Zero-based column 27 on row 3 gives AB3.</summary>
    private static string Reference(int column, long row)
    {
        string letters = string.Empty;
        // The letters are bijective base 26 with no zero digit. For zero-based column 27, n starts
        // at 28: (28 - 1) % 26 = 1 gives B, and n becomes 1. Then 0 % 26 gives A and n becomes 0,
        // so the result is AB.
        for (int n = column + 1; n > 0; n = (n - 1) / 26)
        {
            letters = (char)('A' + (n - 1) % 26) + letters;
        }
        // The row number is formatted in invariant culture, so the reference never carries group
        // separators.
        return letters + row.ToString(CultureInfo.InvariantCulture);
    }
}
