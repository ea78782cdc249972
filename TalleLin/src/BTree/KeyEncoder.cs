/*
 * Turns typed key values into byte strings whose unsigned lexicographic order matches value order,
 * and reads and edits a page's bytes as a B+tree node. A KeyEncoder writes values one after
 * another into a caller-supplied span and advances a shared position. Each Write method starts
 * with a marker byte through BeginValue and ends through Finish, which inverts the bytes of a
 * descending value. Node reads and writes its header fields in place on the page's span; cells
 * grow down from the page end while the two-byte pointer array grows up after the header. The
 * binary searches compare stored keys with SequenceCompareTo, so they rely on the encoder's
 * ordering. Insert, remove and Defragment keep Count, ContentStart and Fragmented consistent so
 * that FreeBytes stays accurate.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Globalization;
using TalleLin.Engine;
using TalleLin.Records;
using TalleLin.Resources;
using TalleLin.Storage;

namespace TalleLin.BTree;

// Each encoded value starts with a marker byte and is self-delimiting:
//     NULL:        1 byte  (00)
//     INTEGER-like marker + 8 bytes (Int64, DateTime ticks)
//     DATE:        marker + 4 bytes
//     GUID:        marker + 16 bytes
//     BOOLEAN:     marker + 1 byte
//     DOUBLE:      marker + 8 bytes
//     DECIMAL:     marker + sign byte + exponent byte + digit pairs + 0 terminator
//                  (zero is the sign byte `DecimalZero` alone)
//     TEXT/BLOB:   marker + bytes, 0x00 0x00 terminated, \0 => 00 FF
// A descending value is written inverted. A rowid is written without a marker.
/// <summary>
/// Encodes index key values so that a binary comparison of the encoded bytes
/// yields the value order, and DECIMAL values that are numerically equal but
/// differently scaled (1.0/1.00/1.000) encode identically.
///
/// Decimal numeric order: `negatives < zero < positives`, where zero is the
/// empty mantissa (marker `DecimalZero`, no exponent).
/// </summary>
internal ref struct KeyEncoder
{
    /// <summary>
    /// Fixed size shared by Int64 values, DateTime ticks and trailing rowids; DecodeRowId reads
    /// exactly this many bytes.
    /// </summary>
    public const int RowIdLength = 8;
    /// <summary>
    /// NullMarker is below ValueMarker, so NULL sorts before every non-null value when ascending;
    /// Finish inverts the marker too, which puts NULL last in a descending value.
    /// </summary>
    internal const byte NullMarker = 0;
    internal const byte ValueMarker = 1;
    /// <summary>
    /// Sign bytes for decimals: 1 &lt; 2 &lt; 3 gives negatives &lt; zero &lt; positives before any
    /// magnitude byte is compared.
    /// </summary>
    internal const byte DecimalNegative = 1;
    internal const byte DecimalZero = 2;
    internal const byte DecimalPositive = 3;
    /// <summary>
    /// Added to the decimal exponent so it fits one unsigned byte and keeps its order; the exponent
    /// runs from -27 (one digit at scale 28) to 29 (29 digits at scale 0), so the stored bytes run
    /// from 37 to 93.
    /// </summary>
    internal const int DecimalExponentBias = 64;

    /// <summary>
    /// Writes past the end of this span throw from span indexing, so the caller sizes it from the
    /// worst-case lengths below.
    /// </summary>
    private readonly Span<byte> _buffer;
    /// <summary>
    /// Offset of the next byte to write; every writer advances it, and Written exposes the bytes
    /// before it.
    /// </summary>
    private int _position;

    /// <summary>Maximum size of an encoded decimal:
    /// marker, sign, exponent, up to 15 digit pairs and the terminator.
    /// </summary>
    public const int MaxDecimalLength = 19;

    public KeyEncoder(Span<byte> buffer)
    {
        _buffer = buffer;
        _position = 0;
    }

    /// <summary>Number of bytes written so far.</summary>
    public readonly int Length
    {
        get { return _position; }
    }

    /// <summary>The encoded key written so far.</summary>
    public readonly ReadOnlySpan<byte> Written
    {
        get
        {
            return _buffer[.._position];
        }
    }

    /// <summary>
    /// Worst case size of an encoded TEXT/BLOB value of the given length:
    /// marker, every byte escaped to two bytes, two-byte terminator.
    /// </summary>
    public static int MaxBytesLength(int length)
    {
        // Example: a 3-byte value needs at most 1 + 6 + 2 = 9 bytes, reached when all three bytes
        // are zero and each becomes 00 FF.
        return 1 + 2 * length + 2;
    }

    /// <summary>Encode a RowId.</summary>
    public static void EncodeRowId(long rowId, Span<byte> destination)
    {
        // XOR with long.MinValue flips only the sign bit, so the big-endian unsigned bytes sort
        // like signed values: -1 becomes 7F FF FF FF FF FF FF FF and 0 becomes 80 00 00 00 00 00
        // 00 00.
        BinaryPrimitives.WriteUInt64BigEndian(destination, (ulong)(rowId ^ long.MinValue));
    }

    /// <summary>Decode a RowId.</summary>
    public static long DecodeRowId(ReadOnlySpan<byte> source)
    {
        // Only the first eight bytes of source are read, so a shorter span is reported as
        // corruption rather than surfacing as an out-of-range exception.
        if (source.Length < RowIdLength)
        {
            throw EngineException.Corrupt(EngineMessages.RecordCorrupt, EngineMessages.DetailKeyShorterThanRowId);
        }

        // Applying the same XOR again restores the original sign bit.
        return (long)BinaryPrimitives.ReadUInt64BigEndian(source) ^ long.MinValue;
    }

    public void WriteNull(bool descending = false)
    {
        int start = _position;
        // NULL has no payload; the marker alone is the whole value.
        _buffer[_position++] = NullMarker;
        Finish(start, descending);
    }

    public void WriteInt64(long value, bool descending = false)
    {
        int start = BeginValue();
        // Int64 values reuse the rowid layout, so the marker is followed by the sign-flipped
        // big-endian form.
        EncodeRowId(value, _buffer[_position..]);
        _position += RowIdLength;
        Finish(start, descending);
    }

    public void WriteDouble(double value, bool descending = false)
    {
        int start = BeginValue();
        if (value == 0d)
        {
            // Folds -0.0 into +0.0.
            value = 0d;
        }
        else if (double.IsNaN(value))
        {
            // Every NaN payload is replaced by one NaN value, so all NaNs encode to the same bytes
            // and compare equal.
            value = double.NaN;
        }

        Span<byte> slot = _buffer[_position..];
        BinaryPrimitives.WriteDoubleBigEndian(slot, value);
        // The double is written and read back as raw bits so the sign-dependent transform below
        // can work on an integer.
        ulong bits = BinaryPrimitives.ReadUInt64BigEndian(slot);
        // Negative doubles have all bits inverted, so larger magnitudes sort lower; non-negative
        // ones only get the sign bit set, so they sort above every negative. Example: 1.0
        // (3FF0...) becomes BFF0..., and -1.0 (BFF0...) becomes 400F FFFF FFFF FFFF.
        bits = (bits & 0x8000000000000000UL) != 0UL ? ~bits : bits ^ 0x8000000000000000UL;
        BinaryPrimitives.WriteUInt64BigEndian(slot, bits);
        _position += 8;
        Finish(start, descending);
    }

    public void WriteDecimal(decimal value, bool descending = false)
    {
        int start = BeginValue();
        // Zero is handled first: it has no digits to strip, and the stripping loop below needs a
        // non-zero digit to stop on. Decimal equality ignores scale, so 0.00 also takes this path.
        if (value == decimal.Zero)
        {
            _buffer[_position++] = DecimalZero;
            Finish(start, descending);
            return;
        }

        Span<int> bits = stackalloc int[4];
        // GetBits yields the 96-bit mantissa in three ints plus a flags int whose top bit is the
        // sign and whose bits 16-23 hold the scale.
        decimal.GetBits(value, bits);
        bool negative = bits[3] < 0;
        int scale = (bits[3] >> 16) & 0xFF;
        UInt128 mantissa = ((UInt128)(uint)bits[2] << 64) | ((UInt128)(uint)bits[1] << 32) | (UInt128)(uint)bits[0];

        // 40 chars exceed the 29 digits a 96-bit mantissa can have, so TryFormat has room.
        Span<char> digits = stackalloc char[40];
        mantissa.TryFormat(digits, out int digitCount, default, CultureInfo.InvariantCulture);
        // The exponent places the decimal point relative to the first digit, independent of scale.
        // Example: 1.50 has mantissa 150, scale 2 and three digits, so exponent 1; 1.5 has
        // mantissa 15, scale 1 and two digits, also exponent 1.
        int exponent = digitCount - scale;
        int significant = digitCount;
        // Trailing zeros are dropped, so 150 and 15 both leave the digits "15" and 1.5 and 1.50
        // encode identically.
        while (digits[significant - 1] == '0')
        {
            significant--;
        }

        _buffer[_position++] = negative ? DecimalNegative : DecimalPositive;
        int magnitudeStart = _position;
        _buffer[_position++] = (byte)(exponent + DecimalExponentBias);
        // Two digits per byte, stored as 1 to 100 so that 0 stays free for the terminator; an odd
        // last digit is padded with 0. Example: 1.5 writes 3, 65, 16, 0, and 12.5 writes 3, 66,
        // 13, 51, 0.
        for (int i = 0; i < significant; i += 2)
        {
            int high = digits[i] - '0';
            int low = i + 1 < significant ? digits[i + 1] - '0' : 0;
            _buffer[_position++] = (byte)(high * 10 + low + 1);
        }

        // The terminator is below any digit byte, so a shorter digit string sorts before a longer
        // one with the same prefix: 1.5 ends 16, 0 while 1.55 ends 16, 51.
        _buffer[_position++] = 0;
        // For negatives the exponent, digits and terminator are inverted but the sign byte is not,
        // so larger magnitudes sort lower while every negative stays below zero.
        if (negative)
        {
            Invert(_buffer[magnitudeStart.._position]);
        }

        Finish(start, descending);
    }

    public void WriteText(ReadOnlySpan<byte> utf8, bool descending = false)
    {
        // TEXT is encoded from its UTF-8 bytes exactly like a BLOB, so text sorts in the byte
        // order of its UTF-8 form.
        WriteBytes(utf8, descending);
    }

    public void WriteBlob(ReadOnlySpan<byte> value, bool descending = false)
    {
        WriteBytes(value, descending);
    }

    public void WriteBoolean(bool value, bool descending = false)
    {
        int start = BeginValue();
        // false is 0 and true is 1 after the marker, so false sorts first.
        _buffer[_position++] = value ? (byte)1 : (byte)0;
        Finish(start, descending);
    }

    public void WriteDateTime(DateTime value, bool descending = false)
    {
        // Local times are converted to UTC first, so one instant gives the same key in local or
        // UTC form; Utc and Unspecified values use their ticks unchanged.
        WriteInt64(value.Kind == DateTimeKind.Local ? value.ToUniversalTime().Ticks : value.Ticks, descending);
    }

    public void WriteDate(DateOnly value, bool descending = false)
    {
        int start = BeginValue();
        // DayNumber is flipped at the sign bit, as the rowid is, so the unsigned big-endian bytes
        // follow day order.
        BinaryPrimitives.WriteUInt32BigEndian(_buffer[_position..], (uint)(value.DayNumber ^ int.MinValue));
        _position += 4;
        Finish(start, descending);
    }

    public void WriteGuid(Guid value, bool descending = false)
    {
        int start = BeginValue();
        // The bigEndian flag writes the GUID fields most significant byte first, and keys sort by
        // that 16-byte layout.
        value.TryWriteBytes(_buffer[_position..], true, out _);
        _position += 16;
        Finish(start, descending);
    }

    public void WriteRowId(long rowId)
    {
        // A rowid gets no marker and no inversion, so it occupies exactly RowIdLength bytes at the
        // current position.
        EncodeRowId(rowId, _buffer[_position..]);
        _position += RowIdLength;
    }

    internal static void Invert(Span<byte> bytes)
    {
        for (int i = 0; i < bytes.Length; i++)
        {
            bytes[i] = (byte)~bytes[i];
        }
    }

    private void WriteBytes(ReadOnlySpan<byte> value, bool descending)
    {
        int start = BeginValue();
        // Runs between zero bytes are copied as they are, and each zero becomes 00 FF; for
        // example, 61 00 62 becomes 61 00 FF 62.
        while (!value.IsEmpty)
        {
            int zero = value.IndexOf((byte)0);
            ReadOnlySpan<byte> run = zero < 0 ? value : value[..zero];
            run.CopyTo(_buffer[_position..]);
            _position += run.Length;
            if (zero < 0)
            {
                break;
            }

            _buffer[_position++] = 0;
            _buffer[_position++] = 0xFF;
            value = value[(zero + 1)..];
        }

        // The 00 00 terminator is below an escaped zero (00 FF) and every other byte, so a value
        // sorts before any longer value it prefixes: "ab" gives 01 61 62 00 00, below "ab\0" (01
        // 61 62 00 FF 00 00) and "abc" (01 61 62 63 00 00).
        _buffer[_position++] = 0;
        _buffer[_position++] = 0;
        // The terminator is inverted with the rest, so a descending prefix ends in FF FF and sorts
        // after its extensions, as descending order needs.
        Finish(start, descending);
    }

    private int BeginValue()
    {
        int start = _position;
        // Every non-null value shares ValueMarker; the returned start lets Finish include the
        // marker in the inversion.
        _buffer[_position++] = ValueMarker;
        return start;
    }

    private readonly void Finish(int start, bool descending)
    {
        // Every byte from the marker on is inverted, and each encoding is self-delimiting, so the
        // order of any two such values is reversed.
        if (descending)
        {
            Invert(_buffer[start.._position]);
        }
    }
}

/// <summary>Location of a leaf cell's key and value within a page.</summary>
internal readonly record struct LeafCell(int Start, int KeyOffset, int KeyLength, int ValueLength);

// Node header (16 bytes at the page's content offset):
//   +0 type, +2 cell count, +4 content start, +6 fragmented bytes,
//   +8 right page, +12 previous page; the cell pointer array follows.
/// <summary>A view over a page as a B+tree node; it does not own the data.</summary>
internal readonly ref struct Node
{
    /// <summary>
    /// Header fields take 16 bytes from _header on; the cell pointer array starts right after them.
    /// </summary>
    private const int HeaderSize = 16;

    private readonly Span<byte> _data;
    /// <summary>
    /// Page-relative offset of the node header; the offsets in the pointer array are page-relative
    /// as well, not header-relative.
    /// </summary>
    private readonly int _header;

    public Node(Page page)
    {
        _data = page.Data;
        _header = page.ContentOffset;
        Number = page.Number;
    }

    public uint Number { get; }

    public PageType Type
    {
        // The first header byte is the type; Initialize writes it and Validate checks it against
        // the expected kinds.
        get { return (PageType)_data[_header]; }
    }

    public bool IsLeaf
    {
        get { return Type is PageType.IndexLeaf or PageType.TableLeaf; }
    }

    public int Count
    {
        // Count, ContentStart and Fragmented are two-byte little-endian fields, so each holds at
        // most 65535.
        get { return BinaryPrimitives.ReadUInt16LittleEndian(_data[(_header + 2)..]); }
        private set { BinaryPrimitives.WriteUInt16LittleEndian(_data[(_header + 2)..], (ushort)value); }
    }

    public int ContentStart
    {
        get { return BinaryPrimitives.ReadUInt16LittleEndian(_data[(_header + 4)..]); }
        private set { BinaryPrimitives.WriteUInt16LittleEndian(_data[(_header + 4)..], (ushort)value); }
    }

    public int Fragmented
    {
        get { return BinaryPrimitives.ReadUInt16LittleEndian(_data[(_header + 6)..]); }
        private set { BinaryPrimitives.WriteUInt16LittleEndian(_data[(_header + 6)..], (ushort)value); }
    }

    public uint Right
    {
        get { return BinaryPrimitives.ReadUInt32LittleEndian(_data[(_header + 8)..]); }
        set { BinaryPrimitives.WriteUInt32LittleEndian(_data[(_header + 8)..], value); }
    }

    public uint Prev
    {
        get { return BinaryPrimitives.ReadUInt32LittleEndian(_data[(_header + 12)..]); }
        set { BinaryPrimitives.WriteUInt32LittleEndian(_data[(_header + 12)..], value); }
    }

    public int Capacity
    {
        // Bytes shared by the pointer array and the cells, after the page prefix and the node
        // header.
        get { return _data.Length - _header - HeaderSize; }
    }

    public int UsedBytes
    {
        // Counts the cell area from ContentStart to the page end, minus the holes left by removed
        // cells, plus two bytes per pointer. Example: a 4096-byte page with its header at 0,
        // ContentStart 3896, Fragmented 50 and Count 10 gives 200 - 50 + 20 = 170 used and 4080 -
        // 170 = 3910 free.
        get { return _data.Length - ContentStart - Fragmented + Count * 2; }
    }

    public int FreeBytes
    {
        // Free space can be split between the gap above the pointers and the fragmented holes,
        // which is why TryInsertCell may have to defragment before it can use it.
        get { return Capacity - UsedBytes; }
    }

    private int PointerArrayEnd
    {
        // First byte past the pointer array; cells must begin at or after this offset.
        get { return _header + HeaderSize + Count * 2; }
    }

    public void Initialize(PageType type)
    {
        // Clearing the header sets Count, Fragmented, Right and Prev to zero.
        _data[_header..(_header + HeaderSize)].Clear();
        _data[_header] = (byte)type;
        // An empty node's content area starts at the page end and grows downward as cells are
        // added.
        ContentStart = _data.Length;
    }

    /// <summary>Checks the node type and header bounds.</summary>
    public void Validate(PageType expectedLeaf, PageType expectedInterior)
    {
        PageType type = Type;
        if (type != expectedLeaf && type != expectedInterior)
        {
            throw Corrupt(EngineException.Detail(
                EngineMessages.DetailPageType,
                ((byte)type).ToString("X2", CultureInfo.InvariantCulture)));
        }

        // Rejects headers whose pointer array overlaps the cell area or whose offsets lie beyond
        // the page, before any cell is read.
        if (PointerArrayEnd > ContentStart || ContentStart > _data.Length || Fragmented > _data.Length)
        {
            throw Corrupt(EngineMessages.DetailNodeHeader);
        }
    }

    public int CellOffset(int index)
    {
        // The stored offset is accepted only if it lies after the pointer array and inside the
        // page.
        ushort offset = BinaryPrimitives.ReadUInt16LittleEndian(_data[(_header + HeaderSize + index * 2)..]);
        if (offset < PointerArrayEnd || offset >= _data.Length)
        {
            throw Corrupt(EngineException.Detail(EngineMessages.DetailCellPointer, index));
        }

        return offset;
    }

    public ReadOnlySpan<byte> Key(int index)
    {
        int offset = CellOffset(index);
        if (IsLeaf)
        {
            // Leaf cell layout: varint key length, varint total value length, key bytes, local
            // value bytes, then a 4-byte overflow page number when the value spills.
            offset += Varint.ReadInt32(_data[offset..], out int keyLength);
            offset += Varint.ReadInt32(_data[offset..], out _);
            return Slice(offset, keyLength);
        }

        // Interior cell layout: 4-byte child page number, varint separator length, separator
        // bytes.
        offset += 4;
        offset += Varint.ReadInt32(_data[offset..], out int separatorLength);
        return Slice(offset, separatorLength);
    }

    public LeafCell Leaf(int index)
    {
        int start = CellOffset(index);
        int offset = start;
        // Unlike Key, this keeps the cell start and both decoded lengths, so LocalValue and
        // OverflowPage can find the value without parsing the cell again.
        offset += Varint.ReadInt32(_data[offset..], out int keyLength);
        offset += Varint.ReadInt32(_data[offset..], out int valueLength);
        return new LeafCell(start, offset, keyLength, valueLength);
    }

    public ReadOnlySpan<byte> LeafKey(LeafCell cell)
    {
        return Slice(cell.KeyOffset, cell.KeyLength);
    }

    public ReadOnlySpan<byte> LocalValue(LeafCell cell, BTreeLayout layout)
    {
        // Only the part stored in the page is returned; BTreeLayout works out from the key and
        // value lengths how much stays local.
        return Slice(cell.KeyOffset + cell.KeyLength, layout.LocalValueLength(cell.KeyLength, cell.ValueLength));
    }

    public uint OverflowPage(LeafCell cell, BTreeLayout layout)
    {
        int local = layout.LocalValueLength(cell.KeyLength, cell.ValueLength);
        // A local part shorter than the full value means the rest is in an overflow chain whose
        // first page number follows the local bytes; 0 means there is no overflow.
        if (local != cell.ValueLength)
        {
            return BinaryPrimitives.ReadUInt32LittleEndian(Slice(cell.KeyOffset + cell.KeyLength + local, 4));
        }

        return 0;
    }

    public uint Child(int index)
    {
        // Index Count addresses the rightmost child, which is kept in the header's Right field
        // rather than in a cell; n separators give n + 1 children.
        if (index != Count)
        {
            return BinaryPrimitives.ReadUInt32LittleEndian(_data[CellOffset(index)..]);
        }

        return Right;
    }

    public void SetChild(int index, uint page)
    {
        if (index == Count)
        {
            Right = page;
            return;
        }

        BinaryPrimitives.WriteUInt32LittleEndian(_data[CellOffset(index)..], page);
    }

    public int CellSize(int index, BTreeLayout layout)
    {
        int offset = CellOffset(index);
        if (IsLeaf)
        {
            int size = Varint.ReadInt32(_data[offset..], out int keyLength);
            size += Varint.ReadInt32(_data[(offset + size)..], out int valueLength);
            int local = layout.LocalValueLength(keyLength, valueLength);
            // The trailing 4 bytes are the overflow page number, present only when part of the
            // value is stored off-page.
            size += keyLength + local + (local < valueLength ? 4 : 0);
            return CheckSize(offset, size);
        }

        // An interior cell's size is 4 child bytes plus the separator-length varint plus the
        // separator itself.
        int headerLength = 4 + Varint.ReadInt32(_data[(offset + 4)..], out int separatorLength);
        return CheckSize(offset, headerLength + separatorLength);
    }

    public ReadOnlySpan<byte> Cell(int index, BTreeLayout layout)
    {
        return Slice(CellOffset(index), CellSize(index, layout));
    }

    /// <summary>
    /// Binary search over the sorted keys: it returns the index of an equal key with found set,
    /// otherwise the first index whose key is greater, which is the insert position. Example: keys
    /// [10, 20, 30] and key 25 give 2 with found false.
    /// </summary>
    public int LowerBound(ReadOnlySpan<byte> key, out bool found)
    {
        int lo = 0;
        int hi = Count;
        while (lo < hi)
        {
            int mid = (lo + hi) >>> 1;
            int cmp = Key(mid).SequenceCompareTo(key);
            if (cmp < 0)
            {
                lo = mid + 1;
            }
            else if (cmp > 0)
            {
                hi = mid;
            }
            else
            {
                found = true;
                return mid;
            }
        }

        found = false;
        return lo;
    }

    /// <summary>
    /// Returns the index of the first separator strictly greater than the key, so a key equal to a
    /// separator goes to the child right of it. Example: separators [10, 20] and key 20 give 2,
    /// which Child maps to Right; key 15 gives 1.
    /// </summary>
    public int ChildIndexFor(ReadOnlySpan<byte> key)
    {
        int lo = 0;
        int hi = Count;
        while (lo < hi)
        {
            int mid = (lo + hi) >>> 1;
            if (Key(mid).SequenceCompareTo(key) <= 0)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }

        return lo;
    }

    public bool TryInsertCell(int index, ReadOnlySpan<byte> cell, BTreeLayout layout)
    {
        // The two extra bytes are for the cell's pointer slot.
        int needed = cell.Length + 2;
        if (FreeBytes < needed)
        {
            return false;
        }

        // FreeBytes counts fragmented holes, so there can be enough space in total but too small a
        // contiguous gap; packing the cells first merges the holes into that gap.
        if (ContentStart - PointerArrayEnd < needed)
        {
            Defragment(layout);
        }

        int count = Count;
        // A new cell goes just below the current lowest cell; key order is carried only by the
        // pointer array, not by where cells sit.
        int cellOffset = ContentStart - cell.Length;
        cell.CopyTo(_data[cellOffset..]);
        ContentStart = cellOffset;

        int pointers = _header + HeaderSize;
        int slot = pointers + index * 2;
        int end = pointers + count * 2;
        // Pointers from index onward move up one slot to open it; index must be in 0..Count, and
        // Count appends.
        _data[slot..end].CopyTo(_data[(slot + 2)..]);
        BinaryPrimitives.WriteUInt16LittleEndian(_data[slot..], (ushort)cellOffset);
        Count = count + 1;
        return true;
    }

    public void RemoveCell(int index, BTreeLayout layout)
    {
        // Size and offset are read before the pointers shift, because afterwards CellOffset(index)
        // would name the next cell.
        int size = CellSize(index, layout);
        int offset = CellOffset(index);
        int count = Count;

        int pointers = _header + HeaderSize;
        int slot = pointers + index * 2;
        int end = pointers + count * 2;
        _data[(slot + 2)..end].CopyTo(_data[slot..]);
        Count = count - 1;

        // An emptied node gets back its whole content area, fragments included.
        if (Count == 0)
        {
            ContentStart = _data.Length;
            Fragmented = 0;
            return;
        }

        // If the removed cell was the lowest, moving ContentStart returns its bytes to the gap;
        // otherwise they become a hole counted in Fragmented until Defragment runs.
        if (offset == ContentStart)
        {
            ContentStart = offset + size;
            return;
        }

        Fragmented += size;
    }

    /// <summary>Packs all cells against the end of the page, dropping fragmented space.</summary>
    public void Defragment(BTreeLayout layout)
    {
        int count = Count;
        int contentLength = _data.Length - ContentStart;
        // Cells go to a scratch buffer first because their packed positions can overlap bytes of
        // cells not yet read.
        byte[] scratch = ArrayPool<byte>.Shared.Rent(Math.Max(contentLength, 1));
        try
        {
            int pageEnd = _data.Length;
            int scratchEnd = contentLength;
            // Up to 512 offsets (1 KB) are kept on the stack; larger counts use a heap array.
            Span<ushort> offsets = count <= 512 ? stackalloc ushort[count] : new ushort[count];
            for (int i = 0; i < count; i++)
            {
                ReadOnlySpan<byte> cell = Cell(i, layout);
                // The cells together must fit in the old content area; running out of room means
                // cells overlap or a size is wrong.
                if (cell.Length > scratchEnd)
                {
                    throw Corrupt("celdas superpuestas");
                }

                // Cells are laid out from the end of scratch in pointer order, so cell 0 ends at
                // the page end and each following cell sits just below the one before; the offsets
                // mirror those final page positions.
                scratchEnd -= cell.Length;
                cell.CopyTo(scratch.AsSpan(scratchEnd));
                pageEnd -= cell.Length;
                offsets[i] = (ushort)pageEnd;
            }

            int packedLength = contentLength - scratchEnd;
            // The packed block fills the tail of the page; its length is contentLength minus the
            // holes that were dropped.
            scratch.AsSpan(scratchEnd, packedLength).CopyTo(_data[(_data.Length - packedLength)..]);
            for (int i = 0; i < count; i++)
            {
                BinaryPrimitives.WriteUInt16LittleEndian(_data[(_header + HeaderSize + i * 2)..], offsets[i]);
            }

            ContentStart = _data.Length - packedLength;
            Fragmented = 0;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(scratch);
        }
    }

    private ReadOnlySpan<byte> Slice(int offset, int length)
    {
        // Every cell read passes this bounds check, so a corrupt length raises a corruption error
        // naming the page.
        if (length < 0 || offset + length > _data.Length)
        {
            throw Corrupt(EngineMessages.DetailCellOutOfPage);
        }

        return _data.Slice(offset, length);
    }

    private int CheckSize(int offset, int size)
    {
        if (offset + size > _data.Length)
        {
            throw Corrupt(EngineMessages.DetailCellOutOfPage);
        }

        return size;
    }

    private EngineException Corrupt(string detail)
    {
        // Errors carry the page number so the damaged page can be found.
        return EngineException.Corrupt(EngineMessages.BTreeCorrupt, Number, detail);
    }
}
