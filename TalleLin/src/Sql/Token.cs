/*
 * A lexer token held as an immutable value: its kind, text, position and whether it was quoted.
 * Its helpers let the parser test for keywords and names case-insensitively, while quoting keeps a
 * word out of keyword checks.
 */
#nullable enable

namespace TalleLin.Sql;

/// <summary>Makes a token's kind explicit at the comparison site instead of burying it in a tuple pattern.</summary>
internal readonly record struct Token(TokenKind Kind, string Text, SourcePosition Position, bool Quoted = false)
{
    /// <summary>Whether this token reads as the given keyword. A quoted token is never a keyword.</summary>
    public bool IsKeyword(string keyword) =>
        Kind == TokenKind.Identifier && !Quoted && Text.Equals(keyword, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether the token is usable as an object or column name: any quoted identifier, or an unquoted
    /// word that is not reserved.
    /// </summary>
    public bool IsName => Kind == TokenKind.Identifier && (Quoted || !SqlKeywords.IsReserved(Text));

    /// <summary>
    /// Debug text, e.g. an unquoted identifier token with text select prints as Identifier 'select'
    /// followed by @ and its position.
    /// </summary>
    public override string ToString() => $"{Kind} '{Text}' @{Position}";
}
