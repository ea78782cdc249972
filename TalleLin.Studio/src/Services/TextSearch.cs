/*
 * Compiles find patterns into regular expressions and runs find, navigate and replace over a plain
 * string. Build is called first. Its Regex feeds FindAll, whose match list Next and IndexOf walk
 * for selection and numbering. ReplaceAll reuses FindAll and asks Replacement for each match's new
 * text. Every scan is limited by the shared two-second timeout set when the Regex is built.
 */
using System.Text.RegularExpressions;

namespace TalleLin.Studio.Services;

/// <summary>How a find operation matches text.</summary>
/// <param name="MatchCase">Case-sensitive matching.</param>
/// <param name="WholeWord">Only match complete words.</param>
/// <param name="UseRegex">Interpret the pattern as a regular expression.</param>
public readonly record struct SearchOptions(bool MatchCase, bool WholeWord, bool UseRegex);

/// <summary>One match inside a text buffer.</summary>
public readonly record struct TextMatch(int Start, int Length);

/// <summary>
/// Find &amp; Replace patterns and matching, kept independent of any UI. Runaway backtracking is
/// bounded by a match timeout.
/// </summary>
public static class TextSearch
{
    /// <summary>Upper bound for one regular-expression scan.</summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(2);

    /// <summary>Compile <paramref name="pattern"/>; null when it is empty or invalid.</summary>
    public static Regex? Build(string pattern, SearchOptions options, out string? error)
    {
        error = null;
        // An empty pattern returns null with error left null, while an invalid pattern returns
        // null with a message. This lets callers tell the two cases apart.
        if (string.IsNullOrEmpty(pattern)) return null;

        string expression = options.UseRegex ? pattern : Regex.Escape(pattern);
        if (options.WholeWord)
        {
            // The lookarounds require that no letter, digit or underscore sits directly before or
            // after the match. The group keeps alternations such as "a|b" inside both boundaries.
            expression = @"(?<![\p{L}\p{N}_])(?:" + expression + @")(?![\p{L}\p{N}_])";
        }

        // Multiline makes ^ and $ match at each line break instead of only at the ends of the
        // buffer.
        RegexOptions flags = RegexOptions.Multiline | RegexOptions.CultureInvariant;
        if (!options.MatchCase) flags |= RegexOptions.IgnoreCase;

        try
        {
            // The Regex constructor raises ArgumentException for a malformed pattern, and that
            // case is reported through error instead of being thrown.
            return new Regex(expression, flags, Timeout);
        }
        catch (ArgumentException exception)
        {
            error = exception.Message;
            return null;
        }
    }

    /// <summary>Every non-empty match, in document order.</summary>
    public static List<TextMatch> FindAll(string text, Regex regex)
    {
        var matches = new List<TextMatch>();
        try
        {
            for (Match match = regex.Match(text); match.Success; match = match.NextMatch())
            {
                // Zero-length matches (for example "a*" matching the empty string) cannot be
                // selected or counted meaningfully, so they are skipped.
                if (match.Length > 0) matches.Add(new TextMatch(match.Index, match.Length));
            }
        }
        catch (RegexMatchTimeoutException)
        {
            // Keep whatever was found before the pathological pattern was cut off.
        }
        return matches;
    }

    /// <summary>
    /// The match that Find re-selects: the next one at or after <paramref name="from"/>, wrapping to
    /// the start (or to the last match when <paramref name="backwards"/>). Null when there are none.
    /// </summary>
    public static TextMatch? Next(IReadOnlyList<TextMatch> matches, int from, bool backwards)
    {
        // Forward search takes the first match starting at or after from, while backward search
        // takes the last match starting strictly before it. With matches at 5, 20 and 40: from 20
        // forward gives 20, from 20 backwards gives 5, and from 50 forward wraps to 5.
        if (matches.Count == 0) return null;

        if (backwards)
        {
            for (int i = matches.Count - 1; i >= 0; i--)
            {
                if (matches[i].Start < from) return matches[i];
            }
            return matches[^1];
        }

        foreach (TextMatch match in matches)
        {
            if (match.Start >= from) return match;
        }
        return matches[0];
    }

    /// <summary>Position of the match that begins at <paramref name="start"/>, or zero.</summary>
    public static int IndexOf(IReadOnlyList<TextMatch> matches, int start)
    {
        // The result is one-based, as in "match 2 of 5", and zero means no match starts at that
        // offset.
        for (int i = 0; i < matches.Count; i++)
        {
            if (matches[i].Start == start) return i + 1;
        }
        return 0;
    }

    /// <summary>
    /// The text a match is replaced with. In regular-expression mode capture groups and tokens such
    /// as <c>$1</c> and <c>${name}</c> are substituted; otherwise the text is inserted literally so
    /// that characters like <c>$</c> and <c>\</c> survive unchanged.
    /// </summary>
    public static string Replacement(string text, TextMatch match, Regex regex, string replacement,
        SearchOptions options)
    {
        // In literal mode the replacement text is returned as is, without any substitution.
        if (!options.UseRegex) return replacement;

        // The regex is run again from the match's start, with the full text in view so lookbehinds
        // still see the preceding text. This provides a Match object whose Result expands the
        // tokens. If it does not land on the same start, the replacement text is used literally.
        Match? sample = regex.Match(text, match.Start);
        return sample.Success && sample.Index == match.Start
            ? sample.Result(replacement)
            : replacement;
    }

    /// <summary>The whole buffer with every match replaced, and how many that replaced.</summary>
    public static (string Text, int Count) ReplaceAll(string text, Regex regex, string replacement,
        SearchOptions options)
    {
        List<TextMatch> matches = FindAll(text, regex);
        // Only the matches FindAll returned are replaced, so after a timeout the count covers just
        // the matches found before it.
        if (matches.Count == 0) return (text, 0);

        // Built in one pass: replacing match by match in a string builder keeps the positions that
        // were captured up front valid, where editing the buffer in place would shift them.
        var result = new System.Text.StringBuilder(text.Length);
        int copied = 0;
        foreach (TextMatch match in matches)
        {
            // For example, with "a1b22", the pattern \d+ and "#", the loop copies "a", writes "#",
            // sets copied to 2, then copies "b" and writes "#". That leaves "a#b#" with a count of
            // 2.
            result.Append(text, copied, match.Start - copied);
            result.Append(Replacement(text, match, regex, replacement, options));
            copied = match.Start + match.Length;
        }
        result.Append(text, copied, text.Length - copied);

        return (result.ToString(), matches.Count);
    }
}
