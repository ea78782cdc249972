/*
 * Encodes rows in the record format and supplies the parts the reader also relies on: the
 * type/length serial layout and the zigzag integer mapping. Encode sizes a buffer with GetSize and
 * then fills it with Write.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using TalleLin.Engine;

namespace TalleLin.Records;

// Registro = varint(columnas) || varint(bytes de descriptores) || S1 … SN || V1 … VN
//   Si = varint((longitud << TypeBits) | tipo)
//
// La longitud de un texto se mide en bytes UTF-8.
//
// ENTEROS
//   Se guardan en zigzag y como varint: de 1 a 10 bytes según su magnitud.
internal static partial class RecordEncoder
{
    // Los bits bajos del serial llevan el tipo; el resto, la longitud.
    public const int TypeBits = 4;
    /// <summary>
    /// TypeMask is 15, so only type codes below 16 survive a round trip through a serial;
    /// Serial(type, 5) gives 80 plus the type's code.
    /// </summary>
    public const ulong TypeMask = (1UL << TypeBits) - 1;

    public static byte[] Encode(ReadOnlySpan<DravonixValue> values)
    {
        byte[] record = new byte[GetSize(values)];
        Write(values, record);
        return record;
    }

    public static ulong Serial(DravonixType type, int length)
        => ((ulong)length << TypeBits) | (byte)type;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ulong ZigZag(long value) => unchecked((ulong)((value << 1) ^ (value >> 63)));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static long UnZigZag(ulong value) => unchecked((long)(value >> 1) ^ -(long)(value & 1));

    // Los bytes que ocupa el valor en el cuerpo del registro; NULL no ocupa ninguno.
    public static int PayloadLength(in DravonixValue value)
        => value.Type switch
        {
            DravonixType.Null => 0,
            DravonixType.Integer => Varint.SizeOf(ZigZag(value.RawInt64)),
            DravonixType.Real or DravonixType.DateTime => sizeof(double),
            DravonixType.Decimal or DravonixType.Guid => 16,
            DravonixType.Text => value.Utf8Length,
            DravonixType.Blob => value.AsBlob().Length,
            DravonixType.Boolean => 1,
            DravonixType.Date => sizeof(int),
            _ => throw new ArgumentOutOfRangeException(nameof(value), value.Type, null),
        };

}
