/*
 * Encodes unsigned integers as base-128 varints: each byte carries seven bits, lowest group first,
 * with the high bit set on every byte except the last. SizeOf predicts the length Write will
 * produce, so callers can size the destination. Read and ReadInt32 decode with a one-byte fast
 * path and share a slow loop that reports truncated or over-long input as corruption.
 */
using System.Runtime.CompilerServices;
using TalleLin.Engine;
using TalleLin.Resources;

namespace TalleLin.Records;

internal static class Varint
{
    /// <summary>
    /// A 64-bit value needs at most ceil(64/7)=10 bytes.
    /// </summary>
    public const int MaxLength = 10;

    public static int SizeOf(ulong value)
    {
        var size = 1;
        while (value >= 0x80)
        {
            value >>= 7;
            size++;
        }

        return size;
    }

    /// <summary>
    /// Example: 300 writes 0xAC then 0x02 and returns 2; the destination must hold at least
    /// SizeOf(value) bytes.
    /// </summary>
    public static int Write(Span<byte> destination, ulong value)
    {
        var index = 0;
        while (value >= 0x80)
        {
            destination[index++] = (byte)(value | 0x80);
            value >>= 7;
        }

        destination[index++] = (byte)value;
        return index;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int Read(ReadOnlySpan<byte> source, out ulong value)
    {
        // One byte encodes values < 128 — the dominant case for lengths,
        // arities and type codes. Peel it off so callers stay small enough to
        // be inlined into the per-value record walk.
        if (!source.IsEmpty && source[0] < 0x80)
        {
            value = source[0];
            return 1;
        }

        return ReadSlow(source, out value);
    }

    private static int ReadSlow(ReadOnlySpan<byte> source, out ulong value)
    {
        value = 0;
        var shift = 0;
        for (var i = 0; i < MaxLength && i < source.Length; i++)
        {
            var next = source[i];
            value |= (ulong)(next & 0x7F) << shift;
            if (next < 0x80)
                return i + 1;
            shift += 7;
        }

        // Reached when the input ends before a byte below 0x80 appears, or when ten bytes all have
        // the continuation bit set.
        throw EngineException.Corrupt(EngineMessages.InvalidVarint);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int ReadInt32(ReadOnlySpan<byte> source, out int value)
    {
        // Same fast path as Read; int is the common decoded type for types,
        // dimensions and textual lengths inside records.
        if (!source.IsEmpty && source[0] < 0x80)
        {
            value = source[0];
            return 1;
        }

        var read = ReadSlow(source, out var wide);
        if (wide > int.MaxValue)
            throw EngineException.Corrupt(EngineMessages.InvalidVarint);
        value = (int)wide;
        return read;
    }
}
