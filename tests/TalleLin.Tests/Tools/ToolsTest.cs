/*
 * Base class for the Tools tests with helpers to run SQL on the shared connection and read a
 * result as object arrays; Dispose puts back the UI culture and removes both the connection and
 * the folder.
 */
using System.Globalization;
using TalleLin.Data;
using TalleLin.Tests.Provider;

namespace TalleLin.Tests.Tools;

/// <summary>An open in-memory database and a temporary folder for each Tools test.</summary>
public abstract class ToolsTest : IDisposable
{
    /// <summary>
    /// Captured at construction so a test that switches CurrentUICulture, such as the localized
    /// import error, does not leak it into later tests.
    /// </summary>
    private readonly CultureInfo _uiCulture = CultureInfo.CurrentUICulture;

    protected ToolsTest()
    {
        Db = Provider.Db.Memory();
        Directory.CreateDirectory(Folder);
    }

    protected TalleLinConnection Db { get; }

    /// <summary>
    /// The GUID suffix keeps the folders of separate test instances apart; the initializer runs
    /// before the constructor creates the folder.
    /// </summary>
    protected string Folder { get; } = Path.Combine(Path.GetTempPath(), "tallelin-tools-" + Guid.NewGuid().ToString("N"));

    protected void Exec(string sql) => Db.Run(sql);

    protected List<object[]> Rows(string sql)
    {
        using var command = Db.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            // GetValues fills the array in column order, with NULL arriving as DBNull.Value.
            reader.GetValues(row);
            rows.Add(row);
        }
        return rows;
    }

    protected string PathOf(string name) => Path.Combine(Folder, name);

    public void Dispose()
    {
        CultureInfo.CurrentUICulture = _uiCulture;
        Db.Dispose();
        // The recursive delete also removes any files the test wrote.
        Directory.Delete(Folder, true);
        GC.SuppressFinalize(this);
    }
}
