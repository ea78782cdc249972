/*
 * Fixed engine-wide limits on columns, attached databases and row size; MaxRowSize is 2^30.
 */
namespace TalleLin.Engine;

internal static class EngineLimits
{
    public const int MaxColumns = 2000;
    public const int MaxAttached = 10;
    public const int MaxRowSize = 1_073_741_824;
}
