/*
 * A column of a table or view, as read from the schema.
 */
namespace TalleLin.Studio.Services;

public sealed record SchemaColumn(
    string Name,
    string Type,
    bool NotNull,
    string? Default,
    int PrimaryKeyOrder,
    string? Generated)
{
    public bool IsPrimaryKey => PrimaryKeyOrder > 0;
}
