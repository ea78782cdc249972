/*
 * Builds one CSV line at a time from a reader: the column names, or the current row's values as
 * ValueText.Plain gives them. Each call clears the builder first, so a caller can reuse one builder
 * for every line; fields are joined by commas and quoted per RFC 4180, and NULL writes nothing.
 */
using System.Data.Common;
using System.Text;

namespace TalleLin.Tools;

/// <summary>CSV lines from a reader, with no line terminator; the caller writes the line.</summary>
public static class CsvWriter
{
    public static void WriteHeader(DbDataReader reader, StringBuilder line)
    {
        line.Clear();
        for (int i = 0; i < reader.FieldCount; i++)
        {
            if (i > 0)
            {
                line.Append(',');
            }
            ValueText.WriteCsvField(line, reader.GetName(i));
        }
    }

    public static void WriteRow(DbDataReader reader, StringBuilder line)
    {
        line.Clear();
        for (int i = 0; i < reader.FieldCount; i++)
        {
            if (i > 0)
            {
                line.Append(',');
            }
            ValueText.WriteCsvField(line, ValueText.Plain(reader.GetValue(i)));
        }
    }
}
