/*
 * Checks the PDF export of a result and the chart data built from the same result. It renders the
 * page through PdfiumDocument to see that something was drawn.
 */
using System.Runtime.InteropServices;
using TalleLin.Studio.Services;
using Xunit;

namespace TalleLin.Studio.Tests;

public class PdfTests
{
    [Fact]
    public void WideResultPrintsLandscapeAndChartsByDate()
    {
        var result = new ResultSet(["day", "amount", "a", "b", "c"], ["DATE", "DECIMAL(10,2)", "TEXT", "TEXT", "TEXT"]);
        var wide = new string('w', 40);
        result.Rows.Add([new DateOnly(2024, 2, 1), 7m, wide, wide, wide]);
        result.Rows.Add([new DateOnly(2024, 1, 1), 10.5m, wide, wide, null!]);

        using var pdf = PdfiumDocument.Load(PdfExports.Result("Sales", result));
        var chart = ChartData.Build(ChartKind.Line, result, [0, 1], 0, [1]);

        Assert.Equal(1, pdf.PageCount);
        // Five columns, three of them 40 characters wide, make the page landscape A4: 842 by 595
        // points.
        Assert.Equal((842, 595), Rounded(pdf.PageSize(0)));
        Assert.True(HasInk(pdf));
        Assert.Equal(ChartAxisKind.Date, chart.XKind);
        // The February row was added first, yet the series runs January then February, because a
        // Date axis orders points by date.
        Assert.Equal(new[] { 10.5, 7 }, chart.Series.Single().Values);
        Assert.Equal(ChartAxisKind.Category, ChartData.Build(ChartKind.Line, result, [0, 1], 2, [1]).XKind);
        Assert.NotNull(ChartData.Build(ChartKind.Scatter, result, [0, 1], 2, [1]).Error);
    }

    private static (int, int) Rounded((double Width, double Height) size) => ((int)Math.Round(size.Width), (int)Math.Round(size.Height));

    /// <summary>Renders the first page at 72 dpi and looks for a pixel that is not white.</summary>
    private static bool HasInk(PdfiumDocument pdf)
    {
        var (width, height) = Rounded(pdf.PageSize(0));
        // Pinned so the address handed to native rendering stays valid. Each pixel takes 4 bytes,
        // hence the stride of width * 4.
        var pixels = GC.AllocateArray<byte>(width * height * 4, pinned: true);
        pdf.Render(0, Marshal.UnsafeAddrOfPinnedArrayElement(pixels, 0), width, height, width * 4);
        return pixels.Any(b => b != 0xFF);
    }
}
