/*
 * Builds the text and error values for SQL syntax errors, and turns tokens back into readable
 * words for those messages. At formats the detail in the invariant culture, inserts it with the
 * line and column into a resource template, and carries the position and code on the exception.
 * Describe picks a wording per token kind and shortens long text. Symbol maps punctuation kinds
 * back to their spelling.
 */
using System.Globalization;
using TalleLin.Engine;
using TalleLin.Resources;

namespace TalleLin.Sql;

/// <summary>
/// Syntax-error construction kept separate from lexing and parsing control flow: messages carry position, and the host language
/// controls stack buildup, and every parse must return the same exception text for a given input. Size and depth limits also live
/// here, because hostile statements are rejected before any allocation proportional to their length or nesting.
/// </summary>
internal static class SqlErrors
{
    /// <summary>The longest statement accepted, in UTF-16 units.</summary>
    public const int MaxStatementLength = 100 * 1024 * 1024;

    /// <summary>The deepest recursion allowed while parsing one statement, counted in expression nestings.</summary>
    public const int MaxExpressionDepth = 1000;

    /// <summary>A syntax error at the given position, mapping to the invalid-SQL error value.</summary>
    public static EngineException At(SourcePosition position, SqlErrorCode code, string format, params ReadOnlySpan<object> args)
    {
        // With no arguments the format string is used as-is. Braces in it are then never read as
        // placeholders.
        var detail = args.IsEmpty ? format : string.Format(CultureInfo.InvariantCulture, format, args);
        // The position is embedded in the message and also kept as separate fields. The cast turns
        // the error code into the exception's integer code.
        return new EngineException(
            string.Format(CultureInfo.InvariantCulture, EngineMessages.SqlErrorAt, detail, position.Line, position.Column),
            position.Line, position.Column, (int)code);
    }

    /// <summary>Describes a token for an error message.</summary>
    public static string Describe(in Token token)
    {
        // Arm order matters. The quoted check comes before the reserved-word check, so a quoted
        // keyword is described as a name. An unquoted reserved word is shown in upper case without
        // quotes.
        return token.Kind switch
        {
            TokenKind.EndOfInput => EngineMessages.SqlTokenEnd,
            TokenKind.Identifier when token.Quoted => string.Format(CultureInfo.InvariantCulture, EngineMessages.SqlTokenQuotedName, Shorten(token.Text)),
            TokenKind.Identifier when SqlKeywords.IsReserved(token.Text) => token.Text.ToUpperInvariant(),
            TokenKind.Identifier => "'" + Shorten(token.Text) + "'",
            TokenKind.String => string.Format(CultureInfo.InvariantCulture, EngineMessages.SqlTokenText, Shorten(token.Text)),
            TokenKind.Parameter => string.Format(CultureInfo.InvariantCulture, EngineMessages.SqlTokenParameter, Shorten(token.Text)),
            TokenKind.Blob => EngineMessages.SqlTokenBlob,
            TokenKind.Integer or TokenKind.Decimal or TokenKind.Real => string.Format(CultureInfo.InvariantCulture, EngineMessages.SqlTokenNumber, Shorten(token.Text)),
            _ => "'" + Symbol(token.Kind) + "'"
        };
    }

    /// <summary>The spelling of an operator or punctuation token as the parser describes what it wanted.</summary>
    public static string Symbol(TokenKind kind)
    {
        // Kinds without a listed spelling fall back to the enum member's name.
        return kind switch
        {
            TokenKind.LeftParen => "(",
            TokenKind.RightParen => ")",
            TokenKind.Comma => ",",
            TokenKind.Semicolon => ";",
            TokenKind.Dot => ".",
            TokenKind.Star => "*",
            TokenKind.Plus => "+",
            TokenKind.Minus => "-",
            TokenKind.Slash => "/",
            TokenKind.Percent => "%",
            TokenKind.Concat => "||",
            TokenKind.Equal => "=",
            TokenKind.NotEqual => "<>",
            TokenKind.Less => "<",
            TokenKind.LessOrEqual => "<=",
            TokenKind.Greater => ">",
            TokenKind.GreaterOrEqual => ">=",
            _ => kind.ToString()
        };
    }

    /// <summary>Formats a message with one argument in the invariant culture.</summary>
    private static string Format(string format, string arg)
    {
        return string.Format(CultureInfo.InvariantCulture, format, arg);
    }

    /// <summary>Names huge tokens by their leading text so quoted identifiers cannot consume message pages.</summary>
    private static string Shorten(string text)
    {
        // The result is at most 40 characters: 37 of text plus "...". A 50-character identifier
        // becomes its first 37 characters followed by "...". One of exactly 40 characters is kept
        // whole.
        return text.Length <= 40 ? text : string.Concat(text.AsSpan(0, 37), "...");
    }
}
