/*
 * Reads typed values back out of a sortable index key one field at a time, advancing a single
 * position through the byte span. Every non-null field starts with a marker byte of 1, and a null
 * is a lone 0. In a descending field every stored byte is bit-inverted, and Peek, Next and Take
 * undo this before anything is interpreted. Because the bytes carry no field types, callers must
 * read fields in the order and directions they were written, with ReadRowId last. A short key or
 * an unexpected byte throws a corruption error.
 */
namespace TalleLin.BTree;

using System.Buffers.Binary;
using TalleLin.Engine;
using TalleLin.Resources;

/// <summary>
/// Decodes an index key back into its values — the inverse of
/// <see cref="KeyEncoder"/>.
/// </summary>
internal ref struct KeyDecoder
{
    private readonly ReadOnlySpan<byte> _key;

    public KeyDecoder(ReadOnlySpan<byte> key) { _key = key; _position = 0; }

    private int _position;

    /// <summary>How far along the key the decoder has read.</summary>
    public readonly int Position => _position;

    public readonly bool IsAtEnd => _position >= _key.Length;

    public bool TryReadNull(bool descending = false)
    {
        // Peek does not advance, so a false return leaves the field in place for a typed read.
        if (Peek(descending) != 0) return false;
        _position++;
        return true;
    }

    public long ReadInt64(bool descending = false)
    {
        ReadMarker(descending);
        Span<byte> buffer = stackalloc byte[8];
        Take(buffer, descending);
        return KeyEncoder.DecodeRowId(buffer);
    }

    public double ReadDouble(bool descending = false)
    {
        ReadMarker(descending);
        Span<byte> buffer = stackalloc byte[8];
        Take(buffer, descending);
        ulong bits = BinaryPrimitives.ReadUInt64BigEndian(buffer);
        // The stored form has the top bit set for non-negative numbers and all bits flipped for
        // negative ones; this undoes either case to recover the raw IEEE 754 bits.
        bits = (bits & 1UL << 63) != 0 ? bits ^ 1UL << 63 : ~bits;
        BinaryPrimitives.WriteUInt64BigEndian(buffer, bits);
        return BinaryPrimitives.ReadDoubleBigEndian(buffer);
    }

    public decimal ReadDecimal(bool descending = false)
    {
        ReadMarker(descending);
        byte sign = Next(descending);
        // Sign byte 2 stands for zero, with nothing after it; 1 means negative and 3 positive.
        if (sign == 2) return 0m;
        if (sign != 1 && sign != 3) throw Corrupt();

        bool negative = sign == 1;
        // The exponent is stored as the integer part's digit count plus 64.
        int exponent = Next(descending, negative) - 64;

        System.UInt128 significand = 0;
        int pairs = 0;
        while (true)
        {
            // For negative numbers the exponent and digit bytes are stored inverted, so they are
            // flipped back here on top of any descending inversion.
            byte pair = Next(descending, negative);
            if (pair == 0) break;
            if (pair > 100 || pairs >= 30) throw Corrupt();
            // Each byte is worth two digits.
            significand = significand * 100 + (pair - 1u);
            pairs += 2;
        }

        // Scale is the digit count less the integer digits: exponent 2 with bytes 13 and 51 gives
        // 1250 over 4 digits, scale 2, so 12.50; exponent 3 with the single byte 11 gives 10 at
        // scale -1, which the next loops turn into 100.
        int scale = pairs - exponent;
        // Trailing zeros are dropped only while the value would not otherwise fit a decimal,
        // meaning a scale above 28 or more than 96 bits.
        while (scale > 0 && (scale > 28 || significand >> 96 != 0) && significand % 10 == 0)
        {
            significand /= 10;
            scale--;
        }
        while (scale < 0) { significand *= 10; scale++; }
        if (scale > 28 || significand >> 96 != 0) throw Corrupt();

        // The 96-bit significand is split into the three 32-bit words the decimal constructor
        // takes.
        return new decimal((int)significand, (int)(significand >> 32),
            (int)(significand >> 64), negative, (byte)scale);
    }

    public byte[] ReadBytes(bool descending = false)
    {
        ReadMarker(descending);
        var bytes = new List<byte>();
        while (true)
        {
            // A 0 byte is an escape: 0 then 255 is a literal zero byte, and 0 then 0 ends the
            // value; Next has already undone any inversion.
            byte value = Next(descending);
            if (value != 0)
            {
                bytes.Add(value);
                continue;
            }
            byte next = Next(descending);
            if (next == 0) break;
            if (next != 255) throw Corrupt();
            bytes.Add(0x00);
        }
        return [.. bytes];
    }

    public bool ReadBoolean(bool descending = false)
    {
        ReadMarker(descending);
        return Next(descending) != 0;
    }

    public DateTime ReadDateTime(bool descending = false) =>
        new(ReadInt64(descending), DateTimeKind.Utc);

    public DateOnly ReadDate(bool descending = false)
    {
        ReadMarker(descending);
        Span<byte> buffer = stackalloc byte[4];
        Take(buffer, descending);
        return DateOnly.FromDayNumber(
            (int)(BinaryPrimitives.ReadUInt32BigEndian(buffer) ^ 0x80000000));
    }

    public Guid ReadGuid(bool descending = false)
    {
        ReadMarker(descending);
        Span<byte> buffer = stackalloc byte[16];
        Take(buffer, descending);
        return new Guid(buffer, bigEndian: true);
    }

    /// <summary>Reads the row id that follows an index key value.</summary>
    public long ReadRowId()
    {
        // The row id follows the last field with no marker and is never inverted, whatever the
        // fields' directions.
        if (_position + 8 > _key.Length) throw Corrupt();
        long value = KeyEncoder.DecodeRowId(_key.Slice(_position, 8));
        _position += 8;
        return value;
    }

    private void ReadMarker(bool descending)
    {
        if (Next(descending) != 1) throw Corrupt();
    }

    private readonly byte Peek(bool descending)
    {
        if (_position >= _key.Length) throw Corrupt();
        byte value = _key[_position];
        return descending ? (byte)~value : value;
    }

    /// <summary>Reads one byte, optionally inverting it.</summary>
    private byte Next(bool descending, bool invert = false)
    {
        byte value = Peek(descending);
        _position++;
        return invert ? (byte)~value : value;
    }

    /// <summary>Copies raw bytes, undoing the descending inversion.</summary>
    private void Take(scoped Span<byte> destination, bool descending)
    {
        if (_position + destination.Length > _key.Length) throw Corrupt();
        _key.Slice(_position, destination.Length).CopyTo(destination);
        _position += destination.Length;
        if (descending) KeyEncoder.Invert(destination);
    }

    private static EngineException Corrupt() =>
        EngineException.Corrupt(EngineMessages.InvalidKeyEncoding);
}
