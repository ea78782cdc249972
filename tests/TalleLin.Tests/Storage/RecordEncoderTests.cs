/*
 * Encodes one row holding a value of every kind listed, then checks that RecordReader gives back
 * as many columns and an equal value in each.
 */
using TalleLin.Records;
using Xunit;

namespace TalleLin.Tests;

public class RecordEncoderTests
{
    [Fact]
    public void EncodedRow_ReadsBackEveryTypeExactly()
    {
        // Edge values include long.MaxValue, a negative integer, -0.5, a decimal with trailing
        // zeros, non-ASCII text and a fresh random Guid, so that last value differs from run to
        // run.
        DravonixValue[] row =
        [
            DravonixValue.Null, DravonixValue.FromInt64(-300), DravonixValue.FromInt64(long.MaxValue),
            DravonixValue.FromDouble(-0.5), DravonixValue.FromDecimal(100.00m), DravonixValue.FromText("ñandú"),
            DravonixValue.FromBlob([1, 2, 3]), DravonixValue.FromBoolean(true),
            DravonixValue.FromDateTime(new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc)),
            DravonixValue.FromDate(new DateOnly(2026, 5, 9)), DravonixValue.FromGuid(Guid.NewGuid()),
        ];
        var record = RecordEncoder.Encode(row);

        // The reader also rejects a record whose size does not match its descriptors.
        var reader = new RecordReader(record, new RecordColumn[row.Length]);
        Assert.Equal(row.Length, reader.ColumnCount);
        for (var i = 0; i < row.Length; i++)
            Assert.Equal(row[i], reader.GetValue(i));
    }
}
