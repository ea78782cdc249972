/*
 * Sizing and writing half of RecordEncoder, in the layout RecordReader parses: the column count,
 * the byte length of the descriptors, one serial per column, then the payloads back to back.
 */
using System.Buffers.Binary;

namespace TalleLin.Records;

internal static partial class RecordEncoder
{
    /// <summary>
    /// Counts the bytes Write fills: the varint column count, the varint descriptor length, the
    /// descriptors, then the payloads, so a buffer of this size fits the whole record.
    /// </summary>
    public static int GetSize(ReadOnlySpan<DravonixValue> values)
    {
        int descriptors = DescriptorLength(values), payload = 0;
        foreach (ref readonly var value in values)
            payload += PayloadLength(value);
        return Varint.SizeOf((ulong)values.Length) + Varint.SizeOf((ulong)descriptors) + descriptors + payload;
    }

    /// <summary>
    /// destination must hold at least GetSize(values) bytes, since both methods derive sizes from
    /// the same Serial and PayloadLength calls.
    /// </summary>
    public static void Write(ReadOnlySpan<DravonixValue> values, Span<byte> destination)
    {
        // Computed before the loop because its varint precedes the descriptors and fixes where the
        // first payload starts.
        int descriptors = DescriptorLength(values);
        int header = Varint.Write(destination, (ulong)values.Length);
        header += Varint.Write(destination[header..], (ulong)descriptors);
        // Values start right after the descriptors, which are written as the loop goes.
        int data = header + descriptors;
        // Scratch buffer for decimal.GetBits, allocated once outside the loop rather than once per
        // value.
        Span<int> bits = stackalloc int[4];
        foreach (ref readonly var value in values)
        {
            int length = PayloadLength(value);
            // header walks the descriptor area while data walks the payload area; data starts at
            // header plus descriptors, so the two regions never overlap.
            header += Varint.Write(destination[header..], Serial(value.Type, length));
            var target = destination.Slice(data, length);
            switch (value.Type)
            {
                case DravonixType.Integer:
                    // The zigzagged value is written as a varint into a slice that PayloadLength
                    // has already sized.
                    Varint.Write(target, ZigZag(value.RawInt64));
                    break;
                case DravonixType.Real or DravonixType.DateTime:
                    BinaryPrimitives.WriteInt64LittleEndian(target, value.RawInt64);
                    break;
                case DravonixType.Decimal:
                    // Four 32-bit words, 16 bytes in all.
                    decimal.GetBits(value.AsDecimal(), bits);
                    for (int i = 0; i < 4; i++)
                        BinaryPrimitives.WriteInt32LittleEndian(target[(i * 4)..], bits[i]);
                    break;
                case DravonixType.Guid:
                    value.AsGuid().TryWriteBytes(target);
                    break;
                case DravonixType.Text:
                    value.CopyUtf8To(target);
                    break;
                case DravonixType.Blob:
                    value.AsBlob().CopyTo(target);
                    break;
                case DravonixType.Boolean:
                    target[0] = (byte)value.RawInt64;
                    break;
                case DravonixType.Date:
                    BinaryPrimitives.WriteInt32LittleEndian(target, (int)value.RawInt64);
                    break;
            }
            // A type without a case writes no bytes yet still moves data on by its PayloadLength.
            data += length;
        }
    }

    /// <summary>
    /// Sums the varint size of each value's serial, shared by GetSize and Write so both agree on
    /// the header.
    /// </summary>
    private static int DescriptorLength(ReadOnlySpan<DravonixValue> values)
    {
        int length = 0;
        foreach (ref readonly var value in values)
            length += Varint.SizeOf(Serial(value.Type, PayloadLength(value)));
        return length;
    }
}
