/*
 * Compiles a CONTAINS query string into an immutable tree of Words, And, Or and Not nodes with a
 * recursive-descent Parser, and caches the latest compilation per thread, keyed by the exact query
 * text. Matching splits the searched text into runs of letters and digits. It checks each leaf
 * against consecutive words, folding the text's characters with the same Fold that folded the
 * terms at compile time. Rank and Highlight reuse Split and MatchesAt, then visit only the leaves
 * that are not under a NOT. Instances come only from Get, and no method changes one after it is
 * built.
 */
using TalleLin.Collations;
using TalleLin.Engine;
using TalleLin.Resources;
using TalleLin.Sql;

namespace TalleLin.Functions;

/// <summary>
/// The compiled form of a CONTAINS condition — the<c>AND</c>/<c>OR</c>/<c>NOT</c>
/// <c>(&quot;…&quot;)</c> mini-language.  Immutable and shared: the last compiled query is
/// cached per thread.  Matching runs over the same word-folded form the full-text index stems
/// from, so a hit found here agrees with a probe of the index.
/// </summary>
internal sealed class FullTextQuery
{
    /// <summary>
    /// Each thread has its own slot, starting null, so no locking is needed for the shared
    /// immutable query; it holds a single entry, so alternating two query texts recompiles on every
    /// call.
    /// </summary>
    [ThreadStatic] private static (string Text, FullTextQuery Compiled)? t_last;
    private readonly Node _root;

    private FullTextQuery(Node root) => _root = root;

    /// <summary>Compiles the query, throwing notation-level error 2022 when malformed.</summary>
    public static FullTextQuery Get(string text, SourcePosition position)
    {
        var last = t_last;
        // The key is ordinal and ignores position; a malformed text throws before t_last is
        // assigned, so failures are never cached and are re-raised on each call.
        if (last is { } value && string.Equals(value.Text, text, StringComparison.Ordinal))
            return value.Compiled;

        var compiled = new FullTextQuery(new Parser(text, position).ParseQuery());
        t_last = (text, compiled);
        return compiled;
    }

    // lower-cased and accent-stripped letter, digit by digit — the same fold the projection uses
    public static char Fold(char c) => c < Folded.Length ? Folded[c] : char.ToLowerInvariant(c);

    // case- and accent-insensitive
    private static char[] BuildFoldTable()
    {
        // Code points 0 to 383 go through the table; any char at or above 384 skips it and is only
        // lower-cased by ToLowerInvariant.
        var table = new char[384];
        for (int i = 0; i < table.Length; i++)
        {
            var folded = LatinFoldingTable.Base(i);
            table[i] = folded == 'ñ' ? 'n' : folded;
        }
        return table;
    }

    private static readonly char[] Folded = BuildFoldTable();

    /// <summary>True when the text satisfies the query.</summary>
    public bool Matches(string text)
    {
        var words = Split(text);
        return Evaluate(_root, text, words);
    }

    /// <summary>
    /// The relevance — the count of positive term occurrences the text carries; zero for a
    /// non-matching text.  A repeated term counts each occurrence once.
    /// </summary>
    public long Rank(string text)
    {
        var words = Split(text);
        // A failing text ranks zero before any counting: with `cat -dog`, "cat cat" ranks 2 but
        // "cat dog" ranks 0.
        if (!Evaluate(_root, text, words)) return 0;
        long rank = 0;
        // Every start position where a positive leaf matches adds one, and duplicate leaves count
        // separately: query `cat cat` gives the text "cat" a rank of 2.
        foreach (var leaf in Positive(_root))
            for (int w = 0; w < words.Count; w++)
                if (MatchesAt(leaf, text, words, w)) rank += 1;
        return rank;
    }

    // -- Highlighting -------------------------------------------------------------------------------

    /// <summary>
    /// The text with every run of words matched by a<b>positive</b>term highlighted — each such run
    /// wrapped in the caller's<paramref name="open" />/<paramref name="close" />pair.  A run is a
    /// maximal stretch of matched words; an exact-term highlight covers the matched words, a prefix
    /// highlight the whole prefixing word.  The text itself is unchanged.
    /// </summary>
    public string Highlight(string text, string open, string close)
    {
        var words = Split(text);
        bool[] matched = new bool[words.Count];
        foreach (var leaf in Positive(_root))
            for (int w = 0; w < words.Count; w++)
                if (MatchesAt(leaf, text, words, w))
                    for (int k = 0; k < leaf.Terms.Length; k++)
                        matched[w + k] = true;

        var built = new System.Text.StringBuilder(text.Length + 16);
        int copied = 0;
        for (int w = 0; w < words.Count; w++)
        {
            if (!matched[w]) continue;
            // Adjacent flagged words merge into one run even when different leaves matched them,
            // and the separators between them go inside the markers: "big, cat" becomes open +
            // "big, cat" + close.
            int run = w;
            while (run + 1 < words.Count && matched[run + 1]) run++;
            // The unmatched gap since the previous run is copied through unchanged.
            built.Append(text, copied, words[w].Start - copied).Append(open);
            int end = words[run].Start + words[run].Length;
            built.Append(text, words[w].Start, end - words[w].Start).Append(close);
            copied = end;
            // Skips past the run; the loop's increment then moves to the first word after it.
            w = run;
        }
        built.Append(text, copied, text.Length - copied);
        return built.ToString();
    }

    // -- Matching -----------------------------------------------------------------------------------

    /// <summary>The word runs of<paramref name="text" />: starts and lengths in order.</summary>
    private static List<(int Start, int Length)> Split(string text)
    {
        // Only char.IsLetterOrDigit counts as part of a word, so underscore, apostrophe and hyphen
        // all split words: "don't" yields "don" and "t". An empty text yields no words, so every
        // leaf fails.
        var words = new List<(int Start, int Length)>();
        int i = 0;
        while (i < text.Length)
        {
            if (!char.IsLetterOrDigit(text[i])) { i++; continue; }
            int start = i;
            while (i < text.Length && char.IsLetterOrDigit(text[i])) i++;
            words.Add((start, i - start));
        }
        return words;
    }

    private static bool Evaluate(Node node, string text, List<(int Start, int Length)> words)
    {
        switch (node)
        {
            case And and: return Evaluate(and.Left, text, words) && Evaluate(and.Right, text, words);
            case Or or: return Evaluate(or.Left, text, words) || Evaluate(or.Right, text, words);
            // With short-circuiting, a NOT over a leaf holds on a text that has no words at all.
            case Not not: return !Evaluate(not.Operand, text, words);
        }

        // Only four node kinds exist, so whatever reaches this cast is a Words leaf.
        var leaf = (Words)node;
        for (int w = 0; w < words.Count; w++)
            if (MatchesAt(leaf, text, words, w))
                return true;
        return false;
    }

    // leaf's terms must hit words w.. exactly; a prefix's last term only as a word's own prefix
    private static bool MatchesAt(Words leaf, string text, List<(int Start, int Length)> words, int w)
    {
        // A phrase longer than the words remaining from w cannot fit.
        if (w + leaf.Terms.Length > words.Count)
            return false;
        for (int k = 0; k < leaf.Terms.Length; k++)
        {
            var (start, length) = words[w + k];
            var term = leaf.Terms[k];
            // The last term of a prefix leaf needs a word at least as long as the term; every
            // other term needs the exact length. "comp*" accepts "Computer" (8 ≥ 4), and `"big
            // ca"*` needs "big" and then a word starting with "ca".
            if (leaf.Prefix && k == leaf.Terms.Length - 1
                ? length < term.Length
                : length != term.Length)
                return false;
            // The text is folded char by char here, while the term was folded once in Leaf, and
            // folding keeps the length.
            for (int j = 0; j < term.Length; j++)
                if (Fold(text[start + j]) != term[j])
                    return false;
        }
        return true;
    }

    private static IEnumerable<Words> Positive(Node node)
    {
        // Right is pushed before left, so leaves come out left to right; a Not is never entered,
        // so its subtree is skipped whole.
        var stack = new Stack<Node>();
        stack.Push(node);
        while (stack.Count > 0)
        {
            var current = stack.Pop();
            switch (current)
            {
                case And and: stack.Push(and.Right); stack.Push(and.Left); break;
                case Or or: stack.Push(or.Right); stack.Push(or.Left); break;
                case Words leaf: yield return leaf; break;
                // NOT contributes nothing to relevance and nothing to highlighting
            }
        }
    }

    private abstract class Node;
    // Terms is a phrase's words in order, or one term; Prefix marks a trailing '*'
    private sealed class Words(string[] terms, bool prefix) : Node
    {
        /// <summary>
        /// Never empty, because Leaf throws when no word is found.
        /// </summary>
        public string[] Terms { get; } = terms;
        public bool Prefix { get; } = prefix;
    }
    private sealed class And(Node left, Node right) : Node
    {
        public Node Left { get; } = left;
        public Node Right { get; } = right;
    }
    private sealed class Or(Node left, Node right) : Node
    {
        public Node Left { get; } = left;
        public Node Right { get; } = right;
    }
    private sealed class Not(Node operand) : Node
    {
        public Node Operand { get; } = operand;
    }

    // -- Grammar: OR lowest and left-assoc, AND binds tighter, NOT/(…) highest --------------------
    private sealed class Parser(string text, SourcePosition position)
    {
        private readonly string _text = text;
        private readonly SourcePosition _at = position;
        /// <summary>
        /// The parse cursor, which only moves forward.
        /// </summary>
        private int _i;

        public Node ParseQuery()
        {
            var node = ParseOr();
            SkipSpaces();
            // every fact of the value already holds — the mini-syntax is the whole failure (2022)
            if (_i < _text.Length) throw Bad();
            return node;
        }

        private Node ParseOr()
        {
            var left = ParseAnd();
            // OR is left-associative, so `a OR b OR c` becomes Or(Or(a, b), c). The keyword match
            // is ordinal, so a lowercase "or" is a search word.
            while (Keyword("OR"))
                left = new Or(left, ParseAnd());
            return left;
        }

        private Node ParseAnd()
        {
            var left = ParseUnary();
            while (true)
            {
                SkipSpaces();
                // juxtaposition is AND; also the explicit keyword
                if (_i >= _text.Length || _text[_i] == ')' || PeekKeyword("OR"))
                    break;
                // The explicit AND is optional and its result is ignored, so `a AND b` and `a b`
                // compile alike; a trailing `a AND` fails in ParseUnary on an empty operand.
                Keyword("AND");
                left = new And(left, ParseUnary());
            }
            return left;
        }

        private Node ParseUnary()
        {
            SkipSpaces();
            // The `++_i > 0` clause consumes the '-' and is always true once reached. NOT and '-'
            // nest, so `--cat` is Not(Not(cat)).
            if (Keyword("NOT") || (_i < _text.Length && _text[_i] == '-' && ++_i > 0))
                return new Not(ParseUnary());
            if (_i < _text.Length && _text[_i] == '(')
            {
                _i++;
                var inner = ParseOr();
                SkipSpaces();
                if (_i >= _text.Length || _text[_i] != ')') throw Bad();
                _i++;
                return inner;
            }
            if (_i < _text.Length && _text[_i] == '"')
            {
                // There is no escape: the next quote closes the phrase, and a '*' directly after
                // it makes the phrase's last word a prefix.
                int close = _text.IndexOf('"', _i + 1);
                if (close < 0) throw Bad();
                string phrase = _text[(_i + 1)..close];
                _i = close + 1;
                bool starred = _i < _text.Length && _text[_i] == '*';
                if (starred) _i++;
                return Leaf(phrase, starred);
            }
            int start = _i;
            // A bare token ends only at whitespace, a quote or a parenthesis, so "e-mail" is one
            // token that Leaf splits into the phrase "e", "mail".
            while (_i < _text.Length && !char.IsWhiteSpace(_text[_i]) && _text[_i] is not ('"' or '(' or ')'))
                _i++;
            // This covers "()", "cat OR", a lone "-" and an empty query.
            if (_i == start) throw Bad();            // an empty operand, in whatever position
            string word = _text[start.._i];
            bool trailing = word.EndsWith('*');
            // Only one trailing '*' is stripped: "comp*" becomes the prefix "comp", and a lone "*"
            // leaves nothing, so Leaf throws.
            return Leaf(trailing ? word[..^1] : word, trailing);
        }

        // one leaf's words as folded strings; a leaf matching no word at all is malformed text
        private Words Leaf(string raw, bool prefix)
        {
            var terms = new List<string>();
            // This uses the same Split as the searched text, so punctuation inside a phrase is
            // ignored: "Big-Cat!" gives the terms "big" and "cat".
            foreach (var (start, length) in Split(raw))
            {
                var folded = new char[length];
                for (int k = 0; k < length; k++)
                    folded[k] = Fold(raw[start + k]);
                terms.Add(new string(folded));
            }
            if (terms.Count == 0) throw Bad();
            return new Words(terms.ToArray(), prefix);
        }

        private void SkipSpaces()
        {
            while (_i < _text.Length && char.IsWhiteSpace(_text[_i]))
                _i++;
        }

        // keyword forms: the operator is the whole token — followed by a space, '"', '(', '-' or the text's end
        private bool PeekKeyword(string keyword)
        {
            // This skips spaces even when it returns false. "ORDER" is no keyword because 'D' is
            // not a boundary, while "OR(" and "NOT-x" are.
            SkipSpaces();
            return string.CompareOrdinal(_text, _i, keyword, 0, keyword.Length) == 0
                && (_i + keyword.Length == _text.Length
                    || char.IsWhiteSpace(_text[_i + keyword.Length])
                    || _text[_i + keyword.Length] is ('"' or '(' or '-'));
        }

        private bool Keyword(string keyword)
        {
            if (!PeekKeyword(keyword)) return false;
            _i += keyword.Length;
            return true;
        }

        /// <summary>
        /// The error carries the whole query text and the position given to Get, not the offset
        /// where parsing stopped.
        /// </summary>
        private EngineException Bad() => SqlErrors.At(_at, SqlErrorCode.InvalidArgument, EngineMessages.SqlFtsBadQuery, _text);
    }
}
