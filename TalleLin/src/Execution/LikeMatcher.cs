/*
 * Implements SQL LIKE by reducing both the pattern and the value to integer units, so collation
 * rules are applied before matching rather than during it. CompilePattern runs once per pattern,
 * turning % and _ into negative sentinels and every other character, through Add, into a unit.
 * Matches runs per value, builds its units with the same Add, and hands both sequences to Match.
 * Because both lanes share Add and its n plus U+0303 joining state, a character in the pattern and
 * the same character in a value yield equal units.
 */
using TalleLin.Collations;

namespace TalleLin.Execution;

/// <summary>
/// One <b>bounded</b> backtracking matcher for LIKE. A pattern is compiled once into units under
/// the collation, each value is decoded into units the same way, and one matcher compares them —
/// so a pattern like "%a%a%a%a%a%a%a%a%a%a%b" does not go exponential.
///
/// The matcher is the standard linear two-pointer algorithm (wildcard matching with a single saved
/// star): unit k contributes at most one star candidate, so text advances O(text) and backtracks
/// O(pattern) — O(text x pattern) worst case and O(text + pattern) typical, with no per-percent
/// retry tree.
/// </summary>
internal static class LikeMatcher
{
    // A compiled pattern: Percent, Underscore, or a unit value (a letter's mapping, or a raw
    // codepoint for an exact class).
    private const int Percent = -1;
    private const int Underscore = -2;

    /// <summary>
    /// The pattern's UNITS, once — matching never re-reads the pattern per value. A character after
    /// the ESCAPE character is taken literally. Under the folding collations the pair n + U+0303
    /// compiles to a single n~ unit, the same unit the value lane produces.
    /// </summary>
    public static int[] CompilePattern(string pattern, int escape, CollationKind collation)
    {
        var units = new List<int>(pattern.Length);
        // escaped is set by the ESCAPE character and cleared after the next character, which
        // therefore skips the wildcard tests; a negative escape means no ESCAPE character was
        // given.
        var escaped = false;
        // The index of a waiting n that U+0303 may close into n~, or -1.
        var previousN = -1;
        foreach (var rune in pattern.EnumerateRunes())
        {
            var cp = rune.Value;
            if (!escaped && escape >= 0 && cp == escape)
            {
                escaped = true; continue;
            }

            if (!escaped && cp == '%')
            {
                units.Add(Percent);
                // A wildcard cancels a waiting n, so an n followed by % and then U+0303 is not
                // joined.
                previousN = -1;
                continue;
            }

            if (!escaped && cp == '_')
            {
                units.Add(Underscore);
                previousN = -1;
                continue;
            }

            escaped = false;
            // An escaped % or _ arrives here and becomes an ordinary unit, never a sentinel.
            Add(units, cp, collation, ref previousN);
        }

        return units.ToArray();
    }

    /// <summary>
    /// Matches one value: decode its units once, then ONE bounded matcher — no per-percent retry
    /// tree anywhere.
    /// </summary>
    public static bool Matches(string text, int[] pattern, CollationKind collation)
    {
        // The value is folded into units exactly as the pattern was, so comparison in Match is
        // plain integer equality.
        var units = new List<int>(text.Length);
        var previousN = -1;
        foreach (var rune in text.EnumerateRunes())
            Add(units, rune.Value, collation, ref previousN);

        // CollectionsMarshal.AsSpan exposes the list's backing array without a copy; the list is
        // not changed while the span is in use.
        return Match(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(units), pattern);
    }

    /// <summary>
    /// The bounded matcher: unit k contributes at most one star candidate. Text advances O(text),
    /// each percent backtracks O(pattern) — O(text x pattern) worst case, linear typically; no
    /// per-percent retry tree.
    /// </summary>
    private static bool Match(ReadOnlySpan<int> text, ReadOnlySpan<int> pattern)
    {
        var t = 0;
        var p = 0;
        var star = -1;   // the last Percent unit, or none
        var resume = 0;  // where the text attempt restarts after it

        // Trace for pattern a%c against abc: a matches, then % saves star=1 and resume=1. Next b
        // fails against c, so the text restarts at resume 2 with p just after the star. Then c
        // matches, the pattern is used up, and the result is true.
        while (t < text.Length)
        {
            if (p < pattern.Length && (pattern[p] == Underscore || pattern[p] == text[t]))
            {
                t++;
                p++;
            }
            else if (p < pattern.Length && pattern[p] == Percent)
            {
                star = p++;
                resume = t;
            }
            else if (star >= 0)
            {
                // Only the most recent % is retried: the pattern restarts just after it and the
                // text restarts one unit later than the last attempt.
                p = star + 1;
                t = ++resume;
            }
            else
            {
                return false;
            }
        }

        while (p < pattern.Length && pattern[p] == Percent) p++;
        // Once the text is used up, only trailing % units may remain, so an empty text matches an
        // all-% pattern and an empty pattern matches only an empty text.
        return p == pattern.Length;
    }

    /// <summary>
    /// One codepoint's matching units. Binary is the identity. NoCase is simple case folding. The
    /// other collations fold a letter to its base and mark, keeping the mark only under EsCiAs, and
    /// join n + U+0303 into one n~ unit.
    /// </summary>
    internal static void Add(List<int> units, int cp, CollationKind collation, ref int previousN)
    {
        switch (collation)
        {
            case CollationKind.Binary:
                units.Add(cp);
                return;

            case CollationKind.NoCase:
                // cp is never negative (a codepoint, or 0xFFFD), so a unit never coincides with a
                // wildcard sentinel.
                units.Add(cp is >= 0x41 and <= 0x5A or >= 0xC0 and <= 0xDE && cp != 0xD7 ? cp + 0x20 : cp);
                return;
        }

        if (LatinFoldingTable.IsCombining(cp))
        {
            // U+0303 closes the n~ pair: the decorated unit (241, mark code) is the lane's n~ form
            // under this collation. Elsewhere the mark is IGNORED, in the pattern exactly as in the
            // value lane.
            if (cp == 0x0303 && previousN >= 0)
            {
                // The waiting n unit is rewritten in place rather than a new unit being added, so
                // the pair occupies one position and a single _ matches it.
                units[previousN] = Unit(241, collation == CollationKind.EsCiAs ? 1 : 0);
                previousN = -1;
                return;
            }

            // Under EsCiAs a mark decorates the plain base before it.
            if (collation == CollationKind.EsCiAs && units.Count > 0 && units[^1] >= 0 && (units[^1] & 0xFF) == 1)
                units[^1] = units[^1] & ~0xFF | LatinFoldingTable.CombiningMark(cp);

            return;
        }

        int b, mark;
        if (cp < 384)
        {
            b = LatinFoldingTable.Base(cp);
            mark = LatinFoldingTable.MarkOf(cp);
        }
        else
        {
            // Beyond the folding table: the lowercase codepoint is the base, with the plain mark.
            b = System.Text.Rune.IsValid(cp) ? System.Text.Rune.ToLowerInvariant(new System.Text.Rune(cp)).Value : cp;
            mark = 1;
        }

        previousN = b == 0x6E && mark == 1 ? units.Count : -1; // a plain n may still become n~
        // Outside EsCiAs the mark is zeroed, so forms the table gives the same base produce the
        // same unit. A codepoint is at most 0x10FFFF, so base<<8 stays positive and never meets
        // the -1 and -2 sentinels.
        units.Add(Unit(b, collation == CollationKind.EsCiAs ? mark : 0));
    }

    /// <summary>base&lt;&lt;8 | mark, the lane's value unit.</summary>
    private static int Unit(int baseChar, int mark) => baseChar << 8 | mark;
}
