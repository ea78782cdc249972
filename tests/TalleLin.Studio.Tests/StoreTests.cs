/*
 * Checks that query history, snippets, settings, projects and the SQL log are written and read
 * back as expected. The constructor points TALLELIN_STUDIO_HOME at a fresh temporary folder for
 * each test instance. Dispose restores the old value and deletes the folder, so the tests never
 * touch the user's real home.
 */
using TalleLin.Data;
using TalleLin.Studio.Services;
using Xunit;

namespace TalleLin.Studio.Tests;

/// <summary>What the Studio keeps under TALLELIN_STUDIO_HOME, here a temporary folder.</summary>
public class StoreTests : IDisposable
{
    /// <summary>
    /// Kept so Dispose can restore it; restoring null removes the variable again.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable("TALLELIN_STUDIO_HOME");
    private readonly string _home = Path.Combine(Path.GetTempPath(), "tallelin-home-" + Guid.NewGuid().ToString("N"));

    public StoreTests() => Environment.SetEnvironmentVariable("TALLELIN_STUDIO_HOME", _home);

    [Fact]
    public void HistorySnippetsAndSettingsComeBackFromDisk()
    {
        var history = QueryHistory.For("/data/a.tallelin");
        // The third entry repeats the first once trimmed, and the reload below expects only two
        // entries, so a repeat is not stored twice.
        history.Add(" SELECT 1 ", failed: false, 2.5);
        history.Add("SELECT 2", failed: true, 1);
        history.Add("SELECT 1", failed: false, 3);
        var snippets = SnippetLibrary.Load();
        // Load supplies a non-empty default set before anything is saved.
        Assert.NotEmpty(snippets.Snippets);
        snippets.Snippets.Clear();
        snippets.Snippets.Add(new Snippet { Name = "count", Shortcut = "cnt", Sql = "SELECT COUNT(*) FROM t;" });
        snippets.Save();
        var settings = StudioSettings.Load();
        settings.Theme = "Dark";
        settings.SaveServer("prod", "MySql", "Server=db;Database=shop");
        settings.AddRecent("/data/a.tallelin");

        Assert.Equal(new[] { "SELECT 1", "SELECT 2" }, QueryHistory.For("/data/a.tallelin").Entries.Select(e => e.Sql));
        // History is kept per database path, so another path with the same file name has none.
        Assert.Empty(QueryHistory.For("/other/a.tallelin").Entries);
        Assert.Equal("SELECT COUNT(*) FROM t;", Assert.Single(SnippetLibrary.Load().Snippets).Sql);
        // Shortcut lookup ignores case: "CNT" finds "cnt".
        Assert.NotNull(SnippetLibrary.Load().FindByShortcut("CNT"));
        var reloaded = StudioSettings.Load();
        Assert.Equal("Dark", reloaded.Theme);
        Assert.Equal(new SavedServer("prod", "MySql", "Server=db;Database=shop"), Assert.Single(reloaded.SavedServers));
        Assert.Equal(new[] { "/data/a.tallelin" }, reloaded.RecentFiles);
    }

    [Fact]
    public void ProjectMovedWithItsDatabasesFindsThemBesideIt()
    {
        // The project and its databases start in one folder, which is then moved whole.
        var first = Directory.CreateDirectory(Path.Combine(_home, "first")).FullName;
        File.WriteAllText(Path.Combine(first, "main.tallelin"), "");
        var project = new StudioProject { Database = Path.Combine(first, "main.tallelin"), SelectedTab = 0 };
        project.Tabs.Add(new ProjectTab { Title = "q", Text = "SELECT 1" });
        project.Attached.Add(new ProjectAttachment { Alias = "arch", Path = Path.Combine(first, "arch.tallelin") });
        project.Save(Path.Combine(first, "p" + StudioProject.Extension));

        var moved = Path.Combine(_home, "moved");
        Directory.Move(first, moved);
        var file = Path.Combine(moved, "p" + StudioProject.Extension);
        var loaded = StudioProject.Load(file);

        // The stored absolute path no longer exists, so Resolve must find the database through the
        // relative path beside the project file.
        Assert.Equal(Path.Combine(moved, "main.tallelin"), StudioProject.Resolve(file, loaded.Database, loaded.DatabaseRelative));
        Assert.Equal("arch.tallelin", loaded.Attached.Single().RelativePath);
        Assert.Equal("SELECT 1", loaded.Tabs.Single().Text);
        // The replacement depends on the saved JSON containing "Version": 1 exactly. A higher
        // version must make Load throw InvalidDataException.
        File.WriteAllText(file, File.ReadAllText(file).Replace("\"Version\": 1", "\"Version\": 2"));
        Assert.Throws<InvalidDataException>(() => StudioProject.Load(file));
    }

    [Fact]
    public void SqlLogHidesKeysAndReplaysAsAScript()
    {
        var log = new SqlLog();
        using var command = new TalleLinCommand("ATTACH DATABASE @file AS a KEY @key");
        command.Parameters.AddWithValue("@file", "x.tallelin");
        command.Parameters.AddWithValue("@key", "secret");

        log.Add(SqlLogSource.Studio, "main", command);
        log.Add(SqlLogSource.User, "main", "  SELECT 1  ");
        // Whitespace-only SQL is not logged, leaving a count of 2.
        log.Add(SqlLogSource.User, "main", "   ");

        // Parameter values go into a trailing comment, and the key's value is masked as ***.
        Assert.Equal("ATTACH DATABASE @file AS a KEY @key /* @file = 'x.tallelin' @key = '***' */", log.Entries(SqlLogSource.Studio).Single().Sql);
        Assert.Equal(2, log.Count);
        // A script entry is a header ending in the source and database, then the trimmed statement
        // with a semicolon and a blank line. Line endings are normalised so the check holds on
        // every OS.
        Assert.EndsWith(" user · main\nSELECT 1;\n\n", SqlLog.Script(log.Entries()).ReplaceLineEndings("\n"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TALLELIN_STUDIO_HOME", _previous);
        if (Directory.Exists(_home))
            Directory.Delete(_home, true);
        GC.SuppressFinalize(this);
    }
}
