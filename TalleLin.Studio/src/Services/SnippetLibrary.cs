/*
 * Loads the user's snippets from a JSON file, seeds starter templates only on first run, and
 * writes the list back on request; callers edit Snippets directly, then call Save.
 */
namespace TalleLin.Studio.Services;

/// <summary>
/// The user's reusable query templates.
/// </summary>
public sealed class SnippetLibrary
{
    private const string FileName = "snippets.json";

    private SnippetLibrary(List<Snippet> snippets) => Snippets = snippets;

    public List<Snippet> Snippets { get; }

    public static SnippetLibrary Load()
    {
        // Seed a small starter set on first run. After that the file is the user's to edit, and
        // deleting every snippet leaves it empty rather than coming back.
        var path = Path.Combine(StudioPaths.Root, FileName);
        var snippets = JsonStore.Load<List<Snippet>>(FileName);
        if (!File.Exists(path) && snippets.Count == 0)
            snippets.AddRange(Defaults());
        return new SnippetLibrary(snippets);
    }

    /// <summary>
    /// Writes the whole list, including an empty one, which stops the starter set from being seeded
    /// again.
    /// </summary>
    public void Save() => JsonStore.Save(FileName, Snippets);

    /// <summary>
    /// Empty shortcuts never match, so a snippet without one is never expanded by shortcut;
    /// matching ignores case, and the first of any duplicates wins.
    /// </summary>
    public Snippet? FindByShortcut(string shortcut) =>
        Snippets.FirstOrDefault(s => s.Shortcut.Length > 0
                                     && string.Equals(s.Shortcut, shortcut, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Builds new instances on every call, so a seeded library never shares snippet objects with
    /// another.
    /// </summary>
    private static IEnumerable<Snippet> Defaults() =>
    [
        new() { Name = "SELECT", Shortcut = "sel", Sql = "SELECT *\nFROM tabla\nWHERE condicion\nLIMIT 100;" },
        new() { Name = "CREATE TABLE", Shortcut = "ct", Sql = "CREATE TABLE tabla (\n    id INTEGER PRIMARY KEY,\n    nombre TEXT NOT NULL,\n    creado DATETIME DEFAULT NOW()\n);" },
        new() { Name = "INSERT", Shortcut = "ins", Sql = "INSERT INTO tabla (col1, col2)\nVALUES (valor1, valor2);" },
        new() { Name = "UPSERT", Shortcut = "ups", Sql = "INSERT INTO tabla (id, valor) VALUES (1, 'x')\nON CONFLICT (id) DO UPDATE SET valor = excluded.valor;" },
    ];
}
