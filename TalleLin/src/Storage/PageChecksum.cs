/*
 * Stamps and checks a CRC32C per page. The checksum covers every byte before the reserved trailer
 * and is stored little-endian in the trailer's last 4 bytes, so trailerSize must be at least 4.
 */
using System.Buffers.Binary;
using TalleLin.Engine;
using TalleLin.Resources;

namespace TalleLin.Storage;

/// <summary>
/// Reads and writes the CRC32C kept in the last 4 bytes of each page.
/// </summary>
internal static class PageChecksum
{
    /// <summary>
    /// Zeroes the reserved bytes and stamps the CRC32C over the rest of the page.
    /// </summary>
    /// <param name="raw">The whole page buffer, including the reserved bytes.</param>
    /// <param name="trailerSize">Bytes reserved at the end of the page.</param>
    public static void Write(Span<byte> raw, int trailerSize)
    {
        // Reserved bytes are zeroed before the checksum is stamped into the last 4.
        raw[^trailerSize..].Clear();
        // For a 4096-byte page with an 8-byte trailer, the CRC of bytes 0 to 4087 goes into bytes
        // 4092 to 4095, and bytes 4088 to 4091 stay zero.
        BinaryPrimitives.WriteUInt32LittleEndian(
            raw[^4..],
            Crc32C.Compute(raw[..^trailerSize]));
    }

    /// <summary>
    /// Recomputes the CRC32C over a page and throws if it does not match the
    /// stored value.
    /// </summary>
    /// <param name="pageNumber">Page number, used in the error message.</param>
    /// <param name="raw">The whole page buffer, including the reserved bytes.</param>
    /// <param name="trailerSize">Bytes reserved at the end of the page.</param>
    public static void Verify(uint pageNumber, ReadOnlySpan<byte> raw, int trailerSize)
    {
        // Only the last 4 trailer bytes are read. The other reserved bytes are neither compared
        // nor covered by the CRC.
        uint stored = BinaryPrimitives.ReadUInt32LittleEndian(raw[^4..]);
        if (stored != Crc32C.Compute(raw[..^trailerSize]))
            throw EngineException.Corrupt(EngineMessages.PageChecksumMismatch, pageNumber);
    }
}
