/*
 * Converts between row values and an index's ordered byte keys. ForRow and Prefix gather a row's
 * indexed values, either by column ordinal or by evaluating index expressions. They encode the
 * column parts and append the rowid, which RowIdOf recovers from the last 8 bytes. Read and Skip
 * walk a key part by part with a KeyDecoder and must consume exactly the bytes each part occupies,
 * in column order. PrepareSeek adapts a search value to the column's type before a seek key is
 * built. IsRecoverable tells a caller whether Read can stand in for fetching the row.
 */
using TalleLin.BTree;
using TalleLin.Catalog;
using TalleLin.Collations;
using TalleLin.Engine;
using TalleLin.Records;
using TalleLin.Resources;

namespace TalleLin.Execution;

/// <summary>
/// Builds and reads the byte form of an index key (<see cref="KeyEncoder"/>). Each column is
/// written in its own direction, inverted for a DESC column, then the row's 8-byte rowid is
/// appended so equal column values still sort apart.
/// </summary>
internal static partial class IndexKeys
{
    /// <summary>The encoded key of one row's index, part by part.</summary>
    public static byte[] ForRow(Dml.IndexTarget target, DravonixValue[] row, long rowId, ExecutionContext context)
    {
        // Without index expressions the key comes straight from the row's columns; otherwise
        // target.Values evaluates them against this row and context, and those values are encoded
        // in index-column order.
        if (target.Expressions is null)
            return ForRow(target.Index, target.Ordinals, row, rowId);
        var values = target.Values(row, context);
        return WithRowId(Prefix(target.Index.Columns, values), rowId);
    }

    /// <summary>The encoded column parts of one row's index key, picked from the row by ordinal.</summary>
    public static byte[] Prefix(IndexInfo index, ReadOnlySpan<int> ordinals, ReadOnlySpan<DravonixValue> row)
    {
        // ordinals[i] is the row position of the index's i-th column, so the gathered values
        // follow index order, not table order.
        var values = new DravonixValue[ordinals.Length];
        for (var i = 0; i < ordinals.Length; i++)
            values[i] = row[ordinals[i]];
        return Prefix(index.Columns, values);
    }

    /// <summary>The key of one row of a plain index: its column parts, then the 8-byte rowid.</summary>
    public static byte[] ForRow(IndexInfo index, int[] ordinals, DravonixValue[] row, long rowId)
        => WithRowId(Prefix(index, ordinals, row), rowId);

    /// <summary>
    /// The column parts followed by eight bytes holding the rowid, the same layout RowIdOf reads
    /// back from key[^8..].
    /// </summary>
    private static byte[] WithRowId(byte[] prefix, long rowId)
    {
        var key = new byte[prefix.Length + KeyEncoder.RowIdLength];
        prefix.CopyTo(key, 0);
        KeyEncoder.EncodeRowId(rowId, key.AsSpan(prefix.Length));
        return key;
    }

    /// <summary>
    /// Encodes the first values.Length columns of an index, without a rowid: a seek prefix, or a
    /// unique key's value part.
    /// </summary>
    public static byte[] Prefix(IReadOnlyList<IndexColumn> columns, ReadOnlySpan<DravonixValue> values)
    {
        var size = 0;
        for (var i = 0; i < values.Length; i++)
            size += MaxSize(values[i], columns[i].Collation);
        var encoder = new KeyEncoder(new byte[size]);
        for (var i = 0; i < values.Length; i++)
            Write(ref encoder, values[i], columns[i]);
        return encoder.Written.ToArray();
    }

    /// <summary>
    /// Converts a seek value to the index column's type and says how the seek can use it: exactly,
    /// not at all, unbounded, or not as a seek (fallback). A bound that does not convert exactly is
    /// widened outward, so the scan is a <b>safe superset</b> that the filter re-tests.
    /// </summary>
    public static SeekValue PrepareSeek(
        in DravonixValue value, DravonixType columnType, SeekRole role, out DravonixValue converted, ref bool inclusive)
    {
        // converted starts as the input, so every path that returns without converting still
        // leaves a defined value; inclusive is changed only where a bound gets rounded.
        converted = value;
        if (value.IsNull)
            return SeekValue.NoMatch; // an equality against NULL is UNKNOWN, the filter is empty
        if (value.Type == columnType)
            return SeekValue.Exact;

        switch (columnType)
        {
            case DravonixType.Integer when value.Type is DravonixType.Real or DravonixType.Decimal:
            {
                // An INTEGER key orders by its integer value, so a real seek value either converts
                // EXACTLY (it holds a whole number) or is rounded outward against the bound — a safe
                // superset either way.
                var real = value.Type is DravonixType.Real ? value.AsDouble() : (double)value.AsDecimal();
                if (double.IsNaN(real))
                    return SeekValue.NoMatch; // a NaN bound matches nothing

                // Exact: a decimal, by its DECIMAL VALUE — never through a double, which rounds
                // 9223372036854775807.5 up to exactly 2^63.
                if (value.Type is DravonixType.Decimal && value.AsDecimal() is var whole
                    && whole == decimal.Truncate(whole)
                    && whole >= long.MinValue && whole <= long.MaxValue)
                {
                    // For example, a DECIMAL 42.00 equals its truncation and becomes the INTEGER
                    // 42, with inclusive left as the caller set it.
                    converted = DravonixValue.FromInt64((long)whole);
                    return SeekValue.Exact;
                }

                // The upper test is strict because that double is exactly 2^63, one past
                // long.MaxValue, which the cast to long cannot hold; long.MinValue is exactly
                // representable as a double, so the lower test can include it.
                if (value.Type is not DravonixType.Decimal
                    && real == Math.Truncate(real) && real is >= (double)long.MinValue and < 9.223372036854776e18)
                {
                    converted = DravonixValue.FromInt64((long)real);
                    return SeekValue.Exact;
                }

                if (role is SeekRole.Equal) // an equality on a non-whole value matches nothing
                    return SeekValue.NoMatch;

                // Round OUTWARD: the bound moves to the whole number outside it, so no row that
                // satisfies the comparison falls out of the range. A bound beyond INT64 decides the
                // range on its own.
                var outward = role is SeekRole.Lower ? Math.Ceiling(real) : Math.Floor(real);
                // Past the top of INT64 a lower bound has no integer at or above it, so nothing
                // matches, and an upper bound excludes nothing; below the bottom the two roles
                // swap outcomes.
                if (outward >= 9.223372036854776e18)
                    return role is SeekRole.Lower ? SeekValue.NoMatch : SeekValue.Unbounded;
                if (outward < long.MinValue)
                    return role is SeekRole.Lower ? SeekValue.Unbounded : SeekValue.NoMatch;
                // For example, c > 3.5 as a Lower bound rounds up to 4 and c < 3.5 as an Upper
                // bound rounds down to 3; each is then inclusive, so c >= 4 and c <= 3 select the
                // same integers as the originals.
                converted = DravonixValue.FromInt64((long)outward);
                inclusive = true; // the rounded bound is itself a whole number, so it is included
                return SeekValue.Exact;
            }

            case DravonixType.Decimal when value.Type is DravonixType.Integer:
                converted = DravonixValue.FromDecimal(value.AsInt64()); // exact
                return SeekValue.Exact;

            case DravonixType.Decimal when value.Type is DravonixType.Real:
            {
                var real = value.AsDouble();
                // Round to the nearest decimal: the double already carries representation error, so
                // the converted value is close rather than exact.
                if (!double.IsFinite(real) || real > (double)decimal.MaxValue || real < (double)decimal.MinValue)
                    return SeekValue.Fallback; // no sound bound, fall back to a scan
                var rounded = (decimal)real;
                if (role is not SeekRole.Equal)
                {
                    // The rounding can land on either side of the bound, so a range bound steps one
                    // unit of its last place outward and is included, keeping the scan a superset.
                    var step = new decimal(1, 0, 0, false, (byte)((decimal.GetBits(rounded)[3] >> 16) & 0xFF));
                    rounded = role is SeekRole.Lower ? rounded - step : rounded + step;
                    inclusive = true;
                }
                converted = DravonixValue.FromDecimal(rounded);
                return SeekValue.Exact;
            }

            case DravonixType.Real when value.Type is DravonixType.Integer or DravonixType.Decimal:
                converted = DravonixValue.FromDouble(ValueOps.ToDouble(in value));
                return SeekValue.Exact;

            case DravonixType.DateTime when value.Type is DravonixType.Date:
                // A DATE bound sorts as midnight that day; the filter re-tests, so no row is lost.
                converted = DravonixValue.FromDateTime(value.AsDate().ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc));
                return SeekValue.Exact;
        }

        // Any other pairing, such as a text value against an integer column, is reported as
        // Fallback with converted still holding the original value.
        return SeekValue.Fallback; // no sound conversion to seek with
    }

    /// <summary>
    /// The conservative upper estimate of one indexed part's encoded bytes, for sizing an entry
    /// before it is written. Text uses its collation's sort-key bound: a decomposing collation's key
    /// can outweigh its source, so sizing the source would let a key encode past the maximum.
    /// </summary>
    public static int MaxSize(in DravonixValue value, CollationKind collation) => value.Type switch
    {
        DravonixType.Null => 1,
        DravonixType.Text => KeyEncoder.MaxBytesLength(Collation.MaxSortKeyLength(collation, value.Utf8Length)),
        DravonixType.Blob => KeyEncoder.MaxBytesLength(value.AsBlob().Length),
        DravonixType.Decimal => 1 + 18,
        _ => 1 + 16, // 8 bytes, or a 16-byte GUID
    };

    /// <summary>
    /// The value's own type picks the encoder method, and the column only supplies its direction
    /// and collation, so a value whose type differs from the column is encoded as its own type.
    /// </summary>
    public static void Write(ref KeyEncoder encoder, in DravonixValue value, IndexColumn column)
    {
        var descending = column.Descending;
        switch (value.Type)
        {
            case DravonixType.Null: encoder.WriteNull(descending); break;
            case DravonixType.Integer: encoder.WriteInt64(value.AsInt64(), descending); break;
            case DravonixType.Real: encoder.WriteDouble(value.AsDouble(), descending); break;
            case DravonixType.Decimal: encoder.WriteDecimal(value.AsDecimal(), descending); break;
            case DravonixType.Text:
                // The collation key, not the source: a tailored comparison orders by it. A
                // decomposing collation's key outweighs its source, hence the bound, and the buffer
                // is never empty.
                var source = ValueOps.Utf8(in value);
                var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(
                    Math.Max(1, Collation.MaxSortKeyLength(column.Collation, source.Length)));
                try
                {
                    encoder.WriteText(buffer.AsSpan(0,
                        Collation.WriteSortKey(column.Collation, source, buffer)), descending);
                }
                finally
                {
                    System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
                }

                break;
            case DravonixType.Blob: encoder.WriteBlob(value.AsBlob(), descending); break;
            case DravonixType.Boolean: encoder.WriteBoolean(value.AsBoolean(), descending); break;
            case DravonixType.DateTime: encoder.WriteDateTime(value.AsDateTime(), descending); break;
            case DravonixType.Date: encoder.WriteDate(value.AsDate(), descending); break;
            case DravonixType.Guid: encoder.WriteGuid(value.AsGuid(), descending); break;
            // Any type outside these cases throws, so no part is written for it.
            default: throw new InvalidOperationException(value.Type.ToString());
        }
    }

    /// <summary>
    /// Whether an indexed column's value can be recovered from its key bytes alone, so the row can
    /// be synthesized without fetching the heap row. Text is recoverable only under the binary
    /// collation (a tailored key is not the original text); a decimal only with a declared precision.
    /// </summary>
    public static bool IsRecoverable(ColumnInfo column, IndexColumn indexColumn) => column.Type.Type switch
    {
        DravonixType.Decimal => column.Type.Precision > 0,
        DravonixType.Text => indexColumn.Collation == CollationKind.Binary,
        _ => true,
    };

    /// <summary>Reads one indexed part as the column's type and advances past its terminator.</summary>
    public static DravonixValue Read(ref KeyDecoder decoder, ColumnInfo column, IndexColumn indexColumn)
    {
        var descending = indexColumn.Descending;
        // A NULL part is detected before the type is looked at, so a null of any column type reads
        // back as DravonixValue.Null.
        if (decoder.TryReadNull(descending))
            return DravonixValue.Null;

        // Read decodes by the column's declared type, whereas Write goes by the value's type. Text
        // comes back as the key bytes themselves taken as UTF-8, which equals the stored text only
        // under the binary collation, the case IsRecoverable allows.
        return column.Type.Type switch
        {
            DravonixType.Integer => DravonixValue.FromInt64(decoder.ReadInt64(descending)),
            DravonixType.Real => DravonixValue.FromDouble(decoder.ReadDouble(descending)),
            // Coerced to the column's declared precision and scale: the index stores the value's
            // trimmed exact decimal, and the declared shape must not drift with each stored value's
            // own digits. A NUMERIC(10,2) column reads back 9.70 as 9.70.
            DravonixType.Decimal => ValueCoercion.Coerce(
                DravonixValue.FromDecimal(decoder.ReadDecimal(descending)), column.Type, column.Name),
            DravonixType.Text => DravonixValue.FromUtf8(decoder.ReadBytes(descending)),
            DravonixType.Blob => DravonixValue.FromBlob(decoder.ReadBytes(descending)),
            DravonixType.Boolean => DravonixValue.FromBoolean(decoder.ReadBoolean(descending)),
            DravonixType.DateTime => DravonixValue.FromDateTime(decoder.ReadDateTime(descending)),
            DravonixType.Date => DravonixValue.FromDate(decoder.ReadDate(descending)),
            DravonixType.Guid => DravonixValue.FromGuid(decoder.ReadGuid(descending)),
            _ => throw new InvalidOperationException(column.Type.Type.ToString()),
        };
    }

    /// <summary>Skips one indexed part (an equality prefix), advancing past its terminator without materializing the value.</summary>
    public static void Skip(ref KeyDecoder decoder, ColumnInfo column, IndexColumn indexColumn)
    {
        var descending = indexColumn.Descending;
        if (decoder.TryReadNull(descending)) return;
        // For each type Read accepts, Skip calls the same decoder method, so Read and Skip leave
        // the decoder at the same position and can be mixed part by part.
        switch (column.Type.Type)
        {
            case DravonixType.Integer: decoder.ReadInt64(descending); break;
            case DravonixType.Real: decoder.ReadDouble(descending); break;
            case DravonixType.Decimal: decoder.ReadDecimal(descending); break;
            case DravonixType.Text:
            case DravonixType.Blob: decoder.ReadBytes(descending); break;
            case DravonixType.Boolean: decoder.ReadBoolean(descending); break;
            case DravonixType.DateTime: decoder.ReadDateTime(descending); break;
            case DravonixType.Date: decoder.ReadDate(descending); break;
            // Any type not listed above is consumed with ReadGuid.
            default: decoder.ReadGuid(descending); break;
        }
    }

    /// <summary>The rowid packed in the key's trailing 8 bytes.</summary>
    public static long RowIdOf(ReadOnlySpan<byte> key)
    {
        // A key shorter than the rowid suffix cannot hold one, so it is reported as a corrupt
        // record instead of being sliced.
        if (key.Length < KeyEncoder.RowIdLength)
            throw EngineException.Corrupt(
                EngineMessages.RecordCorrupt, EngineMessages.DetailIndexKeyShort);
        return KeyEncoder.DecodeRowId(key[^KeyEncoder.RowIdLength..]);
    }
}
