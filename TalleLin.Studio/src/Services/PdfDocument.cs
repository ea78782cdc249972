/*
 * Builds a PDF 1.4 file in memory. Each page is a StringBuilder of content-stream operators
 * appended by Text, Fill and Line, and ToBytes wraps those streams in catalog, page, font and info
 * objects plus a cross-reference table. Callers use points with y measured down from the top, and
 * every drawing method flips this with Height - y. Text goes through a built-in code page 1252
 * encoder. Measure and Fit use stored Helvetica widths so text can be laid out and truncated
 * before drawing. NewPage must be called before any drawing, since Page indexes into the page
 * list.
 */
using System.Globalization;
using System.Text;

namespace TalleLin.Studio.Services;

/// <summary>The three standard fonts; <c>(int)font + 1</c> names /F1 to /F3 in the file.</summary>
public enum PdfFont { Regular = 0, Bold = 1, Mono = 2 }

/// <summary>Small self-written PDF/WinAnsi document builder used by exports and reports.</summary>
public sealed class PdfDocument
{
    /// <summary>The metadata Title. Empty results in a compliant but empty title.</summary>
    public string Title { get; set; } = string.Empty;
    public const double A4Width = 595.28;
    public const double A4Height = 841.89;

    /// <summary>Helvetica glyph widths for the characters 32 to 126, in thousandths of the font size.</summary>
    static readonly short[] HelveticaWidths = [
        278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278,
        556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556,
        1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778,
        667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556,
        333, 556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556,
        556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584];

    static readonly Encoding WinAnsi = CreateWinAnsi();
    readonly List<StringBuilder> _pages = [];
    /// <summary>
    /// -1 means draw on the newest page. An index set by SelectPage stays in force even after later
    /// NewPage calls.
    /// </summary>
    int _current = -1;

    /// <summary>Creates a document with the supplied fixed page size.</summary>
    public PdfDocument(double width = A4Width, double height = A4Height)
    {
        Width = width;
        Height = height;
    }

    public double Width { get; }
    public double Height { get; }
    public int PageCount => _pages.Count;

    /// <summary>Starts a new page.</summary>
    public void NewPage() => _pages.Add(new StringBuilder());

    /// <summary>Selects an already created page for additional content.</summary>
    public void SelectPage(int index) => _current = index;

    StringBuilder Page => _pages[_current < 0 ? ^1 : _current];

    /// <summary>Measures text in points.</summary>
    public static double Measure(string text, PdfFont font, double size)
    {
        // Mono is fixed pitch at 0.6 em, so "abc" at 10 pt measures 18. Otherwise the table width
        // is summed for printable ASCII, 1000 for the ellipsis and 556 for anything else. Bold
        // scales by 1.08, so 'A' (667) at 10 pt is 6.67 regular and about 7.2 bold.
        if (font == PdfFont.Mono) return text.Length * 0.6 * size;
        var units = 0.0;
        foreach (var ch in text)
            units += ch is >= ' ' and <= '~' ? HelveticaWidths[ch - 32] :
                     ch == '…' ? 1000 : 556;
        return units / 1000 * size * (font == PdfFont.Bold ? 1.08 : 1);
    }

    /// <summary>Truncates text with an ellipsis to fit the width.</summary>
    public static string Fit(string text, PdfFont font, double size, double width)
    {
        if (Measure(text, font, size) <= width) return text;
        var to = 0;
        var high = text.Length;
        while (to < high)
        {
            // Binary search for the longest prefix that still fits with "…" appended. Rounding the
            // midpoint up keeps the loop moving when to and high differ by one. If not even one
            // character fits, the result is empty.
            var middle = (to + high + 1) / 2;
            if (Measure(string.Concat(text.AsSpan(0, middle), "…"), font, size) <= width) to = middle;
            else high = middle - 1;
        }
        return to == 0 ? string.Empty : string.Concat(text.AsSpan(0, to), "…");
    }

    public void Text(double x, double y, string text, PdfFont font, double size, double gray = 0)
    {
        if (text.Length == 0) return;
        var page = Page;
        // /F1 to /F3 are the names ToBytes binds to Helvetica, Helvetica-Bold and Courier, so
        // (int)font must be 0 to 2. In gray, 0 is black and 1 is white. The baseline is flipped,
        // so y 100 on A4 becomes 741.89.
        page.Append("BT ").Append(Number(gray)).Append(" g /F").Append((int)font + 1)
            .Append(' ').Append(Number(size)).Append(" Tf ").Append(Number(x)).Append(' ')
            .Append(Number(Height - y)).Append(" Td (");
        foreach (var b in WinAnsi.GetBytes(text))
        {
            // The stream stays pure ASCII. Printable bytes are written directly with (, ) and \
            // escaped, and other bytes become three-digit octal escapes, e.g. 128 becomes \200.
            // ToBytes relies on this when it counts the stream Length as ASCII.
            if (b is >= 32 and <= 126)
            {
                if (b is 40 or 41 or 92) page.Append('\\');
                page.Append((char)b);
            }
            else page.Append('\\').Append(Convert.ToString(b, 8).PadLeft(3, '0'));
        }
        page.Append(") Tj ET\n");
    }

    /// <summary>
    /// PDF rectangles start at the lower-left corner, so the given top y becomes Height - y -
    /// height. A 20 pt box at y 50 on A4 starts at 771.89.
    /// </summary>
    public void Fill(double x, double y, double width, double height, double gray)
        => Page.Append(Number(gray)).Append(" g ").Append(Number(x)).Append(' ')
            .Append(Number(Height - y - height)).Append(' ').Append(Number(width)).Append(' ')
            .Append(Number(height)).Append(" re f\n");

    /// <summary>
    /// Sets the stroking color G, which is separate from the fill color g used by Text and Fill.
    /// </summary>
    public void Line(double x1, double y1, double x2, double y2, double gray = .6, double width = .5)
        => Page.Append(Number(gray)).Append(" G ").Append(Number(width)).Append(" w ")
            .Append(Number(x1)).Append(' ').Append(Number(Height - y1)).Append(" m ")
            .Append(Number(x2)).Append(' ').Append(Number(Height - y2)).Append(" l S\n");

    /// <summary>Returns the complete PDF file as bytes.</summary>
    public byte[] ToBytes()
    {
        // An empty document still gets one blank page.
        if (_pages.Count == 0) NewPage();
        using var output = new MemoryStream();
        var offsets = new List<long>();
        output.Write("%PDF-1.4\n%âãÏÓ\n"u8);

        // Object numbers are fixed: 1 is the catalog, 2 the page tree, 3 to 5 the fonts, 6 the
        // info dictionary, and page i takes 7 + 2i for its dictionary and 8 + 2i for its content.
        // With two pages the kids are 7 and 9, and Size is 11.
        var kids = new StringBuilder();
        for (var i = 0; i < _pages.Count; i++) kids.Append(7 + i * 2).Append(" 0 R ");
        Object(1, "<< /Type /Catalog /Pages 2 0 R >>", output, offsets);
        Object(2, "<< /Type /Pages /Kids [" + kids + "] /Count " +
            _pages.Count.ToString(CultureInfo.InvariantCulture) + " >>", output, offsets);
        Object(3, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>", output, offsets);
        Object(4, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>", output, offsets);
        Object(5, "<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>", output, offsets);
        Object(6, "<< /Producer (TalleLin Studio) /Title (" + Escape(Title) + ") >>", output, offsets);
        for (var i = 0; i < _pages.Count; i++)
        {
            var content = _pages[i].ToString();
            var pageObject = 7 + i * 2;
            Object(pageObject, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + Number(Width) + " " +
                Number(Height) + "] /Resources << /Font << /F1 3 0 R /F2 4 0 R /F3 5 0 R >> >> /Contents " +
                (pageObject + 1).ToString(CultureInfo.InvariantCulture) + " 0 R >>", output, offsets);
            Object(pageObject + 1, "<< /Length " + Encoding.ASCII.GetByteCount(content)
                .ToString(CultureInfo.InvariantCulture) + " >>\nstream\n" + content + "endstream", output, offsets);
        }
        // The xref lists the free entry for object 0, then each object's byte offset in ten
        // digits. startxref points back to where this table begins.
        var xref = output.Position;
        var xrefTable = new StringBuilder("xref\n0 ").Append(offsets.Count + 1).Append("\n0000000000 65535 f \n");
        foreach (var offset in offsets) xrefTable.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
        xrefTable.Append("trailer\n<< /Size ").Append(offsets.Count + 1).Append(" /Root 1 0 R /Info 6 0 R >>\nstartxref\n")
            .Append(xref).Append("\n%%EOF\n");
        Write(output, xrefTable.ToString());
        return output.ToArray();
    }

    /// <summary>Saves the document to a file.</summary>
    public void Save(string file) => File.WriteAllBytes(file, ToBytes());

    /// <summary>Formats a point value compatibly.</summary>
    static string Number(double value) => Math.Round(value, 2).ToString("0.##",
        CultureInfo.InvariantCulture);

    /// <summary>
    /// The title keeps only printable ASCII, with parentheses and backslash escaped and every other
    /// character turned into '?'.
    /// </summary>
    static string Escape(string text)
    {
        var builder = new StringBuilder(text.Length);
        foreach (var ch in text)
            builder.Append(ch is '(' or ')' or '\\' ? "\\" + ch :
                ch is >= ' ' and <= '~' ? ch.ToString() : "?");
        return builder.ToString();
    }

    /// <summary>Writes ASCII text.</summary>
    static void Write(Stream output, string text)
    {
        var bytes = Encoding.ASCII.GetBytes(text);
        output.Write(bytes, 0, bytes.Length);
    }

    /// <summary>Writes one indirect object and records its offset.</summary>
    static void Object(int number, string body, Stream output, List<long> offsets)
    {
        while (offsets.Count < number) offsets.Add(0);
        // offsets is indexed by object number minus one, so it is padded before recording where "N
        // 0 obj" starts.
        offsets[number - 1] = output.Position;
        Write(output, number.ToString(CultureInfo.InvariantCulture) + " 0 obj\n" + body + "\nendobj\n");
    }

    /// <summary>Creates the Microsoft WinAnsiEncoding (code page 1252) encoding.</summary>
    static Encoding CreateWinAnsi() => new WinAnsiEncoding();

    /// <summary>Defines high code page 1252 code points.</summary>
    sealed class WinAnsiEncoding : Encoding
    {
        /// <summary>
        /// Position n of High stands for byte 0x80 + n, covering 0x80 to 0x9F.
        /// </summary>
        const string High =
            "€\u0081‚ƒ„…†‡ˆ‰Š‹Œ\u008DŽ\u008F" + "\u0090" + "‘’“”•–—˜™š›œ\u009DžŸ";
        public override int GetByteCount(char[] chars, int index, int count) => count;

        public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex)
        {
            for (var i = 0; i < charCount; i++)
            {
                var c = chars[charIndex + i];
                var found = High.IndexOf(c, StringComparison.Ordinal);
                // A character found in High takes its slot's byte. Other characters below 0x80 or
                // from 0xA0 to 0xFF keep their code, and the rest become '?'. One char always
                // gives one byte, matching GetByteCount.
                bytes[byteIndex + i] = found >= 0 ? (byte)(0x80 + found) :
                    c is < '\u0080' or >= '\u00A0' and <= 'ÿ' ? (byte)c : (byte)'?';
            }
            return charCount;
        }

        public override int GetCharCount(byte[] bytes, int index, int count) => count;

        public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex)
        {
            for (var i = 0; i < byteCount; i++)
            {
                var value = bytes[byteIndex + i];
                // Bytes 0x80 to 0x9F are looked up in High, and every other byte is its own
                // character.
                chars[charIndex + i] = value is >= 0x80 and <= 0x9f ? High[value - 0x80] : (char)value;
            }
            return byteCount;
        }

        public override int GetMaxByteCount(int charCount) => charCount;
        public override int GetMaxCharCount(int byteCount) => byteCount;
    }
}
