/*
 * Mutable struct that locates one column in a record by offset, length and type.
 */
namespace TalleLin.Records;

internal struct RecordColumn
{
    public int Offset;
    public int Length;
    public DravonixType Type;
}
