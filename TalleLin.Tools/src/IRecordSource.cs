/*
 * The record-by-record input an importer reads: CSV text, a JSON array or a worksheet. The first
 * record a source yields is the header of column names; every later one is a row of fields.
 */
namespace TalleLin.Tools;

/// <summary>A rectangular sequence of text records, header first.</summary>
public interface IRecordSource : IDisposable
{
    /// <summary>The line (or row) number of the record returned last, for error messages.</summary>
    int RecordLine { get; }

    /// <summary>Clears <paramref name="fields"/> and fills it with the next record; false at the end.</summary>
    bool TryRead(List<CsvField> fields);
}
