/*
 * Writes a reader's rows as one JSON array, with one object per row keyed by the reader's column
 * names, holding no more than the current row. The row count decides the punctuation: no rows
 * gives "[]", otherwise each object sits on its own indented line with commas between them and the
 * closing bracket on a final line.
 */
using System.Data.Common;

namespace TalleLin.Tools;

/// <summary>Streams a rectangular sequence as one JSON array of objects; returns the record count.</summary>
/// <remarks>
/// Every field is written as the reader reports its value, so importing the output reproduces
/// integers, reals, null and text without the host having to guess a type from the text.
/// </remarks>
public static class JsonExporter
{
    public static long Write(DbDataReader reader, TextWriter writer, CancellationToken cancellationToken = default)
    {
        var names = new string[reader.FieldCount];
        for (int i = 0; i < names.Length; i++)
        {
            names[i] = reader.GetName(i);
        }
        writer.Write('[');
        long records = 0;
        while (reader.Read())
        {
            writer.Write(records == 0 ? "\n  {" : ",\n  {");
            for (int i = 0; i < names.Length; i++)
            {
                if (i > 0)
                {
                    writer.Write(", ");
                }
                ValueText.WriteJsonString(writer, names[i]);
                writer.Write(": ");
                ValueText.WriteJson(writer, reader.GetValue(i));
            }
            writer.Write('}');
            records++;
            // As in the INSERT writer, cancellation is polled every 10,000 records, leaving a
            // partial array in the writer when it fires.
            if (records % 10000 == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
        }
        writer.WriteLine(records == 0 ? "]" : "\n]");
        return records;
    }
}
