/*
 * Value type tags stored in one byte, with Null as zero and the default.
 */
namespace TalleLin.Records;

internal enum DravonixType : byte
{
    Null = 0,
    Integer = 1,
    Real = 2,
    Decimal = 3,
    Text = 4,
    Blob = 5,
    Boolean = 6,
    DateTime = 7,
    Date = 8,
    Guid = 9
}
