/*
 * Lists printers and prints a page range of an open PDF, with the work split by platform. On
 * Windows, printer names come from System.Drawing, and each page is rendered through
 * PdfiumDocument into a bitmap that is drawn on the print page, scaled to fit and centred. On
 * other systems the names are read from `lpstat`, and the whole PDF is written to a temporary file
 * and handed to `lp` with the page range and copy count. PrintAsync normalises the request before
 * choosing either path, so both receive a 1-based, inclusive range and a copy count of at least
 * one.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace TalleLin.Studio.Services;

/// <summary>
/// FromPage and ToPage are 1-based and inclusive; a null Printer leaves the choice to the
/// platform's default.
/// </summary>
public sealed record PdfPrintRequest(
    string? Printer,
    int Copies,
    int FromPage,
    int ToPage
);

public static class PdfPrinting
{
    /// <summary>
    /// Any of the listed failures, including a missing `lpstat` (which Process.Start reports as
    /// Win32Exception), yields an empty list and no default rather than an exception.
    /// </summary>
    public static (IReadOnlyList<string> Printers, string? Default) ListPrinters()
    {
        try
        {
            return OperatingSystem.IsWindows()
                ? WindowsPrinters()
                : CupsPrinters();
        }
        catch (Exception ex)
            when (ex
                    is InvalidOperationException
                        or Win32Exception
                        or IOException
                        or ExternalException
            )
        {
            return ([], null);
        }
    }

    public static Task PrintAsync(
        PdfiumDocument document,
        PdfPrintRequest request,
        CancellationToken cancellationToken = default
    )
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(request);

        // For example, with 10 pages, From 0 and To 50 become 1 to 10, and To 3 with From 5
        // becomes 5 to 5. A document with no pages makes Math.Clamp throw, because its minimum
        // then exceeds its maximum.
        var from = Math.Clamp(request.FromPage, 1, document.PageCount);
        var to = Math.Clamp(request.ToPage, from, document.PageCount);
        var copies = Math.Max(1, request.Copies);
        return OperatingSystem.IsWindows()
            ? PrintWindowsAsync(
                document,
                request.Printer,
                copies,
                from,
                to,
                cancellationToken
            )
            : PrintCupsAsync(
                document,
                request.Printer,
                copies,
                from,
                to,
                cancellationToken
            );
    }

    /// <summary>
    /// The token only stops the work from starting; once PrintWindows runs, it goes to completion.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static Task PrintWindowsAsync(
        PdfiumDocument document,
        string? printer,
        int copies,
        int from,
        int to,
        CancellationToken cancellationToken
    ) =>
        Task.Run(
            () => PrintWindows(document, printer, copies, from, to),
            cancellationToken
        );

    [SupportedOSPlatform("windows")]
    private static (IReadOnlyList<string>, string?) WindowsPrinters()
    {
        var printers = new List<string>();
        foreach (string printer in PrinterSettings.InstalledPrinters)
        {
            printers.Add(printer);
        }

        // A fresh PrinterSettings points at the system default printer; if that is invalid, the
        // first installed printer stands in.
        var settings = new PrinterSettings();
        return (
            printers,
            settings.IsValid ? settings.PrinterName : printers.FirstOrDefault()
        );
    }

    [SupportedOSPlatform("windows")]
    private static void PrintWindows(
        PdfiumDocument document,
        string? printer,
        int copies,
        int from,
        int to
    )
    {
        using var printing = new PrintDocument
        {
            DocumentName = "TalleLin",
            OriginAtMargins = false,
        };
        printing.PrinterSettings.PrinterName = printer;
        // The Copies property is a short, so larger requests are capped, e.g. 40000 becomes 32767.
        printing.PrinterSettings.Copies = (short)Math.Min(copies, short.MaxValue);
        if (!printing.PrinterSettings.IsValid)
        {
            throw new InvalidOperationException(printer);
        }

        // Zero-based index of the next page to print; the PrintPage handler advances it once per
        // page.
        var next = from - 1;
        printing.PrintPage += (_, e) =>
        {
            var graphics = e.Graphics!;
            var (widthPoints, heightPoints) = document.PageSize(next);
            var area = e.PageSettings.Bounds;
            // Converts points to the hundredths of an inch used by Bounds, e.g. 595 pt becomes
            // 826.4; the smaller of the two ratios fits the whole page on the paper while keeping
            // its aspect ratio.
            var width100Inch = widthPoints / 72d * 100d;
            var height100Inch = heightPoints / 72d * 100d;
            var scale = Math.Min(
                area.Width / width100Inch,
                area.Height / height100Inch
            );
            var width = width100Inch * scale;
            var height = height100Inch * scale;
            // Centres the image on the sheet, then shifts it by the hard margins, because with
            // OriginAtMargins false the drawing origin sits at the corner of the printable area
            // rather than at the paper edge.
            var x = (area.Width - width) / 2d - e.PageSettings.HardMarginX;
            var y = (area.Height - height) / 2d - e.PageSettings.HardMarginY;
            // Raster resolution is held between 150 and 300 dpi, e.g. a 600 dpi printer gives 300,
            // so an 826.4-wide page becomes round(8.264 x 300) = 2479 pixels.
            var dpi = Math.Min(300, Math.Max(150, e.PageSettings.PrinterResolution.X));
            var pixelWidth = (int)Math.Round(width / 100d * dpi);
            var pixelHeight = (int)Math.Round(height / 100d * dpi);
            using var bitmap = new Bitmap(
                pixelWidth,
                pixelHeight,
                PixelFormat.Format32bppArgb
            );
            // Format32bppArgb is stored as B, G, R, A bytes, which matches PDFium's BGRA layout,
            // so PDFium can render straight into the locked pixels.
            var locked = bitmap.LockBits(
                new Rectangle(0, 0, pixelWidth, pixelHeight),
                ImageLockMode.WriteOnly,
                PixelFormat.Format32bppArgb
            );
            try
            {
                document.Render(
                    next,
                    locked.Scan0,
                    pixelWidth,
                    pixelHeight,
                    locked.Stride,
                    forPrinting: true
                );
            }
            finally
            {
                bitmap.UnlockBits(locked);
            }

            // For printers the Display unit is 1/100 inch, the same unit as x, y, width and
            // height.
            graphics.PageUnit = GraphicsUnit.Display;
            graphics.DrawImage(
                bitmap,
                (float)x,
                (float)y,
                (float)width,
                (float)height
            );
            next++;
            // Printing stops once the index reaches `to`; for pages 2 to 4, the indexes 1, 2 and 3
            // print, and then 4 < 4 is false.
            e.HasMorePages = next < to;
        };
        printing.Print();
    }

    private static (IReadOnlyList<string>, string?) CupsPrinters()
    {
        var printers = new List<string>();
        // Each non-empty, trimmed output line is taken as one destination name.
        foreach (
            var line in Run("lpstat", "-e")
                .Split(
                    '\n',
                    StringSplitOptions.RemoveEmptyEntries
                        | StringSplitOptions.TrimEntries
                )
        )
        {
            printers.Add(line);
        }

        var defaultPrinter = Run("lpstat", "-d");
        // The default name is the text after the last colon; output with no colon, or nothing
        // after it, falls back to the first listed printer.
        var marker = defaultPrinter.LastIndexOf(':');
        var value = marker >= 0 ? defaultPrinter[(marker + 1)..].Trim() : null;
        return (
            printers,
            string.IsNullOrEmpty(value) ? printers.FirstOrDefault() : value
        );
    }

    private static async Task PrintCupsAsync(
        PdfiumDocument document,
        string? printer,
        int copies,
        int from,
        int to,
        CancellationToken cancellationToken
    )
    {
        // A random file name in the temp folder keeps concurrent print jobs from overwriting each
        // other.
        var path = Path.Combine(
            Path.GetTempPath(),
            $"tallelin-print-{Guid.NewGuid():N}.pdf"
        );
        await File.WriteAllBytesAsync(
            path,
            document.Content.ToArray(),
            cancellationToken
        ).ConfigureAwait(false);
        try
        {
            var start = new ProcessStartInfo("lp")
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            // Without -d, `lp` sends the job to the system default destination.
            if (printer is not null)
            {
                start.ArgumentList.Add("-d");
                start.ArgumentList.Add(printer);
            }

            start.ArgumentList.Add("-n");
            start.ArgumentList.Add(copies.ToString(CultureInfo.InvariantCulture));
            start.ArgumentList.Add("-P");
            // Sends the range in invariant form, e.g. 2-4. ArgumentList passes each item as its
            // own argument, so a printer name or path containing spaces stays intact.
            start.ArgumentList.Add(string.Create(
                CultureInfo.InvariantCulture,
                $"{from}-{to}"
            ));
            start.ArgumentList.Add(path);
            using var process = Process.Start(start)
                ?? throw new InvalidOperationException("lp");
            var error = await process.StandardError.ReadToEndAsync(
                cancellationToken
            ).ConfigureAwait(false);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            // A non-zero exit is reported using the trimmed standard error text of `lp`.
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException(error.Trim());
            }
        }
        finally
        {
            // The temporary copy is removed whether `lp` succeeds, fails or is cancelled.
            File.Delete(path);
        }
    }

    /// <summary>
    /// Returns only standard output, read to its end before waiting for exit; the exit code and
    /// standard error are not examined.
    /// </summary>
    private static string Run(string file, string arguments)
    {
        var start = new ProcessStartInfo(file, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        using var process = Process.Start(start)
            ?? throw new InvalidOperationException(file);
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }
}
