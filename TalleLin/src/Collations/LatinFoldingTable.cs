/*
 * Builds, once, two parallel arrays indexed by code point below Limit that give each character a
 * folded base letter and a diacritic id. The constructor first makes every entry its own base with
 * Mark.None. It then lowers A-Z and fills U+00C0..U+00FF from a 32-character base string and a
 * 32-entry mark span. Last, it walks Latin Extended-A through the Set, Pair and Own helpers, where
 * a later write overwrites an earlier one. Base and MarkOf read the arrays. CombiningMark maps the
 * decomposed marks U+0300..U+036F onto the same ids, so é (Acute from MarkOf) and e followed by
 * U+0301 (Acute from CombiningMark) carry the same mark id.
 */
namespace TalleLin.Collations;

/// <summary>
/// The case-and-accent folding table for U+0000..U+017F (ASCII, Latin-1 and Latin Extended-A).
/// </summary>
/// <remarks>
/// <para>
/// For each code point below <see cref="Limit"/> the table keeps a base letter and a diacritic mark id
/// (see <see cref="Mark"/>). <c>A-Z</c> fold to <c>a-z</c>. The accented letters of Latin-1 and
/// Latin Extended-A fold to their lower-case base letter plus their mark. Everything else is its own
/// base with <see cref="Mark.None"/>.
/// </para>
/// <para>
/// Letters such as <c>æ</c>, <c>ð</c>, <c>ñ</c>, <c>ø</c>, <c>þ</c> and <c>ß</c> are their own base.
/// </para>
/// </remarks>
// codeql[cs/long-method] -- flat case-folding lookup table: one assignment per code point.
internal static class LatinFoldingTable
{
    /// <summary>The number of code points the table covers (U+0000..U+017F).</summary>
    public const int Limit = 384;

    /// <summary>Small n with tilde.</summary>
    public const char Enye = 'ñ';

    /// <summary>
    /// Folded base letter per code point; the constructor sets every entry below Limit, and an
    /// index outside 0..Limit-1 makes Base throw IndexOutOfRangeException.
    /// </summary>
    private static readonly char[] Bases;
    /// <summary>
    /// Mark id per code point, parallel to Bases; it never holds 0, because the first loop writes
    /// Mark.None (1) everywhere before any other id is set.
    /// </summary>
    private static readonly byte[] Marks;

    /// <summary>
    /// Runs once, before the first call to any static method. The order of steps matters because
    /// each later write replaces an earlier one: U+00C0 first gets itself, then Set gives it 'a'
    /// with Mark.Grave.
    /// </summary>
    static LatinFoldingTable()
    {
        // Every code point starts as its own base, with no mark.
        Bases = new char[Limit];
        Marks = new byte[Limit];

        for (int i = 0; i < Limit; i++)
        {
            Bases[i] = (char)i;
            Marks[i] = Mark.None;
        }

        // Only the capitals get a new base here; their marks stay Mark.None from the loop above,
        // and a..z are already their own base.
        for (char ch = 'A'; ch <= 'Z'; ch++)
        {
            // Adds the ASCII case distance: 'A' (65) becomes 97, which is 'a'.
            Bases[ch] = (char)(ch + 32);                                                                 // A..Z
        }

        // One mark per offset 0..31 from U+00C0, read for both the capital at U+00C0+offset and
        // the small letter at U+00E0+offset. The entries for Æ, Ð, Ñ, Ø, Þ and ß are Mark.None
        // because the base string keeps those letters whole, so Ñ folds to 'ñ' rather than 'n'
        // plus a tilde.
        ReadOnlySpan<byte> markOf = [
            Mark.Grave, Mark.Acute, Mark.Circumflex, Mark.Tilde,                                         // À Á Â Ã
            Mark.Diaeresis, Mark.Ring, Mark.None, Mark.Cedilla,                                          // Ä Å Æ Ç
            Mark.Grave, Mark.Acute, Mark.Circumflex, Mark.Diaeresis,                                     // È É Ê Ë
            Mark.Grave, Mark.Acute, Mark.Circumflex, Mark.Diaeresis,                                     // Ì Í Î Ï
            Mark.None, Mark.None,                                                                        // Ð Ñ
            Mark.Grave, Mark.Acute, Mark.Circumflex, Mark.Tilde, Mark.Diaeresis,                         // Ò Ó Ô Õ Ö
            Mark.None, Mark.None,                                                                        // × Ø
            Mark.Grave, Mark.Acute, Mark.Circumflex, Mark.Diaeresis,                                     // Ù Ú Û Ü
            Mark.Acute, Mark.None, Mark.None,                                                            // Ý Þ ß
        ];

        // offset covers the 32 code points of each half: 0xC0..0xDF for capitals and 0xE0..0xFF
        // for small letters.
        for (int offset = 0; offset < 32; offset++)
        {
            // 0x17 is U+00D7 in the upper half and U+00F7 in the lower; skipping both leaves them
            // as their own base with Mark.None from the first loop.
            if (offset == 0x17)
            {
                continue;                                                                                // × and ÷ are not letters
            }

            // Example: offset 3 sets U+00C3 (Ã) to base 'a' with Mark.Tilde; offset 0x1F sets
            // U+00DF (ß) to 'ß' itself with Mark.None, which leaves that entry unchanged.
            Set(0xC0 + offset, "aaaaaaæceeeeiiiiðñooooo×øuuuuyþß"[offset], markOf[offset]);              // capital: the lower half of its own range
            // Offset 0x1F in the lower half would be U+00FF (ÿ), whose slot in the base string
            // holds ß, so it is skipped and ÿ is set separately below.
            if (offset != 0x1F)
            {
                // Same slot, 0x20 higher: U+00E9 (é) gets 'e' and Mark.Acute just as U+00C9 (É)
                // does, so both cases fold alike.
                Set(0xE0 + offset, "aaaaaaæceeeeiiiiðñooooo×øuuuuyþß"[offset], markOf[offset]);          // lower: same base and mark, ÿ excepted
            }
        }

        // U+00FF gets the same base and mark that U+0178 (Ÿ) gets further down, so the two fold
        // alike.
        Set(0xFF, 'y', Mark.Diaeresis);                                                                  // ÿ has no upper case inside Latin-1

        // Latin Extended-A: each case pair folds to its base letter and mark.
        Pair(0x0100, 'a', Mark.Macron);   // Ā ā
        Pair(0x0102, 'a', Mark.Breve);    // Ă ă
        Pair(0x0104, 'a', Mark.Ogonek);   // Ą ą
        Pair(0x0106, 'c', Mark.Acute);    // Ć ć
        Pair(0x0108, 'c', Mark.Circumflex);  // Ĉ ĉ
        Pair(0x010A, 'c', Mark.DotAbove);  // Ċ ċ
        Pair(0x010C, 'c', Mark.Caron);    // Č č
        Pair(0x010E, 'd', Mark.Caron);    // Ď ď
        // Own gives U+0110 the base U+0111 with Mark.None, while U+0111 keeps itself, so both fold
        // to đ; the stroke is not split off as a mark.
        Own(0x0110);                      // Đ đ
        Pair(0x0112, 'e', Mark.Macron);   // Ē ē
        Pair(0x0114, 'e', Mark.Breve);    // Ĕ ĕ
        Pair(0x0116, 'e', Mark.DotAbove);  // Ė ė
        Pair(0x0118, 'e', Mark.Ogonek);   // Ę ę
        Pair(0x011A, 'e', Mark.Caron);    // Ě ě
        Pair(0x011C, 'g', Mark.Circumflex);  // Ĝ ĝ
        Pair(0x011E, 'g', Mark.Breve);    // Ğ ğ
        Pair(0x0120, 'g', Mark.DotAbove);  // Ġ ġ
        Pair(0x0122, 'g', Mark.Cedilla);  // Ģ ģ
        Pair(0x0124, 'h', Mark.Circumflex);  // Ĥ ĥ
        Own(0x0126);                      // Ħ ħ
        Pair(0x0128, 'i', Mark.Tilde);    // Ĩ ĩ
        Pair(0x012A, 'i', Mark.Macron);   // Ī ī
        Pair(0x012C, 'i', Mark.Breve);    // Ĭ ĭ
        Pair(0x012E, 'i', Mark.Ogonek);   // Į į
        // Only U+0130 is set, not a pair. U+0131 therefore has a base different from 'i', while İ
        // gets base 'i' with a dot mark.
        Set(0x0130, 'i', Mark.DotAbove);    // İ (ı keeps its own entry)
        Own(0x0132);                      // Ĳ ĳ
        Pair(0x0134, 'j', Mark.Circumflex);  // Ĵ ĵ
        Pair(0x0136, 'k', Mark.Cedilla);  // Ķ ķ
        // From here the pairs start on odd code points: U+0138, between the pair at U+0136 and
        // U+0139, keeps itself, so this call covers U+0139 and U+013A.
        Pair(0x0139, 'l', Mark.Acute);    // Ĺ ĺ
        Pair(0x013B, 'l', Mark.Cedilla);  // Ļ ļ
        Pair(0x013D, 'l', Mark.Caron);    // Ľ ľ
        Own(0x013F);                      // Ŀ ŀ
        Own(0x0141);                      // Ł ł
        Pair(0x0143, 'n', Mark.Acute);    // Ń ń
        Pair(0x0145, 'n', Mark.Cedilla);  // Ņ ņ
        Pair(0x0147, 'n', Mark.Caron);    // Ň ň
        // U+0149, after the pair at U+0147, keeps itself, and the pairs return to even code points
        // here.
        Own(0x014A);                      // Ŋ ŋ
        Pair(0x014C, 'o', Mark.Macron);   // Ō ō
        Pair(0x014E, 'o', Mark.Breve);    // Ŏ ŏ
        Pair(0x0150, 'o', Mark.DoubleAcute);  // Ő ő
        Own(0x0152);                      // Œ œ
        Pair(0x0154, 'r', Mark.Acute);    // Ŕ ŕ
        Pair(0x0156, 'r', Mark.Cedilla);  // Ŗ ŗ
        Pair(0x0158, 'r', Mark.Caron);    // Ř ř
        Pair(0x015A, 's', Mark.Acute);    // Ś ś
        Pair(0x015C, 's', Mark.Circumflex);  // Ŝ ŝ
        Pair(0x015E, 's', Mark.Cedilla);  // Ş ş
        Pair(0x0160, 's', Mark.Caron);    // Š š
        Pair(0x0162, 't', Mark.Cedilla);  // Ţ ţ
        Pair(0x0164, 't', Mark.Caron);    // Ť ť
        Own(0x0166);                      // Ŧ ŧ
        Pair(0x0168, 'u', Mark.Tilde);    // Ũ ũ
        Pair(0x016A, 'u', Mark.Macron);   // Ū ū
        Pair(0x016C, 'u', Mark.Breve);    // Ŭ ŭ
        Pair(0x016E, 'u', Mark.Ring);     // Ů ů
        Pair(0x0170, 'u', Mark.DoubleAcute);  // Ű ű
        Pair(0x0172, 'u', Mark.Ogonek);   // Ų ų
        Pair(0x0174, 'w', Mark.Circumflex);  // Ŵ ŵ
        Pair(0x0176, 'y', Mark.Circumflex);  // Ŷ ŷ
        // Set rather than Pair, because U+0179 starts the next pair; the small letter of U+0178 is
        // U+00FF, which was set above.
        Set(0x0178, 'y', Mark.Diaeresis);   // Ÿ ÿ
        Pair(0x0179, 'z', Mark.Acute);    // Ź ź
        Pair(0x017B, 'z', Mark.DotAbove);  // Ż ż
        // U+017F, the last entry below Limit, is never set and keeps itself with Mark.None.
        Pair(0x017D, 'z', Mark.Caron);    // Ž ž
    }

    /// <summary>The base letter for <paramref name="codePoint"/>; the code point itself when it has none.</summary>
    public static char Base(int codePoint) => Bases[codePoint];

    /// <summary>The diacritic of <paramref name="codePoint"/> (<see cref="Mark"/>), <see cref="Mark.None"/> when it has none.</summary>
    public static byte MarkOf(int codePoint) => Marks[codePoint];

    /// <summary>
    /// The mark id of a combining mark: a named <see cref="Mark"/> for the common ones, else
    /// <see cref="Mark.FirstOther"/> plus its offset from U+0300.
    /// </summary>
    public static byte CombiningMark(int codePoint) => codePoint switch
    {
        0x0300 => Mark.Grave,
        0x0301 => Mark.Acute,
        0x0302 => Mark.Circumflex,
        0x0303 => Mark.Tilde,
        0x0304 => Mark.Macron,
        0x0306 => Mark.Breve,
        0x0307 => Mark.DotAbove,
        0x0308 => Mark.Diaeresis,
        0x030A => Mark.Ring,
        0x030B => Mark.DoubleAcute,
        0x030C => Mark.Caron,
        0x0327 => Mark.Cedilla,
        0x0328 => Mark.Ogonek,
        _ => (byte)(Mark.FirstOther + (codePoint - 0x0300)),
    };

    /// <summary>True for the combining marks U+0300–U+036F (NFD inserts these).</summary>
    public static bool IsCombining(int codePoint) => codePoint is >= 0x0300 and <= 0x036F;

    /// <summary>Sets one entry of the case table.</summary>
    private static void Set(int codePoint, char baseLetter, byte mark)
    {
        // Writes both arrays at the same index, so a later call for the same code point replaces
        // both its base and its mark; codePoint must be below Limit.
        Bases[codePoint] = baseLetter;
        Marks[codePoint] = mark;
    }

    /// <summary>Sets both halves of a case pair to the same base and mark.</summary>
    private static void Pair(int upper, char baseLetter, byte mark)
    {
        // upper is the capital and upper + 1 its small letter, as in Ā U+0100 and ā U+0101; a call
        // is only right where a pair starts at upper.
        Set(upper, baseLetter, mark);
        Set(upper + 1, baseLetter, mark);
    }

    /// <summary>Folds the upper half of a pair to its lower half, with no mark.</summary>
    private static void Own(int upper) => Set(upper, (char)(upper + 1), Mark.None);

    /// <summary>The mark ids returned by <see cref="MarkOf" /> and <see cref="CombiningMark" />.</summary>
    public static class Mark
    {
        /// <summary>No diacritic (all of ASCII).</summary>
        public const byte None = 1;
        /// <summary>U+0301 COMBINING ACUTE ACCENT</summary>
        public const byte Acute = 2;
        /// <summary>U+0300 COMBINING GRAVE ACCENT</summary>
        public const byte Grave = 3;
        /// <summary>U+0302 COMBINING CIRCUMFLEX ACCENT</summary>
        public const byte Circumflex = 4;
        /// <summary>U+0308 COMBINING DIAERESIS</summary>
        public const byte Diaeresis = 5;
        /// <summary>U+0303 COMBINING TILDE</summary>
        public const byte Tilde = 6;
        /// <summary>U+030A COMBINING RING ABOVE</summary>
        public const byte Ring = 7;
        /// <summary>U+0327 COMBINING CEDILLA</summary>
        public const byte Cedilla = 8;
        /// <summary>U+030C COMBINING CARON</summary>
        public const byte Caron = 9;
        /// <summary>U+0304 COMBINING MACRON</summary>
        public const byte Macron = 10;
        /// <summary>U+0306 COMBINING BREVE</summary>
        public const byte Breve = 11;
        /// <summary>U+0328 COMBINING OGONEK</summary>
        public const byte Ogonek = 12;
        /// <summary>U+0307 COMBINING DOT ABOVE</summary>
        public const byte DotAbove = 13;
        /// <summary>U+030B COMBINING DOUBLE ACUTE ACCENT</summary>
        public const byte DoubleAcute = 14;

        /// <summary>Id base for the other combining marks: the id is this plus the mark's offset from U+0300.</summary>
        public const byte FirstOther = 0x20;
    }
}
