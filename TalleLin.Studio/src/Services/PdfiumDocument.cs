/*
 * Wraps one PDF loaded from memory in a PDFium document handle, reports per-page sizes in points
 * and rasterises single pages into caller-supplied BGRA buffers. The byte array stays pinned for
 * as long as the handle is open, and both are released together in Dispose. Every native call,
 * including one-time library start-up, runs under a single static lock, so PDFium is never entered
 * by two threads at once, even across different documents. Pages are opened and closed inside each
 * call, so no page handle outlives the method that opened it.
 */
using System.Runtime.InteropServices;

namespace TalleLin.Studio.Services;

public sealed class PdfiumDocument : IDisposable
{
    /// <summary>
    /// Guards all PDFium access and the one-time `_initialized` flag for every instance in the
    /// process.
    /// </summary>
    private static readonly Lock Gate = new();
    private static bool _initialized;
    private readonly byte[] _content;
    /// <summary>
    /// Keeps `_content` fixed at the address given to PDFium, because the loaded document reads
    /// from that memory until it is closed.
    /// </summary>
    private GCHandle _pin;
    private nint _document;

    private PdfiumDocument(
        byte[] content,
        nint document,
        GCHandle pin
    )
    {
        _content = content;
        _document = document;
        _pin = pin;
        // Read once here, so later range checks in LoadPage need no native call.
        PageCount = Native.FPDF_GetPageCount(document);
    }

    public int PageCount { get; }

    /// <summary>
    /// Exposes the original file bytes, so the CUPS path can write them to disk without re-reading
    /// the source.
    /// </summary>
    public ReadOnlySpan<byte> Content => _content;

    public static PdfiumDocument Open(string path) =>
        Load(File.ReadAllBytes(path));

    public static PdfiumDocument Load(byte[] content)
    {
        ArgumentNullException.ThrowIfNull(content);
        using (Gate.EnterScope())
        {
            // PDFium is initialised on the first Load and never shut down afterwards.
            if (!_initialized)
            {
                Native.FPDF_InitLibrary();
                _initialized = true;
            }

            var pin = GCHandle.Alloc(
                content,
                GCHandleType.Pinned
            );
            var document = Native.FPDF_LoadMemDocument(
                pin.AddrOfPinnedObject(),
                content.Length,
                null
            );
            // A zero handle means the load failed; the pin is freed before throwing, so a rejected
            // file leaves nothing pinned, and the PDFium error code is carried in the message.
            if (document == 0)
            {
                var error = Native.FPDF_GetLastError();
                pin.Free();
                throw new InvalidDataException($"PDFium {error}");
            }

            return new PdfiumDocument(content, document, pin);
        }
    }

    /// <summary>
    /// Returns the size in PDF points (1/72 inch) of the zero-based page, e.g. 595 x 842 for an A4
    /// page.
    /// </summary>
    public (double Width, double Height) PageSize(int index)
    {
        using (Gate.EnterScope())
        {
            var page = LoadPage(index);
            try
            {
                return (
                    Native.FPDF_GetPageWidthF(page),
                    Native.FPDF_GetPageHeightF(page)
                );
            }
            finally
            {
                Native.FPDF_ClosePage(page);
            }
        }
    }

    /// <summary>
    /// Draws the zero-based page scaled to exactly width x height pixels straight into `buffer`,
    /// which the caller owns and which must hold at least stride x height bytes for the whole call.
    /// </summary>
    public void Render(
        int index,
        nint buffer,
        int width,
        int height,
        int stride,
        bool forPrinting = false
    )
    {
        using (Gate.EnterScope())
        {
            var page = LoadPage(index);
            var bitmap = Native.FPDFBitmap_CreateEx(
                width,
                height,
                Native.FPDFBitmap_BGRA,
                buffer,
                stride
            );
            try
            {
                if (bitmap == 0)
                {
                    throw new InvalidOperationException(
                        "FPDFBitmap_CreateEx"
                    );
                }

                // Pre-fills the buffer with opaque white (every channel set), so areas the page
                // leaves transparent come out as blank paper rather than as leftover buffer
                // contents.
                Native.FPDFBitmap_FillRect(
                    bitmap,
                    0,
                    0,
                    width,
                    height,
                    uint.MaxValue
                );
                // Annotations are always drawn; printing mode is chosen for print output, and
                // LCD-optimised text for on-screen output.
                var flags = Native.FPDF_ANNOT
                    | (forPrinting
                        ? Native.FPDF_PRINTING
                        : Native.FPDF_LCD_TEXT);
                Native.FPDF_RenderPageBitmap(
                    bitmap,
                    page,
                    0,
                    0,
                    width,
                    height,
                    0,
                    flags
                );
            }
            finally
            {
                // The bitmap wrapper is destroyed only if it was created, and the page is closed
                // even when creation or rendering throws.
                if (bitmap != 0)
                {
                    Native.FPDFBitmap_Destroy(bitmap);
                }

                Native.FPDF_ClosePage(page);
            }
        }
    }

    /// <summary>
    /// Closes the document before unpinning its buffer; zeroing `_document` and the IsAllocated
    /// check make a second Dispose do nothing.
    /// </summary>
    public void Dispose()
    {
        using (Gate.EnterScope())
        {
            if (_document != 0)
            {
                Native.FPDF_CloseDocument(_document);
                _document = 0;
            }

            if (_pin.IsAllocated)
            {
                _pin.Free();
            }
        }
    }

    /// <summary>
    /// Callers must already hold Gate; this throws once the document is disposed, or for an index
    /// outside 0 to PageCount - 1.
    /// </summary>
    private nint LoadPage(int index)
    {
        ObjectDisposedException.ThrowIf(_document == 0, this);
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(
            index,
            PageCount
        );
        var page = Native.FPDF_LoadPage(_document, index);
        if (page != 0)
        {
            return page;
        }

        throw new InvalidDataException($"PDFium page {index}");
    }

    private static class Native
    {
        private const string Library = "pdfium";
        public const int FPDFBitmap_BGRA = 4;
        public const int FPDF_ANNOT = 0x01;
        public const int FPDF_LCD_TEXT = 0x02;
        public const int FPDF_PRINTING = 0x800;

        [DllImport(Library)]
        public static extern void FPDF_InitLibrary();

        [DllImport(
            Library,
            CharSet = CharSet.Ansi,
            BestFitMapping = false,
            ThrowOnUnmappableChar = true
        )]
        public static extern nint FPDF_LoadMemDocument(
            nint data,
            int size,
            string? password
        );

        [DllImport(Library)]
        public static extern uint FPDF_GetLastError();

        [DllImport(Library)]
        public static extern int FPDF_GetPageCount(nint document);

        [DllImport(Library)]
        public static extern nint FPDF_LoadPage(nint document, int index);

        [DllImport(Library)]
        public static extern float FPDF_GetPageWidthF(nint page);

        [DllImport(Library)]
        public static extern float FPDF_GetPageHeightF(nint page);

        [DllImport(Library)]
        public static extern nint FPDFBitmap_CreateEx(
            int width,
            int height,
            int format,
            nint firstScan,
            int stride
        );

        [DllImport(Library)]
        public static extern void FPDFBitmap_FillRect(
            nint bitmap,
            int left,
            int top,
            int width,
            int height,
            uint color
        );

        [DllImport(Library)]
        public static extern void FPDF_RenderPageBitmap(
            nint bitmap,
            nint page,
            int startX,
            int startY,
            int sizeX,
            int sizeY,
            int rotate,
            int flags
        );

        [DllImport(Library)]
        public static extern void FPDFBitmap_Destroy(nint bitmap);

        [DllImport(Library)]
        public static extern void FPDF_ClosePage(nint page);

        [DllImport(Library)]
        public static extern void FPDF_CloseDocument(nint document);
    }
}
