/*
 * Loads a record source into a table. The first record names the columns. When the table exists,
 * each column's declared type decides how its fields are parsed; when it does not, a type is
 * inferred per column from the first SampleSize records and the table is created with them. Every
 * field goes through ValueParser and an empty field is stored as NULL; a field that does not parse
 * stops the import with a ToolException naming the file and the record's line. All rows go in
 * through one parameterized INSERT inside one transaction, so a failed or cancelled import leaves
 * the database as it was.
 */
using System.Globalization;
using TalleLin.Data;

namespace TalleLin.Tools;

/// <summary>Imports CSV, JSON or worksheet records into a new or an existing table.</summary>
public static class CsvImporter
{
    /// <summary>Records read ahead to infer the types of a new table.</summary>
    private const int SampleSize = 1000;

    /// <summary>Tried in order; the first that every sampled value parses as wins, else TEXT.</summary>
    private static readonly string[] Inferred = ["INTEGER", "REAL", "BOOLEAN", "DATE", "DATETIME"];

    /// <summary>Inserts every record after the header; returns the row count.</summary>
    public static long Import(TalleLinConnection connection, IRecordSource source, string file, string table,
        out bool created, Action<long>? progress = null, CancellationToken cancellationToken = default)
    {
        created = false;
        var fields = new List<CsvField>();
        if (!source.TryRead(fields))
        {
            return 0;
        }
        var names = fields.ConvertAll(field => field.Text);
        var existing = DbCatalog.Columns(connection, table);
        var sample = new List<(int Line, CsvField[] Fields)>();
        var types = new string[names.Count];
        if (existing.Count > 0)
        {
            // A header name the table lacks keeps the text type; the INSERT then reports it.
            for (int i = 0; i < types.Length; i++)
            {
                types[i] = existing.Find(column => string.Equals(column.Name, names[i], StringComparison.OrdinalIgnoreCase))?.Type ?? string.Empty;
            }
        }
        else
        {
            while (sample.Count < SampleSize && source.TryRead(fields))
            {
                sample.Add((source.RecordLine, fields.ToArray()));
            }
            for (int i = 0; i < types.Length; i++)
            {
                types[i] = Infer(sample, i);
            }
        }

        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        string target = DbCatalog.QualifiedName(table);
        if (existing.Count == 0)
        {
            command.CommandText = "CREATE TABLE " + target + " ("
                + string.Join(", ", names.Select((name, i) => ValueText.Identifier(name) + " " + types[i])) + ")";
            command.ExecuteNonQuery();
            created = true;
        }
        command.CommandText = "INSERT INTO " + target + " (" + string.Join(", ", names.Select(ValueText.Identifier))
            + ") VALUES (" + string.Join(", ", names.Select((_, i) => "@p" + i.ToString(CultureInfo.InvariantCulture))) + ")";
        var parameters = new TalleLinParameter[names.Count];
        for (int i = 0; i < parameters.Length; i++)
        {
            parameters[i] = new TalleLinParameter("@p" + i.ToString(CultureInfo.InvariantCulture), DBNull.Value);
            command.Parameters.Add(parameters[i]);
        }

        long rows = 0;
        foreach (var (line, record) in sample)
        {
            Insert(line, record);
        }
        while (source.TryRead(fields))
        {
            Insert(source.RecordLine, fields);
        }
        transaction.Commit();
        return rows;

        void Insert(int line, IReadOnlyList<CsvField> record)
        {
            // A short record leaves its missing fields NULL; fields past the header are ignored.
            for (int i = 0; i < parameters.Length; i++)
            {
                string text = i < record.Count ? record[i].Text : string.Empty;
                parameters[i].Value = text.Length == 0 ? DBNull.Value
                    : ValueParser.Parse(text, types[i]) ?? throw new ToolException(string.Format(CultureInfo.CurrentCulture,
                        Resources.ToolMessages.ImportBadValue, Path.GetFileName(file), line, text, names[i], types[i]));
            }
            command.ExecuteNonQuery();
            if (++rows % 10000 == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Invoke(rows);
            }
        }
    }

    /// <summary>
    /// Quoted text stays TEXT, and so does a column with no value in the sample; otherwise the first
    /// type that parses every non-empty sampled value.
    /// </summary>
    private static string Infer(List<(int Line, CsvField[] Fields)> sample, int column)
    {
        var values = sample.Where(record => column < record.Fields.Length && record.Fields[column].Text.Length > 0)
            .Select(record => record.Fields[column]).ToList();
        if (values.Count == 0 || values.Exists(field => field.Quoted))
        {
            return "TEXT";
        }
        return Array.Find(Inferred, type => values.TrueForAll(field => ValueParser.Parse(field.Text, type) is not null)) ?? "TEXT";
    }
}
