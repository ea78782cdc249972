using System.Globalization;
using TalleLin.Data;
using TalleLin.Tests.Provider;

namespace TalleLin.Tests.Sql;

/// <summary>A connection on a database in a temporary file, deleted on dispose; results read back as text.</summary>
internal sealed class FileDb : IDisposable
{
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory();

    public FileDb(string setup)
    {
        Connection = Open();
        Connection.Run(setup);
    }

    public TalleLinConnection Connection { get; private set; }

    /// <summary>Closes the connection and opens the same file again.</summary>
    public void Reopen()
    {
        Connection.Dispose();
        Connection = Open();
    }

    /// <summary>Every row of the first result, values joined by '|' and rows by ';'.</summary>
    public string Rows(string sql)
    {
        using var reader = new TalleLinCommand(sql, Connection).ExecuteReader();
        var rows = new List<string>();
        while (reader.Read())
        {
            var values = new string[reader.FieldCount];
            for (var i = 0; i < values.Length; i++)
                values[i] = reader.IsDBNull(i) ? "NULL" : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture)!;
            rows.Add(string.Join("|", values));
        }
        return string.Join(";", rows);
    }

    public void Dispose()
    {
        Connection.Dispose();
        _folder.Delete(true);
    }

    private TalleLinConnection Open()
    {
        var connection = new TalleLinConnection("Data Source=" + Path.Combine(_folder.FullName, "db.tl"));
        connection.Open();
        return connection;
    }
}
