/*
 * Callbacks that receive a table's rows as they are inserted, updated or deleted.
 */
namespace TalleLin.Execution.Dml;

using TalleLin.Catalog;
using TalleLin.Records;

internal interface IRowChangeObserver
{
    /// <summary>
    /// Rows arrive as ReadOnlySpan, which cannot be kept past the call, so an observer must copy
    /// any row it needs later.
    /// </summary>
    void Inserted(TableInfo table, ReadOnlySpan<DravonixValue> row);
    void Updated(TableInfo table, ReadOnlySpan<DravonixValue> oldRow, ReadOnlySpan<DravonixValue> newRow);
    void Deleted(TableInfo table, ReadOnlySpan<DravonixValue> row);
}
