/*
 * Keeps a long per database and table name pair; Get reads it and Raise takes a row id.
 */
namespace TalleLin.Execution.Dml;

internal interface ISequenceStore
{
    long Get(string database, string table);
    void Raise(string database, string table, long rowId);
}
