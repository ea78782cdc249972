/*
 * Answers the full-text functions row by row. There is no stored full-text index: FTS_MATCH asks
 * Accepts and FTS_RANK asks Rank, and both run the compiled FullTextQuery (cached per thread by its
 * text) over the document text.
 */
using TalleLin.Sql;

namespace TalleLin.Functions;

internal static class FullTextIndexManager
{
    /// <summary>Whether the document satisfies the query; a malformed query is error 2022.</summary>
    public static bool Accepts(string query, string document, SourcePosition position)
        => FullTextQuery.Get(query, position).Matches(document);

    /// <summary>The document's relevance for the query, zero when it does not match.</summary>
    public static long Rank(string query, string document, SourcePosition position)
        => FullTextQuery.Get(query, position).Rank(document);
}
