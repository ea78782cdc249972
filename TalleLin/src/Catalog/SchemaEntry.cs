/*
 * One row of the schema tree, identified by RowId, with the owning table and root page.
 */
using TalleLin.BTree;
using TalleLin.Engine;
using TalleLin.Records;

namespace TalleLin.Catalog;

internal sealed record SchemaEntry(
    long RowId,
    string Type,
    string Name,
    string TableName,
    uint RootPage,
    string? Sql);
