/*
 * Header option bits, each a distinct power of two, combined with OR.
 */
namespace TalleLin.Storage;

[Flags]
internal enum HeaderFlags : uint
{
    None = 0,
    Encrypted = 1 << 0,
    Compressed = 1 << 1,
    ChangeTracking = 1 << 2,
    ForeignKeysOnByDefault = 1 << 3,
    AutoVacuum = 1 << 4
}
