/*
 * Holds the schema snapshot and flattens tables, views and triggers across every database, for
 * lookups that ignore which database owns them.
 */
namespace TalleLin.Studio.Services;

/// <summary>
/// Snapshot of the database objects the editor uses for autocompletion. Immutable, so it can be
/// captured and handed to a background thread while the user keeps typing.
/// </summary>
public sealed record DatabaseSchema(IReadOnlyList<SchemaDatabase> Databases)
{
    /// <summary>
    /// Re-enumerated lazily on each access; nothing is cached.
    /// </summary>
    public IEnumerable<SchemaTable> AllTables => Databases.SelectMany(d => d.Tables);
    public IEnumerable<SchemaView> AllViews => Databases.SelectMany(d => d.Views);
    public IEnumerable<SchemaTrigger> AllTriggers => Databases.SelectMany(d => d.Triggers);
}
