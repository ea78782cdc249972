/*
 * Holds user preferences as settable properties that JsonStore loads from and saves to
 * settings.json. Every method that edits one of the recent or saved lists saves the whole object
 * immediately, so callers need no separate save afterwards. OpenOptions turns the stored string
 * and numbers into the DatabaseOpenOptions that StudioDatabase.Open and Create take, with
 * fallbacks for bad values. ReportTransferError shows a failed server transfer through the dialogs.
 */
using TalleLin.Data;
using TalleLin.Studio.ViewModels;

namespace TalleLin.Studio.Services;

/// <summary>
/// User settings: appearance, startup behavior, limits, and the per-user
/// store of recent files, recent servers and saved (named) servers.
/// </summary>
public sealed class StudioSettings
{
    const string FileName = "settings.json";
    /// <summary>
    /// Cap shared by the recent files and recent servers lists.
    /// </summary>
    public const int MaxRecent = 10;

    public string Theme { get; set; } = "Light";

    public bool CheckForUpdates { get; set; } = true;

    public string Language { get; set; } = "auto";

    /// <summary>Whether the Explorer dock is shown at startup.</summary>
    public bool ShowExplorer { get; set; } = true;

    public List<string> RecentFiles { get; set; } = [];
    public List<RecentServer> RecentServers { get; set; } = [];
    public List<SavedServer> SavedServers { get; set; } = [];

    /// <summary>Row limit for results grids (5,000,000).</summary>
    public long MaxGridRows { get; set; } = 5_000_000;

    /// <summary>How new and created databases are opened: synchronous mode,
    /// cache size (pages) and foreign key enforcement.</summary>
    public string OpenSynchronous { get; set; } = "Full";
    public int OpenCacheSize { get; set; } = 2_000;
    public bool OpenForeignKeys { get; set; } = true;

    /// <summary>
    /// The synchronous name is matched without regard to case. An unrecognized name falls back to
    /// Full, and a cache size of zero or less falls back to 2,000 pages.
    /// </summary>
    public DatabaseOpenOptions OpenOptions() =>
        new(Enum.TryParse(OpenSynchronous, ignoreCase: true, out TalleLinSynchronousMode mode)
                ? mode : TalleLinSynchronousMode.Full,
            OpenCacheSize > 0 ? OpenCacheSize : 2_000,
            OpenForeignKeys);

    public static StudioSettings Load() => JsonStore.Load<StudioSettings>(FileName);

    public void Save() => JsonStore.Save(FileName, this);

    public void AddRecent(string path)
    {
        // Matching ignores case, so re-adding a path moves it to the front instead of duplicating
        // it.
        RecentFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        RecentFiles.Insert(0, path);
        // For example, an 11th path pushes out the entry at index 10, the oldest one.
        if (RecentFiles.Count > MaxRecent)
            RecentFiles.RemoveRange(MaxRecent, RecentFiles.Count - MaxRecent);
        Save();
    }

    public void AddRecentServer(string engine, string connectionStringWithoutPassword)
    {
        // A server counts as the same one when the engine matches exactly and the connection
        // string matches ignoring case; it then moves to the front.
        RecentServers.RemoveAll(r => r.Engine == engine
            && string.Equals(r.ConnectionString, connectionStringWithoutPassword,
                StringComparison.OrdinalIgnoreCase));
        RecentServers.Insert(0, new RecentServer(engine, connectionStringWithoutPassword));
        if (RecentServers.Count > MaxRecent)
            RecentServers.RemoveRange(MaxRecent, RecentServers.Count - MaxRecent);
        Save();
    }

    /// <summary>Save (or replace, by name) a named server profile. The caller
    /// passes the connection string WITHOUT the password: a secret never
    /// reaches settings.json.</summary>
    public void SaveServer(string name, string engine, string connectionStringWithoutPassword)
    {
        // Names are unique per engine, ignoring case; the same name under another engine is kept
        // as a separate entry.
        SavedServers.RemoveAll(s => s.Engine == engine
            && string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        SavedServers.Add(new SavedServer(name, engine, connectionStringWithoutPassword));
        // Kept sorted by name in the current culture, ignoring case, after each save.
        SavedServers.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
        Save();
    }

    public void RemoveSavedServer(string name, string engine)
    {
        // No error is raised when nothing matches; the settings are saved either way.
        SavedServers.RemoveAll(s => s.Engine == engine
            && string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        Save();
    }

    /// <summary>
    /// Shows a failed server transfer's error under what it was doing, e.g. "MySQL · orders →
    /// orders"; the error is only shown, never sent anywhere.
    /// </summary>
    public void ReportTransferError(IDialogService dialogs, string title, Exception error, string context)
        => _ = dialogs.ShowMessageAsync(title, context + "\n\n" + error.Message, isError: true);

    public void RemoveRecent(string path)
    {
        RecentFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        Save();
    }
}
