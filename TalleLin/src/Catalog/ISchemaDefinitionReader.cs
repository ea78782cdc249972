/*
 * Turns schema entries into table and index definitions; reading an index takes the already-read
 * TableInfo of its table.
 */
namespace TalleLin.Catalog;

internal interface ISchemaDefinitionReader
{
    TableInfo ReadTable(SchemaEntry entry);
    IndexInfo ReadIndex(SchemaEntry entry, TableInfo table);
}
