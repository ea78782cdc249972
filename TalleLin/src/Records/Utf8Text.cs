/*
 * Counts code points in UTF-8 text by subtracting continuation bytes (10xxxxxx) from the byte
 * length.
 */
namespace TalleLin.Records;

internal static class Utf8Text
{
    public static int CountCodePoints(ReadOnlySpan<byte> utf8)
    {
        var continuation = 0;
        foreach (var value in utf8)
            if ((value & 0xC0) == 0x80)
                continuation++;
        return utf8.Length - continuation;
    }
}
