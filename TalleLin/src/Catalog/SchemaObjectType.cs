/*
 * Lowercase string constants naming each kind of schema object; as const values they are compiled
 * into every caller.
 */
namespace TalleLin.Catalog;

internal static class SchemaObjectType
{
    public const string Table = "table";
    public const string Index = "index";
    public const string View = "view";
    public const string Trigger = "trigger";
    public const string FullTextIndex = "fts_index";
}
