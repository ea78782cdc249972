/*
 * Computes CRC32C with BitOperations.Crc32C, feeding 8 bytes at a time, then at most one 4-byte
 * word, then single bytes.
 */
using System;
using System.Buffers.Binary;
using System.Numerics;

namespace TalleLin.Storage;

/// <summary>
/// CRC32C (polinomio Castagnoli), usado para detectar corrupción del archivo.
/// Utiliza <see cref="BitOperations.Crc32C"/> y procesa bloques de 8 bytes.
/// </summary>
internal static class Crc32C
{
    public static uint Compute(ReadOnlySpan<byte> data) => Append(0, data);

    /// <summary>
    /// Continúa un cálculo anterior: <c>Append(Compute(a), b)</c> equivale a
    /// <c>Compute(a + b)</c>.
    /// </summary>
    public static uint Append(uint previous, ReadOnlySpan<byte> data)
    {
        // The running value is inverted on entry and again on return, which is what lets Append
        // continue from a finished Compute result.
        uint crc = ~previous;

        while (data.Length >= sizeof(ulong))
        {
            // Little-endian reads present the bytes in their in-memory order, so a 13-byte input,
            // split as 8 + 4 + 1, hashes the same as 13 single-byte steps.
            crc = BitOperations.Crc32C(crc, BinaryPrimitives.ReadUInt64LittleEndian(data));
            data = data[sizeof(ulong)..];
        }

        if (data.Length >= sizeof(uint))
        {
            crc = BitOperations.Crc32C(crc, BinaryPrimitives.ReadUInt32LittleEndian(data));
            data = data[sizeof(uint)..];
        }

        foreach (var b in data)
        {
            crc = BitOperations.Crc32C(crc, b);
        }

        return ~crc;
    }
}
