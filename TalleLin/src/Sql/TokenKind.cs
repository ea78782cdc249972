/*
 * Kinds of SQL token, from end marker, identifiers and literals to punctuation and operators;
 * EndOfInput is first, so it is the default value.
 */
namespace TalleLin.Sql;

internal enum TokenKind
{
    EndOfInput,
    Identifier,
    Integer,
    Decimal,
    Real,
    String,
    Blob,
    Parameter,
    LeftParen,
    RightParen,
    Comma,
    Semicolon,
    Dot,
    Star,
    Plus,
    Minus,
    Slash,
    Percent,
    Concat,
    Equal,
    NotEqual,
    Less,
    LessOrEqual,
    Greater,
    GreaterOrEqual,
    Arrow,
    DoubleArrow
}
