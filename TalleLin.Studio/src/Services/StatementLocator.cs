/*
 * Splits SQL text at top-level semicolons and uses those offsets either to pick out the statement
 * around a caret or to check that the text holds a single SELECT or WITH query. StatementEnds is
 * the shared scanner. It skips quoted text, bracketed names and comments, and it tracks CASE and
 * BEGIN ... END nesting so that semicolons inside triggers or blocks do not split anything. AtLine
 * and IsSingleQuery both run it over the whole text and then work only with the offsets it
 * returns, and LineOf maps an offset back to a line number.
 */
namespace TalleLin.Studio.Services;

/// <summary>
/// Finds the statement a caret position points at, in a script with several
/// statements, so the studio can run or explain only the one it has to.
/// </summary>
public static class StatementLocator
{
    /// <summary>
    /// The statement under the caret. A caret on a blank line does not point at
    /// any (length 0).
    /// </summary>
    public static (int Start, int Length) AtLine(string text, int caret)
    {
        // An out-of-range caret is clamped, so a caret past the end behaves like one at
        // text.Length.
        caret = Math.Clamp(caret, 0, text.Length);
        int lineStart = caret;
        while (lineStart > 0 && text[lineStart - 1] != '\n') lineStart--;
        int lineEnd = caret;
        while (lineEnd < text.Length && text[lineEnd] != '\n') lineEnd++;
        // A blank line yields a zero-length span at the caret.
        if (string.IsNullOrWhiteSpace(text[lineStart..lineEnd]))
            return (caret, 0);

        List<int> ends = StatementEnds(text);
        // The statement starts just after the last terminator before this line, or at 0 when there
        // is none.
        int start = 0;
        foreach (int end in ends)
            if (end < lineStart)
                start = end + 1;
        int stop = text.Length;
        int terminator = -1;
        // Takes the last terminator on the caret's line. For example, in "SELECT 1;\nSELECT 2;\n"
        // with the caret at 12, the line covers 10..19 and the ends are 8 and 18. Start becomes 9,
        // and terminator 18 has nothing after it, so the result is (10, 9), which is "SELECT 2;".
        foreach (int end in ends)
            if (end >= lineStart && end < lineEnd)
                terminator = end;
        if (terminator >= 0 && OnlyTrivia(text, terminator + 1, lineEnd))
            stop = terminator + 1;
        else
            foreach (int end in ends)
                if (end >= lineEnd)
                {
                    stop = end + 1;
                    break;
                }
        // Leading whitespace, such as the newline after the previous terminator, is left out of
        // the span.
        while (start < stop && char.IsWhiteSpace(text[start]))
            start++;
        return (start, stop - start);
    }

    /// <summary>True when <paramref name="sql"/> is a single SELECT (or WITH ...
    /// SELECT), the only statement SELECT TOP can be applied to.</summary>
    public static bool IsSingleQuery(string sql, out string body)
    {
        // body stays empty whenever the result is false.
        body = string.Empty;
        List<int> ends = StatementEnds(sql);
        int stop = sql.Length;
        if (ends.Count > 0)
        {
            // More than one terminator, or anything other than blank and -- lines after the only
            // one, means more than one statement. So SELECT 1; -- note passes with body SELECT 1,
            // while SELECT 1; SELECT 2 fails.
            if (ends.Count > 1 || !OnlyComments(sql, ends[0] + 1))
                return false;
            // The terminator itself is cut off; without one, the whole text is the candidate.
            stop = ends[0];
        }
        string text = sql[..stop].Trim();
        // This is only a case-insensitive prefix test on the trimmed text, so a comment before
        // SELECT makes it false.
        if (!text.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase)
            && !text.StartsWith("WITH", StringComparison.OrdinalIgnoreCase))
            return false;
        body = text;
        return true;
    }

    static bool OnlyComments(string text, int from)
    {
        foreach (string line in text[from..].Split('\n'))
        {
            string trimmed = line.Trim();
            // Only empty lines and lines starting with -- count here; block comments are not
            // recognized.
            if (trimmed.Length > 0 && !trimmed.StartsWith("--", StringComparison.Ordinal))
                return false;
        }
        return true;
    }

    /// <summary>0-based line a character offset falls on.</summary>
    public static int LineOf(string text, int offset)
    {
        int line = 0;
        // Counts newlines strictly before offset, so an offset past the end gives the number of
        // the last line.
        for (int i = 0; i < offset && i < text.Length; i++)
            if (text[i] == '\n')
                line++;
        return line;
    }

    /// <summary>True when the text at a terminator is only whitespace or a trailing
    /// comment, so the statement of the line it ends ends with it too.</summary>
    static bool OnlyTrivia(string text, int from, int to)
    {
        string rest = text[from..to].TrimStart();
        // For example, "; -- done" passes after the terminator, but "; SELECT 2" does not.
        return rest.Length == 0 || rest.StartsWith("--", StringComparison.Ordinal);
    }

    /// <summary>Offsets of the statement-terminating semicolons, outside literals,
    /// comments and CASE ... END / BEGIN ... END blocks. A BEGIN opens a block only
    /// when no transaction keyword follows it.</summary>
    static List<int> StatementEnds(string text)
    {
        var ends = new List<int>();
        // Nesting depth of CASE and block BEGIN against END; semicolons count only at depth 0.
        int block = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // Quote, double quote and backtick close on the same character, and a doubled one, as
            // in 'it''s', is an escape. [ closes on ] with no escape. An unclosed one swallows the
            // rest of the text.
            if (c is '\'' or '"' or '`' or '[')
            {
                char end = c == '[' ? ']' : c;
                i++;
                while (i < text.Length)
                {
                    if (text[i] == end)
                    {
                        if (end == ']' || i + 1 >= text.Length || text[i + 1] != end)
                            break;
                        i++;
                    }
                    i++;
                }
                continue;
            }
            // A line comment skips to the newline, which the loop's increment then steps over.
            if (c == '-' && i + 1 < text.Length && text[i + 1] == '-')
            {
                while (i < text.Length && text[i] != '\n')
                    i++;
                continue;
            }
            if (c == '/' && i + 1 < text.Length && text[i + 1] == '*')
            {
                int end = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                // An unclosed block comment runs to the end; otherwise i lands on the closing /
                // and the loop's increment moves past it.
                i = end < 0 ? text.Length : end + 1;
                continue;
            }
            if (char.IsLetter(c) || c == '_')
            {
                int start = i;
                while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_'))
                    i++;
                ReadOnlySpan<char> word = text.AsSpan(start, i - start);
                // In CREATE TRIGGER ... BEGIN INSERT ...; END; the inner semicolon sits at depth 1
                // and is ignored, while the final one is recorded.
                if (word.Equals("CASE", StringComparison.OrdinalIgnoreCase)
                    || (word.Equals("BEGIN", StringComparison.OrdinalIgnoreCase)
                        && !StartsTransaction(text, i)))
                    block++;
                else if (word.Equals("END", StringComparison.OrdinalIgnoreCase) && block > 0)
                    block--;
                // The scan stopped on the character after the word; stepping back lets the loop's
                // increment land on it instead of skipping it.
                i--;
                continue;
            }
            if (c == ';' && block == 0)
                ends.Add(i);
        }
        return ends;
    }

    static bool StartsTransaction(string text, int after)
    {
        int i = after;
        while (i < text.Length && char.IsWhiteSpace(text[i]))
            i++;
        // A bare BEGIN, at the end of the text or directly before a semicolon, is a transaction
        // start and opens no block.
        if (i >= text.Length || text[i] == ';')
            return true;
        int start = i;
        while (i < text.Length && char.IsLetter(text[i]))
            i++;
        ReadOnlySpan<char> word = text.AsSpan(start, i - start);
        // Otherwise only these four following words mark a transaction; any other word, such as
        // INSERT, makes BEGIN open a block.
        return word.Equals("TRANSACTION", StringComparison.OrdinalIgnoreCase)
            || word.Equals("DEFERRED", StringComparison.OrdinalIgnoreCase)
            || word.Equals("IMMEDIATE", StringComparison.OrdinalIgnoreCase)
            || word.Equals("EXCLUSIVE", StringComparison.OrdinalIgnoreCase);
    }
}
