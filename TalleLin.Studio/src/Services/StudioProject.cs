/*
 * Holds a project as plain settable properties and moves it to and from indented JSON. Before
 * writing, Save stores each database and attachment path relative to the project file's folder,
 * next to the absolute one. When the project is reopened, Resolve picks between the two, so a
 * folder moved as a whole still finds its files. Load refuses files whose Version is newer than 1.
 */
using System.Text;
using System.Text.Json;
using TalleLin.Studio.Resources;

namespace TalleLin.Studio.Services;

/// <summary>
/// A tab of a project.
/// </summary>
public sealed class ProjectTab
{
    public string Title { get; set; } = string.Empty;

    public string Text { get; set; } = string.Empty;

    public string? FilePath { get; set; }
    public bool IsDirty { get; set; }

    /// <summary>
    /// The schema and table the tab edits, when it edits one.
    /// </summary>
    public string? EditSchema { get; set; }
    public string? EditTable { get; set; }
}

/// <summary>
/// A project the studio writes to disk: the open database (with its attachments)
/// and tabs.
/// </summary>
public sealed class StudioProject
{
    public const string Extension = ".orionproj";

    static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Load rejects any value above 1.
    /// </summary>
    public int Version { get; set; } = 1;
    public string Database { get; set; } = StudioDatabase.MemoryPath;

    /// <summary>
    /// <see cref="Database"/> relative to the project folder, for when the
    /// whole folder moves.
    /// </summary>
    public string? DatabaseRelative { get; set; }

    public List<ProjectAttachment> Attached { get; set; } = [];
    public List<ProjectTab> Tabs { get; set; } = [];
    /// <summary>
    /// Defaults to -1, which is not an index into Tabs.
    /// </summary>
    public int SelectedTab { get; set; } = -1;

    public static StudioProject Load(string file)
    {
        // A JSON null deserializes to null and raises InvalidDataException with the file path as
        // its message.
        var project = JsonSerializer.Deserialize<StudioProject>(
            File.ReadAllText(file, Encoding.UTF8), JsonOptions)
            ?? throw new InvalidDataException(file);
        if (project.Version > 1)
            throw new InvalidDataException(string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                Strings.ProjectNewerVersion, Path.GetFileName(file)));
        return project;
    }

    public void Save(string file)
    {
        string folder = Path.GetDirectoryName(Path.GetFullPath(file)) ?? string.Empty;
        // Relative paths are recomputed on every save, so they always match the folder of the file
        // being written.
        DatabaseRelative = Relative(folder, Database);
        foreach (ProjectAttachment attachment in Attached)
            attachment.RelativePath = Relative(folder, attachment.Path);
        // Written as UTF-8 without a byte order mark.
        File.WriteAllText(file, JsonSerializer.Serialize(this, JsonOptions),
            new UTF8Encoding(false));
    }

    /// <summary>
    /// The database to open from a project stored at <paramref name="projectFile"/>:
    /// the relative path when it still points somewhere, the absolute one otherwise.
    /// </summary>
    public static string Resolve(string projectFile, string path, string? relative)
    {
        // The memory database and entries saved without a relative path are returned unchanged.
        if (path == StudioDatabase.MemoryPath || string.IsNullOrEmpty(relative))
            return path;
        string candidate = Path.GetFullPath(Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(projectFile)) ?? string.Empty, relative));
        // The relative candidate wins when it exists, and also when neither file exists; only a
        // missing candidate with an existing absolute path returns the absolute one. For example,
        // a project saved with data.db beside it and moved whole to a new folder resolves to the
        // copy beside it.
        return File.Exists(candidate) || !File.Exists(path) ? candidate : path;
    }

    /// <summary>
    /// Null for the memory database or an empty path, so no relative path is stored for them.
    /// </summary>
    static string? Relative(string folder, string path) =>
        path == StudioDatabase.MemoryPath || string.IsNullOrEmpty(path)
            ? null : Path.GetRelativePath(folder, path);
}
