/*
 * Turns a column value into a byte key whose equality matches the column's own equality, for use
 * in hash tables. Write puts a one-byte type tag first and lets a KeyEncoder fill the rest of the
 * destination, returning the total length. Text is first reduced to its collation sort key in a
 * pooled buffer. MaxSize gives a per-value size estimate chosen by type. Each column's
 * normalization and collation reach the encoder through HashKeyColumn.
 */
using TalleLin.BTree;
using TalleLin.Collations;
using TalleLin.Records;

namespace TalleLin.Execution;

/// <summary>
/// A non-lossy byte key for a hash table.
/// <para>
/// The key is a byte encoding of the value <b>under this column's own equality</b>: a number is
/// written as a decimal, or as a real key when the column's normalization asks for it; a text value
/// under the column's collation is replaced by <b>its sort key</b>, so two strings that compare
/// equal hash equal and hashing stays consistent with the predicate; and a value of another type —
/// a date, a boolean, a guid, a blob — keeps its plain, exact form. Every key starts with a tag byte.
/// </para>
/// </summary>
internal static partial class HashKey
{
    // A distinct leading byte per TYPE makes the key type-correct on its own, independent of any
    // cross-type coercion having happened upstream.
    private const byte TagNull = 0x00;
    private const byte TagNumber = 0x01;
    private const byte TagReal = 0x02;
    private const byte TagOther = 0x03;

    /// <summary>
    /// Encodes one column's value as a key, using the <b>column's own</b> equality.
    /// </summary>
    public static byte[] Encode(in DravonixValue value, HashKeyColumn column)
        => Encode(new ReadOnlySpan<DravonixValue>(in value), new ReadOnlySpan<HashKeyColumn>(in column));

    /// <summary>
    /// Encodes several columns' values as one key, each under its own column's equality. Every part
    /// starts with its tag and the encoder's forms are self-delimiting, so the parts cannot run into
    /// each other.
    /// </summary>
    public static byte[] Encode(ReadOnlySpan<DravonixValue> values, ReadOnlySpan<HashKeyColumn> columns)
    {
        var size = 0;
        for (var i = 0; i < values.Length; i++)
            size += 1 + MaxSize(values[i], columns[i].Collation);
        Span<byte> buffer = size <= 256 ? stackalloc byte[size] : new byte[size];
        var length = 0;
        for (var i = 0; i < values.Length; i++)
            length += Write(values[i], columns[i], buffer[length..]);
        return buffer[..length].ToArray();
    }

    /// <summary>
    /// Text is sized by its collation's sort-key bound rather than its UTF-8 length, because the
    /// sort key is what Write encodes; a null adds no encoder bytes at all.
    /// </summary>
    private static int MaxSize(in DravonixValue value, CollationKind collation) => value.Type switch
    {
        DravonixType.Null => 0,
        DravonixType.Text => KeyEncoder.MaxBytesLength(Collation.MaxSortKeyLength(collation, value.Utf8Length)),
        DravonixType.Blob => KeyEncoder.MaxBytesLength(value.AsBlob().Length),
        _ => 36,
    };

    /// <summary>
    /// The tag goes to destination[0] and the encoder writes from destination[1] on, so the result
    /// counts both; a null is the tag alone and returns 1.
    /// </summary>
    private static int Write(in DravonixValue value, HashKeyColumn column, Span<byte> destination)
    {
        if (value.IsNull)
        {
            destination[0] = TagNull;
            return 1;
        }

        var encoder = new KeyEncoder(destination[1..]);
        switch (value.Type)
        {
            case DravonixType.Integer or DravonixType.Decimal when column.Normalization is KeyNormalization.Exact:
                destination[0] = TagNumber;
                encoder.WriteDecimal(value.Type is DravonixType.Integer ? value.AsInt64() : value.AsDecimal());
                break;
            case DravonixType.Integer or DravonixType.Decimal or DravonixType.Real:
                destination[0] = TagReal;
                encoder.WriteDouble(ExecutionMath.ToDoubleKey(in value));
                break;
            case DravonixType.Text:
                // The sort key, not the source: values the collation calls equal get equal keys.
                destination[0] = TagOther;
                var source = ValueOps.Utf8(in value);
                // The pool may hand back a larger array; only the prefix length WriteSortKey
                // reports is encoded, and the buffer is returned even if encoding throws.
                var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(
                    Collation.MaxSortKeyLength(column.Collation, source.Length));
                try
                {
                    encoder.WriteText(buffer.AsSpan(0, Collation.WriteSortKey(column.Collation, source, buffer)));
                }
                finally
                {
                    System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
                }

                break;
            case DravonixType.DateTime or DravonixType.Date:
                // Type-tag + plain encoding: type-correct and non-lossy. Keys are opaque; they only
                // need to be equal exactly when the values are, and never to be ordered numerically.
                destination[0] = TagOther;
                // A Date is written as the ticks of its midnight and a DateTime as its raw Int64,
                // both under TagOther.
                encoder.WriteInt64(value.Type == DravonixType.Date
                    ? value.AsDate().ToDateTime(TimeOnly.MinValue).Ticks
                    : value.RawInt64);
                break;
            default:
                // The tag adds the type's enum value to TagOther, so a blob, a boolean and a guid
                // carry tags that differ by type even when their payload bytes match.
                destination[0] = (byte)(TagOther + (byte)value.Type);
                WriteOther(ref encoder, in value);
                break;
        }

        return 1 + encoder.Length;
    }

    private static void WriteOther(ref KeyEncoder encoder, in DravonixValue value)
    {
        switch (value.Type)
        {
            case DravonixType.Blob:
                encoder.WriteBlob(value.AsBlob());
                break;

            case DravonixType.Boolean:
                encoder.WriteBoolean(value.AsBoolean());
                break;

            case DravonixType.Guid:
                encoder.WriteGuid(value.AsGuid());
                break;

            default:
                // Any remaining type is keyed by its raw 64-bit payload.
                encoder.WriteInt64(value.RawInt64);
                break;
        }
    }
}

/// <summary>One hashed column's normalization and collation.</summary>
internal readonly record struct HashKeyColumn(KeyNormalization Normalization, CollationKind Collation);
