/*
 * Adapts a JSON array of objects to the record-by-record interface used for import: the first
 * record is a header of column names, then comes one record per object. The whole document is
 * parsed up front and kept until Dispose, because every stored row is a JsonElement that points
 * into it.
 */
using System.Text.Json;

namespace TalleLin.Tools;

/// <summary>An array of objects as a rectangular sequence.</summary>
public sealed class JsonRecordSource : IRecordSource, IDisposable
{
    private readonly JsonDocument _document;
    private readonly List<string> _header = new();
    private readonly List<JsonElement> _rows = new();
    /// <summary>
    /// -1 means the header has not been returned yet. After that, it is the index of the next
    /// object to return.
    /// </summary>
    private int _next = -1;

    public JsonRecordSource(Stream stream)
    {
        _document = JsonDocument.Parse(stream);
        if (_document.RootElement.ValueKind != JsonValueKind.Array)
        {
            throw new FormatException(Resources.ToolMessages.JsonNotArray);
        }
        // The header is the union of the keys, in first-seen order, so a row may omit a key
        // rather than treading on its neighbour.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in _document.RootElement.EnumerateArray())
        {
            // Any element that is not an object rejects the whole input with the same message as a
            // root that is not an array.
            if (item.ValueKind != JsonValueKind.Object)
            {
                throw new FormatException(Resources.ToolMessages.JsonNotArray);
            }
            _rows.Add(item);
            foreach (var property in item.EnumerateObject())
            {
                if (seen.Add(property.Name))
                {
                    _header.Add(property.Name);
                }
            }
        }
    }

    /// <summary>
    /// The header counts as record 1. After the header _next is 0 and this gives 1; after the first
    /// object it gives 2.
    /// </summary>
    public int RecordLine => _next + 1;

    public void Dispose() => _document.Dispose();

    public bool TryRead(List<CsvField> fields)
    {
        fields.Clear();
        if (_next >= _rows.Count)
        {
            return false;
        }
        if (_next < 0)
        {
            _next = 0;
            foreach (var name in _header)
            {
                fields.Add(new CsvField(name, true));
            }
            // An array with no keys at all, including an empty array, reports no header.
            return _header.Count > 0;
        }
        var row = _rows[_next++];
        foreach (var name in _header)
        {
            // A key that the object lacks becomes an empty field with the same false flag as a
            // JSON null, so the two are treated alike.
            fields.Add(row.TryGetProperty(name, out var value) ? Field(value) : new CsvField(string.Empty, false));
        }
        return true;
    }

    /// <summary>
    /// Strings and nested objects or arrays get a true flag; numbers, booleans and nulls get false.
    /// Numbers keep their raw text, so 1.50 stays "1.50" rather than being reformatted, and
    /// booleans become lowercase "true" or "false".
    /// </summary>
    private static CsvField Field(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Undefined or JsonValueKind.Null => new CsvField(string.Empty, false),
        JsonValueKind.String => new CsvField(value.GetString() ?? string.Empty, true),
        JsonValueKind.True => new CsvField(bool.TrueString.ToLowerInvariant(), false),
        JsonValueKind.False => new CsvField(bool.FalseString.ToLowerInvariant(), false),
        JsonValueKind.Number => new CsvField(value.GetRawText(), false),
        // A nested document is kept whole, for a column that holds one.
        _ => new CsvField(value.GetRawText(), true),
    };
}
