/*
 * Writes a header with 4096-byte pages, seven pages and a fixed UTC creation time, then checks
 * that reading the bytes back gives the same three values.
 */
using TalleLin.Storage;
using Xunit;

namespace TalleLin.Tests;

public class FileHeaderTests
{
    [Fact]
    public void HeaderWrittenIsReadBack()
    {
        var header = FileHeader.CreateNew(4096, new DateTime(2026, 1, 2, 0, 0, 0, DateTimeKind.Utc));
        header.TotalPages = 7;
        var bytes = new byte[FileHeader.Size];
        header.Write(bytes);

        var read = FileHeader.Read(bytes);

        Assert.Equal(4096, read.PageSize);
        Assert.Equal(7u, read.TotalPages);
        Assert.Equal(header.CreatedUtcTicks, read.CreatedUtcTicks);
    }
}
