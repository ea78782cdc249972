/*
 * Defaults of the file format shared by the pager options and the engine's own options.
 */
namespace TalleLin.Storage;

internal static class FormatConstants
{
    public const int DefaultPageSize = 4096;
    public const int DefaultCacheSize = 2000;
    public const int DefaultKdfIterations = 600_000;
}
