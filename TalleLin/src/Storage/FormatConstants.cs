/*
 * Defaults of the file format that PagerOptions starts from.
 */
namespace TalleLin.Storage;

internal static class FormatConstants
{
    public const int DefaultPageSize = 4096;
    public const int DefaultCacheSize = 2000;
    public const int DefaultKdfIterations = PageCipher.DefaultIterations;
}
