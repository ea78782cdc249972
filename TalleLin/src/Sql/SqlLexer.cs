/*
 * Splits SQL text into tokens in one forward pass. Whitespace, line comments (--) and block
 * comments are skipped; words, "quoted" names, 'strings', X'hex' blobs, numbers, @ $ : parameters
 * and operators each become one token, and the list ends with one EndOfInput token. Positions are
 * counted lazily: At walks the newlines from the last position asked for, so each token costs
 * only its own length. Every malformed form throws an error from SqlErrors.At placed at its start.
 */
using System.Text;
using TalleLin.Resources;

namespace TalleLin.Sql;

/// <summary>
/// The tokenizer behind the parser, the formatter's quoting rule and the session's token scans.
/// Texts longer than <see cref="SqlErrors.MaxStatementLength"/> are refused before any token is made.
/// </summary>
internal sealed class SqlLexer
{
    private readonly string _sql;
    private readonly List<Token> _tokens = new();
    private int _pos;
    /// <summary>The offset up to which newlines have been counted into _line and _lineStart.</summary>
    private int _counted;
    private int _line = 1;
    private int _lineStart;

    private SqlLexer(string sql) => _sql = sql;

    /// <summary>A letter or underscore: the first character of an unquoted name.</summary>
    public static bool IsIdentifierStart(char c) => char.IsLetter(c) || c == '_';

    /// <summary>A letter, digit or underscore: any later character of an unquoted name or parameter.</summary>
    public static bool IsIdentifierPart(char c) => char.IsLetterOrDigit(c) || c == '_';

    /// <summary>The tokens of <paramref name="sql"/>, the last one EndOfInput.</summary>
    /// <exception cref="Engine.EngineException">Malformed or over-long SQL text.</exception>
    public static List<Token> Tokenize(string sql)
    {
        if (sql.Length > SqlErrors.MaxStatementLength)
        {
            throw SqlErrors.At(SourcePosition.Start, SqlErrorCode.StatementTooLong, EngineMessages.SqlStatementTooLong,
                SqlErrors.MaxStatementLength);
        }

        var lexer = new SqlLexer(sql);
        while (lexer.Next())
        {
        }

        return lexer._tokens;
    }

    /// <summary>Reads one token; false once EndOfInput has been added.</summary>
    private bool Next()
    {
        SkipSpaceAndComments();
        int start = _pos;
        if (start == _sql.Length)
        {
            _tokens.Add(new Token(TokenKind.EndOfInput, string.Empty, At(start)));
            return false;
        }

        char c = _sql[start];
        char next = Peek(1);
        if (c is 'x' or 'X' && next == '\'')
        {
            // The token keeps the hex text; the parser turns it into bytes.
            SourcePosition position = At(start);
            _pos++;
            string hex = ReadQuoted('\'', position, SqlErrorCode.UnterminatedString, EngineMessages.SqlUnterminatedString);
            if (hex.Length % 2 != 0 || !hex.All(char.IsAsciiHexDigit))
            {
                throw SqlErrors.At(position, SqlErrorCode.InvalidBlob, EngineMessages.SqlInvalidBlob);
            }

            Add(TokenKind.Blob, hex, position);
        }
        else if (IsIdentifierStart(c))
        {
            while (_pos < _sql.Length && IsIdentifierPart(_sql[_pos]))
            {
                _pos++;
            }

            Add(TokenKind.Identifier, _sql[start.._pos], At(start));
        }
        else if (c == '"')
        {
            SourcePosition position = At(start);
            string name = ReadQuoted('"', position, SqlErrorCode.UnterminatedIdentifier,
                EngineMessages.SqlUnterminatedIdentifier);
            if (name.Length == 0)
            {
                throw SqlErrors.At(position, SqlErrorCode.EmptyIdentifier, EngineMessages.SqlEmptyIdentifier);
            }

            _tokens.Add(new Token(TokenKind.Identifier, name, position, Quoted: true));
        }
        else if (c == '\'')
        {
            SourcePosition position = At(start);
            string text = ReadQuoted('\'', position, SqlErrorCode.UnterminatedString, EngineMessages.SqlUnterminatedString);
            Add(TokenKind.String, text, position);
        }
        else if (char.IsAsciiDigit(c) || c == '.' && char.IsAsciiDigit(next))
        {
            ReadNumber(start);
        }
        else if (c is '@' or '$' or ':')
        {
            // The sigil is dropped: @id, $id and :id all name the parameter id.
            _pos++;
            while (_pos < _sql.Length && IsIdentifierPart(_sql[_pos]))
            {
                _pos++;
            }

            if (_pos == start + 1)
            {
                throw SqlErrors.At(At(start), SqlErrorCode.InvalidParameter, EngineMessages.SqlInvalidParameter);
            }

            Add(TokenKind.Parameter, _sql[(start + 1).._pos], At(start));
        }
        else if (c == '?')
        {
            throw SqlErrors.At(At(start), SqlErrorCode.InvalidParameter, EngineMessages.SqlPositionalParameter);
        }
        else
        {
            ReadOperator(start, c, next);
        }

        return true;
    }

    /// <summary>Digits [. digits] [e [sign] digits]: Integer, Decimal with a dot, Real with an exponent.</summary>
    private void ReadNumber(int start)
    {
        TokenKind kind = TokenKind.Integer;
        SkipDigits();
        if (Peek(0) == '.')
        {
            _pos++;
            SkipDigits();
            kind = TokenKind.Decimal;
        }

        bool valid = true;
        if (Peek(0) is 'e' or 'E')
        {
            _pos += Peek(1) is '+' or '-' ? 2 : 1;
            valid = char.IsAsciiDigit(Peek(0));
            SkipDigits();
            kind = TokenKind.Real;
        }

        // A number glued to a name, as in 12abc or 1e, is one bad token rather than two good ones.
        if (!valid || IsIdentifierPart(Peek(0)))
        {
            while (IsIdentifierPart(Peek(0)) || Peek(0) == '.')
            {
                _pos++;
            }

            string text = _sql[start.._pos];
            throw SqlErrors.At(At(start), SqlErrorCode.InvalidNumber, EngineMessages.SqlInvalidNumber,
                text.Length > 40 ? text[..37] + "..." : text);
        }

        Add(kind, _sql[start.._pos], At(start));
    }

    /// <summary>Operators and punctuation, longest spelling first; any other character is an error.</summary>
    private void ReadOperator(int start, char c, char next)
    {
        (TokenKind kind, int length) = c switch
        {
            '(' => (TokenKind.LeftParen, 1),
            ')' => (TokenKind.RightParen, 1),
            ',' => (TokenKind.Comma, 1),
            ';' => (TokenKind.Semicolon, 1),
            '.' => (TokenKind.Dot, 1),
            '*' => (TokenKind.Star, 1),
            '+' => (TokenKind.Plus, 1),
            '/' => (TokenKind.Slash, 1),
            '%' => (TokenKind.Percent, 1),
            '-' when next == '>' => Peek(2) == '>' ? (TokenKind.DoubleArrow, 3) : (TokenKind.Arrow, 2),
            '-' => (TokenKind.Minus, 1),
            '|' when next == '|' => (TokenKind.Concat, 2),
            '=' => (TokenKind.Equal, next == '=' ? 2 : 1),
            '!' when next == '=' => (TokenKind.NotEqual, 2),
            '<' when next == '=' => (TokenKind.LessOrEqual, 2),
            '<' when next == '>' => (TokenKind.NotEqual, 2),
            '<' => (TokenKind.Less, 1),
            '>' when next == '=' => (TokenKind.GreaterOrEqual, 2),
            '>' => (TokenKind.Greater, 1),
            _ => throw SqlErrors.At(At(start), SqlErrorCode.UnexpectedCharacter, EngineMessages.SqlUnexpectedCharacter,
                _sql.Substring(start, char.IsSurrogatePair(_sql, start) ? 2 : 1)),
        };
        _pos += length;
        Add(kind, _sql.Substring(start, length), At(start));
    }

    /// <summary>
    /// Reads from the opening quote at _pos to its closing one; a doubled quote inside stands for one.
    /// An unclosed text fails at <paramref name="position"/>, where the token starts.
    /// </summary>
    private string ReadQuoted(char quote, SourcePosition position, SqlErrorCode code, string message)
    {
        var text = new StringBuilder();
        int from = _pos + 1;
        while (true)
        {
            int close = _sql.IndexOf(quote, from);
            if (close < 0)
            {
                throw SqlErrors.At(position, code, message);
            }

            text.Append(_sql, from, close - from);
            if (close + 1 < _sql.Length && _sql[close + 1] == quote)
            {
                text.Append(quote);
                from = close + 2;
                continue;
            }

            _pos = close + 1;
            return text.ToString();
        }
    }

    /// <summary>Skips whitespace, -- comments to the end of the line and /* */ comments, which do not nest.</summary>
    private void SkipSpaceAndComments()
    {
        while (_pos < _sql.Length)
        {
            char c = _sql[_pos];
            if (char.IsWhiteSpace(c))
            {
                _pos++;
            }
            else if (c == '-' && Peek(1) == '-')
            {
                int end = _sql.IndexOf('\n', _pos);
                _pos = end < 0 ? _sql.Length : end + 1;
            }
            else if (c == '/' && Peek(1) == '*')
            {
                int end = _sql.IndexOf("*/", _pos + 2, StringComparison.Ordinal);
                if (end < 0)
                {
                    throw SqlErrors.At(At(_pos), SqlErrorCode.UnterminatedComment, EngineMessages.SqlUnterminatedComment);
                }

                _pos = end + 2;
            }
            else
            {
                return;
            }
        }
    }

    private void SkipDigits()
    {
        while (char.IsAsciiDigit(Peek(0)))
        {
            _pos++;
        }
    }

    /// <summary>The character <paramref name="ahead"/> places after _pos, or '\0' past the end.</summary>
    private char Peek(int ahead) => _pos + ahead < _sql.Length ? _sql[_pos + ahead] : '\0';

    private void Add(TokenKind kind, string text, SourcePosition position) => _tokens.Add(new Token(kind, text, position));

    /// <summary>
    /// The position of <paramref name="offset"/>, which is never before one asked for earlier: the
    /// newlines between the two are counted once. Columns count UTF-16 units from 1.
    /// </summary>
    private SourcePosition At(int offset)
    {
        for (; _counted < offset; _counted++)
        {
            if (_sql[_counted] == '\n')
            {
                _line++;
                _lineStart = _counted + 1;
            }
        }

        return new SourcePosition(offset, _line, offset - _lineStart + 1);
    }
}
