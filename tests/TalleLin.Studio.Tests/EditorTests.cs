/*
 * Exercises the editor's text services on plain strings. TextSearch builds a pattern from
 * SearchOptions, then finds matches, steps between them and replaces them; StatementLocator finds
 * the statement around a caret and tells whether a text is a single query.
 */
using TalleLin.Studio.Services;
using Xunit;

namespace TalleLin.Studio.Tests;

public class EditorTests
{
    [Fact]
    public void FindAndReplaceFollowTheOptions()
    {
        const string text = "SELECT id, idx FROM t WHERE ID = 10";
        var words = TextSearch.Build("id", new SearchOptions(MatchCase: false, WholeWord: true, UseRegex: false), out _)!;
        var matches = TextSearch.FindAll(text, words);
        var regex = new SearchOptions(false, false, true);
        var digits = TextSearch.Build(@"(\d)(\d)", regex, out _)!;

        // A whole-word search that ignores case finds "id" at 7 and "ID" at 28, but skips the "id"
        // inside "idx" at 11.
        Assert.Equal(new[] { new TextMatch(7, 2), new TextMatch(28, 2) }, matches);
        // Stepping forward from past the last match wraps to the first match, and stepping back
        // from the first wraps to the last. IndexOf gives the match's one-based position.
        Assert.Equal(new TextMatch(7, 2), TextSearch.Next(matches, 29, backwards: false));
        Assert.Equal(new TextMatch(28, 2), TextSearch.Next(matches, 7, backwards: true));
        Assert.Equal(2, TextSearch.IndexOf(matches, 28));
        Assert.Single(TextSearch.FindAll(text, TextSearch.Build("id", new SearchOptions(true, true, false), out _)!));
        Assert.Equal(("SELECT id, idx FROM t WHERE ID = 01", 1), TextSearch.ReplaceAll(text, digits, "$2$1", regex));
        // With UseRegex off the replacement is inserted as written, so "10" becomes the literal
        // "$2$1".
        Assert.Equal(("SELECT id, idx FROM t WHERE ID = $2$1", 1), TextSearch.ReplaceAll(text, digits, "$2$1", new SearchOptions(false, false, false)));
        Assert.Null(TextSearch.Build("(", regex, out var error));
        Assert.NotNull(error);
    }

    [Fact]
    public void CaretPicksTheWholeStatementAroundItsLine()
    {
        const string script = "SELECT 1;\nCREATE TRIGGER tr AFTER INSERT ON t BEGIN\n  INSERT INTO log VALUES (';');\nEND;\n\nSELECT 2; -- two\n";

        var (start, length) = StatementLocator.AtLine(script, script.IndexOf("INSERT INTO", StringComparison.Ordinal));

        // The semicolons inside the trigger body and inside the quoted ';' do not end the
        // statement, which runs through END;.
        Assert.Equal("CREATE TRIGGER tr AFTER INSERT ON t BEGIN\n  INSERT INTO log VALUES (';');\nEND;", script.Substring(start, length));
        Assert.Equal(1, StatementLocator.LineOf(script, start));
        Assert.Equal(0, StatementLocator.AtLine(script, script.IndexOf("\n\n", StringComparison.Ordinal) + 1).Length);
        Assert.True(StatementLocator.IsSingleQuery("SELECT 2; -- two\n", out var body));
        Assert.Equal("SELECT 2", body);
        Assert.False(StatementLocator.IsSingleQuery("SELECT 1; SELECT 2", out _));
        Assert.False(StatementLocator.IsSingleQuery("DELETE FROM t", out _));
    }
}
