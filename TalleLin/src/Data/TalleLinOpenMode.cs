/*
 * Public open modes; default(TalleLinOpenMode) is ReadWriteCreate because its value is zero.
 */
namespace TalleLin.Data;

public enum TalleLinOpenMode
{
    ReadWriteCreate = 0,
    ReadWrite = 1,
    ReadOnly = 2,
    Memory = 3
}
