/*
 * Streams the rows of a workbook's first worksheet as lists of text fields for an importer. The
 * constructor first reads the workbook, its relationships, the shared strings and the styles in
 * full. It then leaves one XmlReader positioned on sheetData. Each TryRead call advances that same
 * reader through the next row, so calls must be sequential and the reader is never rewound.
 * Shared-string cells are looked up in the list built up front, and numeric cells whose style
 * index is in the date set become ISO text.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace TalleLin.Tools;

// Reads an .xlsx worksheet without a spreadsheet library. Text cells are marked Quoted so
// numeric-looking strings can stay text at the importer.
public sealed class XlsxRecordSource : IRecordSource
{
    private const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string Relationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    /// <summary>
    /// Column XFD gives 24×676 + 6×26 + 4 = 16384, the highest column count allowed here.
    /// </summary>
    private const int MaxColumns = 16384;

    private readonly ZipArchive _zip;
    private readonly XmlReader _sheet;
    private readonly Stream _sheetStream;
    /// <summary>
    /// Indexed by the shared string id that cells of type s hold.
    /// </summary>
    private readonly List<string> _sharedStrings = [];
    /// <summary>
    /// Holds positions in cellXfs, the index a cell carries in its s attribute, whose number format
    /// shows a date or time.
    /// </summary>
    private readonly HashSet<int> _dateStyles = [];

    public XlsxRecordSource(string file)
    {
        _zip = ZipFile.OpenRead(file);
        // If any step after opening fails, the archive is closed before rethrowing, because the
        // caller never receives an object to dispose.
        try
        {
            // Resolves the first worksheet through the workbook relationships.
            var sheetPath = FirstSheetPath();
            // Shared strings and date styles are loaded before the sheet stream opens, so cell
            // conversion can use them while rows stream.
            LoadSharedStrings();
            LoadDateStyles();
            _sheetStream = Open(sheetPath);
            _sheet = XmlReader.Create(_sheetStream, new XmlReaderSettings { IgnoreWhitespace = true, DtdProcessing = DtdProcessing.Prohibit });
            // A missing or self-closing sheetData means there are no rows, so TryRead returns
            // false at once.
            if (!_sheet.ReadToFollowing("sheetData", Main) || _sheet.IsEmptyElement)
                Done = true;
        }
        catch
        {
            _zip.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Taken from the row's r attribute, or one past the previous value when that is absent;
    /// skipped rows still advance it.
    /// </summary>
    public int RecordLine { get; private set; }

    private bool Done { get; set; }

    /// <summary>
    /// Clears fields first, then fills it with the next row that has content and returns true, or
    /// returns false once sheetData ends.
    /// </summary>
    public bool TryRead(List<CsvField> fields)
    {
        fields.Clear();
        while (!Done)
        {
            if (!_sheet.Read()) { Done = true; return false; }
            if (_sheet.NodeType == XmlNodeType.EndElement && _sheet.LocalName == "sheetData") { Done = true; return false; }
            if (_sheet.NodeType != XmlNodeType.Element || _sheet.LocalName != "row") continue;
            RecordLine = int.TryParse(_sheet.GetAttribute("r"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var row) ? row : RecordLine + 1;
            // A self-closing row has no cells and is skipped, though RecordLine has already taken
            // its number.
            if (_sheet.IsEmptyElement) continue;
            ReadRow(fields);
            TrimTrailingEmpty(fields);
            // Rows whose cells were all empty and unquoted come back cleared and are passed over.
            if (fields.Count > 0) return true;
        }

        return false;
    }

    public void Dispose()
    {
        _sheet?.Dispose();
        _sheetStream?.Dispose();
        _zip.Dispose();
    }

    // Converts one worksheet row into text fields. Gaps between cell references are filled with empty
    // fields so Excel's sparse rows do not shift later columns.
    private void ReadRow(List<CsvField> fields)
    {
        // Reading stops at the end element found at the row's own depth.
        var depth = _sheet.Depth;
        while (_sheet.Read() && (_sheet.NodeType != XmlNodeType.EndElement || _sheet.Depth != depth))
        {
            if (_sheet.NodeType != XmlNodeType.Element || _sheet.LocalName != "c") continue;
            // For C5 after a cell in column A, index is 2 and one empty field is added for B. A
            // missing or letterless reference appends at the next position, and an index at or
            // below the current count adds no padding.
            var index = ColumnIndex(_sheet.GetAttribute("r")) ?? fields.Count;
            while (fields.Count < index) fields.Add(new CsvField(string.Empty, false));
            var type = _sheet.GetAttribute("t");
            // A missing or unparsable style counts as style 0.
            var style = int.TryParse(_sheet.GetAttribute("s"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedStyle) ? parsedStyle : 0;
            string? value = null;
            var inline = new StringBuilder();
            if (!_sheet.IsEmptyElement)
            {
                var cellDepth = _sheet.Depth;
                while (_sheet.Read() && (_sheet.NodeType != XmlNodeType.EndElement || _sheet.Depth != cellDepth))
                {
                    if (_sheet.NodeType == XmlNodeType.Element && _sheet.LocalName == "v")
                    {
                        // Reading the content leaves the reader past </v>, possibly on the cell's
                        // end element. Breaking there keeps the loop's next Read from stepping
                        // into the following cell.
                        value = _sheet.ReadElementContentAsString();
                        if (_sheet.NodeType == XmlNodeType.EndElement && _sheet.Depth == cellDepth) break;
                    }
                    else if (_sheet.NodeType == XmlNodeType.Element && _sheet.LocalName == "t")
                    {
                        // An inline string can hold several t runs, which are joined in order.
                        inline.Append(_sheet.ReadElementContentAsString());
                        if (_sheet.NodeType == XmlNodeType.EndElement && _sheet.Depth == cellDepth) break;
                    }
                }
            }
            // Text-typed results are marked Quoted. Booleans become true or false, and error cells
            // and cells without a value become empty unquoted fields.
            fields.Add(type switch
            {
                "s" => new CsvField(int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var sharedIndex) && sharedIndex < _sharedStrings.Count ? _sharedStrings[sharedIndex] : string.Empty, true),
                "inlineStr" => new CsvField(inline.ToString(), true),
                "str" => new CsvField(value ?? string.Empty, true),
                "b" => new CsvField(value == "1" ? "true" : "false", false),
                "e" => new CsvField(string.Empty, false),
                _ when value is null => new CsvField(string.Empty, false),
                // A numeric cell can carry a date style. Convert those to ISO text so the
                // type detector sees an unformatted value instead of an Excel serial number.
                _ when _dateStyles.Contains(style) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial) => new CsvField(DateText(serial), false),
                _ => new CsvField(value, false),
            });
        }
    }

    // Excel stores dates as a serial number; they are written as ISO text.
    private static string DateText(double serial)
    {
        // A serial with a fraction, such as 2.5, has a time of day and keeps the full timestamp,
        // while a whole serial gives only the date. FromOADate throws ArgumentException for
        // serials outside the DateTime range.
        var moment = DateTime.FromOADate(serial);
        return moment.TimeOfDay == TimeSpan.Zero
            ? moment.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : moment.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", CultureInfo.InvariantCulture);
    }

    private static void TrimTrailingEmpty(List<CsvField> fields)
    {
        // The row is cleared only when every field is empty and unquoted; one quoted field, even
        // an empty shared string, keeps it.
        foreach (var field in fields)
            if (field.Text.Length > 0 || field.Quoted)
                return;
        fields.Clear();
    }

    /// <summary>
    /// AB12 gives 1×26 + 2 = 28, returned as 27. Reading stops at the first character that is not a
    /// capital letter. A column beyond MaxColumns throws FormatException.
    /// </summary>
    private static int? ColumnIndex(string? reference)
    {
        if (string.IsNullOrEmpty(reference)) return null;
        var number = 0;
        foreach (var letter in reference)
        {
            if (letter is < 'A' or > 'Z') break;
            number = number * 26 + (letter - 'A' + 1);
            if (number > MaxColumns) throw new FormatException(reference);
        }
        return number == 0 ? null : number - 1;
    }

    // Workbooks usually store the first sheet at xl/worksheets/sheet1.xml, while the relationship id is
    // the only stable pointer. Reading it directly keeps the dependency set at the standard library.
    private string FirstSheetPath()
    {
        // Uses the relationship id of the first sheet element in workbook order.
        string? relationshipId = null;
        using (var workbook = XmlReader.Create(Open("xl/workbook.xml")))
            if (workbook.ReadToFollowing("sheet", Main)) relationshipId = workbook.GetAttribute("id", Relationships);
        using var rels = XmlReader.Create(Open("xl/_rels/workbook.xml.rels"));
        while (rels.Read())
        {
            if (rels.NodeType != XmlNodeType.Element || rels.LocalName != "Relationship" || rels.GetAttribute("Id") != relationshipId) continue;
            var target = rels.GetAttribute("Target") ?? string.Empty;
            // An absolute target loses its leading slash, and a relative one such as
            // worksheets/sheet2.xml is resolved under xl/.
            return target.StartsWith('/') ? target[1..] : "xl/" + target;
        }
        // This path is used when no relationship matches the id.
        return "xl/worksheets/sheet1.xml";
    }

    private void LoadSharedStrings()
    {
        var entry = _zip.GetEntry("xl/sharedStrings.xml");
        if (entry is null) return;
        using var reader = XmlReader.Create(entry.Open());
        var item = new StringBuilder();
        var inItem = false;
        var inPhonetic = false;
        while (reader.Read())
        {
            // Every si element adds exactly one entry, even a self-closing one, so list positions
            // keep matching shared string ids.
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "si") { item.Clear(); inItem = !reader.IsEmptyElement; if (!inItem) _sharedStrings.Add(string.Empty); continue; }
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "rPh") { inPhonetic = !reader.IsEmptyElement; continue; }
            if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "rPh") { inPhonetic = false; continue; }
            if (inItem && !inPhonetic && reader.NodeType == XmlNodeType.Element && reader.LocalName == "t")
            {
                // Rich text splits a string across runs, so all t elements in one si are joined.
                item.Append(reader.ReadElementContentAsString());
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "rPh") inPhonetic = !reader.IsEmptyElement;
                // Reading the t content can leave the reader on </si>. The item is stored here
                // because the loop's next Read would skip that end element.
                if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "si") { _sharedStrings.Add(item.ToString()); inItem = false; }
            }
            else if (inItem && reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "si")
            {
                _sharedStrings.Add(item.ToString()); inItem = false;
            }
        }
    }

    private void LoadDateStyles()
    {
        var entry = _zip.GetEntry("xl/styles.xml");
        if (entry is null) return;
        var customDateFormats = new HashSet<int>();
        using var reader = XmlReader.Create(entry.Open());
        var inCellFormats = false;
        var index = 0;
        while (reader.Read())
        {
            // Custom formats are recorded as they are met, so they only affect xf entries that
            // come after them in the file.
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "numFmt")
            {
                var code = reader.GetAttribute("formatCode") ?? string.Empty;
                if (int.TryParse(reader.GetAttribute("numFmtId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) && IsDateFormat(code)) customDateFormats.Add(id);
            }
            else if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "cellXfs") inCellFormats = !reader.IsEmptyElement;
            else if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "cellXfs") inCellFormats = false;
            else if (inCellFormats && reader.NodeType == XmlNodeType.Element && reader.LocalName == "xf")
            {
                var hasFormat = int.TryParse(reader.GetAttribute("numFmtId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var formatId);
                // Built-in ids 14 to 22 and 45 to 47 count as date or time formats, along with any
                // custom format that IsDateFormat accepted.
                if (hasFormat && ((formatId >= 14 && formatId <= 22) || (formatId >= 45 && formatId <= 47) || customDateFormats.Contains(formatId))) _dateStyles.Add(index);
                // The index advances for every xf, with or without a format, so it stays aligned
                // with the cells' s attribute.
                index++;
            }
        }
    }

    private static bool IsDateFormat(string code)
    {
        // Text inside double quotes is skipped, so "day" does not count, while yyyy-mm-dd does. A
        // code whose only such letters are m or s is not counted.
        var quoted = false;
        var bracketed = false;
        var previous = '\0';
        foreach (var ch in code)
        {
            if (ch == '"') { quoted = !quoted; continue; }
            if (!quoted && ch == '[') bracketed = true;
            else if (!quoted && ch == ']') bracketed = false;
            else if (!quoted && bracketed && ch is 'h' or 'H' && previous == '[') return true;
            else if (!quoted && !bracketed && ch is 'y' or 'Y' or 'd' or 'D' or 'h' or 'H') return true;
            previous = ch;
        }
        return false;
    }

    /// <summary>
    /// Throws FormatException naming the path when the entry is absent, such as a workbook without
    /// xl/workbook.xml.
    /// </summary>
    private Stream Open(string path) => (_zip.GetEntry(path) ?? throw new FormatException(path)).Open();
}
