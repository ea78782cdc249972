/*
 * Turns whatever rows a reader yields into INSERT statements for a named table, taking the column
 * list from the reader's own column names. The reader must not have been advanced yet. Each row is
 * written as soon as it is read, and a schema prefix on the table name is quoted piece by piece by
 * QualifiedName.
 */
using System.Data.Common;
using System.Text;

namespace TalleLin.Tools;

/// <summary>Streams a rectangular sequence as one INSERT per record; returns the record count.</summary>
public static class InsertScriptWriter
{
    public static long Write(DbDataReader reader, string table, TextWriter writer, CancellationToken cancellationToken = default)
    {
        var columns = new StringBuilder();
        for (int i = 0; i < reader.FieldCount; i++)
        {
            if (i > 0)
            {
                columns.Append(", ");
            }
            columns.Append(ValueText.Identifier(reader.GetName(i)));
        }
        string prefix = "INSERT INTO " + DbCatalog.QualifiedName(table) + " (" + columns + ") VALUES (";
        var line = new StringBuilder();
        long records = 0;
        while (reader.Read())
        {
            line.Clear().Append(prefix);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                if (i > 0)
                {
                    line.Append(", ");
                }
                line.Append(ValueText.Literal(reader.GetValue(i)));
            }
            writer.WriteLine(line.Append(");").ToString());
            records++;
            // Cancellation is checked only every 10,000 records, so up to 9,999 more statements
            // may be written after a request. Rows already written stay in the writer when the
            // exception is thrown.
            if (records % 10000 == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
        }
        return records;
    }
}
