/*
 * Converts the token list from SqlLexer into statement and expression nodes by recursive descent,
 * with one method per grammar rule and all methods sharing a single forward-only cursor (_index)
 * over the tokens. Statements are dispatched on their first unquoted word. Expressions descend
 * through a fixed precedence chain from OR down to primaries, and the SELECT, DDL and DML rules
 * call back into that chain for every embedded expression. Two depth guards run alongside: a
 * recursion counter kept by Enter/Leave, and a per-node Depth that Track checks and folds into
 * _maxDepthSeen so a subquery reports its peak to the enclosing expression. Every failure is an
 * EngineException from SqlErrors.At carrying the offending token's position.
 */
using System.Globalization;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using TalleLin.Collations;
using TalleLin.Engine;
using TalleLin.Functions;
using TalleLin.Records;
using TalleLin.Resources;
using TalleLin.Sql.Ast;

namespace TalleLin.Sql;

/// <summary>
/// Recursive-descent parser from SQL text to the syntactic <see cref="SqlStatement"/> tree: the grammar of
/// statements, expressions, SELECT with aliases/wildcards/joins/grouping/ordering/limits/
/// compounds/CTEs, window functions, DDL, DML, transactions, PRAGMA, ATTACH and VACUUM. Nesting is limited
/// to ParserDepthLimit = 1000 levels; when the current thread's stack runs short, the whole parse is retried
/// on its own thread with a 64 MB stack, so a deeply nested expression returns SQL 1202 instead of a native
/// overflow. Grammar that the engine does not support (RIGHT/FULL/NATURAL joins, JOIN ... USING, UPDATE OR,
/// UPDATE ... FROM, INSERT OR FAIL/ROLLBACK, FILTER, named windows, WITHOUT ROWID, STRICT, ...) fails with an
/// explicit diagnostic error 1103 — which form and at which position — instead of an ambiguous syntax error.
/// </summary>
internal sealed class SqlParser
{
    /// <summary>
    /// Stack size in bytes for the retry thread created by Run: 64 × 1024 × 1024 = 67,108,864.
    /// </summary>
    private const int LargeStackSize = 64 * 1024 * 1024;
    /// <summary>
    /// Shared cap for two guards: the recursion counter _depth, checked in Enter, and the tree
    /// height stored in each node's Depth, checked in Track. Exceeding either yields
    /// ExpressionTooDeep.
    /// </summary>
    private const int ParserDepthLimit = 1000;

    /// <summary>
    /// Produced once by SqlLexer.Tokenize and reused unchanged if Run retries on the large-stack
    /// thread; its last element is what PeekToken clamps to.
    /// </summary>
    private readonly List<Token> _tokens;
    /// <summary>
    /// True only for the instance running on Run's retry thread. It decides whether Enter reports a
    /// stack shortage as SQL error ExpressionTooDeep or escalates it to trigger the retry.
    /// </summary>
    private readonly bool _largeStack;
    /// <summary>
    /// Cursor into _tokens. Current reads it and Advance/Accept move it forward; no code moves it
    /// back.
    /// </summary>
    private int _index;
    /// <summary>
    /// Live count of guarded nesting (full expressions, NOT chains, unary signs, CASE, subqueries);
    /// raised by Enter and lowered by Leave from finally blocks.
    /// </summary>
    private int _depth;
    /// <summary>
    /// Largest node Depth passed to Track since the last reset. ParseSelectStatement zeroes it per
    /// statement, and ParseSubquery saves, zeroes and restores it to measure one subquery on its
    /// own.
    /// </summary>
    private int _maxDepthSeen;

    /// <summary>
    /// Private: only Run creates instances, one per parse attempt, so the cursor and depth counters
    /// start fresh on a retry.
    /// </summary>
    private SqlParser(List<Token> tokens, bool largeStack)
    {
        _tokens = tokens;
        _largeStack = largeStack;
    }

    /// <summary>
    /// Parses a script of SQL statements separated by ';'.
    /// </summary>
    /// <exception cref="EngineException">Invalid SQL text.</exception>
    public static IReadOnlyList<SqlStatement> ParseScript(string sql) => Run(sql, static parser => parser.ParseAll());

    /// <summary>
    /// Parses exactly one statement; empty text or several statements are errors.
    /// </summary>
    /// <exception cref="EngineException">Invalid SQL text.</exception>
    public static SqlStatement ParseStatement(string sql)
    {
        // Parsed as a script so ';' separators are handled; a single trailing ';' is skipped by
        // ParseAll and does not count as a second statement, so "SELECT 1;" is one statement.
        IReadOnlyList<SqlStatement> statements = ParseScript(sql);
        if (statements.Count == 0)
        {
            // Text made only of semicolons, such as ";;", also yields zero statements and ends up
            // here.
            throw SqlErrors.At(SourcePosition.Start, SqlErrorCode.EmptyStatement, EngineMessages.SqlEmptyStatement);
        }

        if (statements.Count > 1)
        {
            // Reported at the start of the second statement: for "SELECT 1; SELECT 2" the error
            // points at the second SELECT.
            throw SqlErrors.At(statements[1].Position, SqlErrorCode.MultipleStatements, EngineMessages.SqlMultipleStatements);
        }

        return statements[0];
    }

    /// <summary>
    /// Parses a complete expression text (the indexed computed columns and expression index: the expression
    /// is persisted as text and re-parsed when the index is loaded).
    /// </summary>
    /// <exception cref="EngineException">Invalid SQL text.</exception>
    public static SqlExpression ParseExpressionText(string sql) => Run(
        sql,
        static parser =>
        {
            // Calls ParseExpression directly without ParseAll, so ';' is no separator here; any
            // leftover token, including ';', fails the end check below.
            SqlExpression expression = parser.ParseExpression();
            if (parser.Current.Kind != TokenKind.EndOfInput)
            {
                throw parser.Unexpected(EngineMessages.SqlTokenEnd);
            }

            return expression;
        });

    private static T Run<T>(string sql, Func<SqlParser, T> parse)
    {
        // Lexing runs once, outside the try, so lexer errors surface directly and are never
        // retried on the large-stack thread.
        List<Token> tokens = SqlLexer.Tokenize(sql);
        try
        {
            // First attempt on the caller's thread. If Enter throws
            // InsufficientExecutionStackException, the catch below restarts from the first token
            // with a new parser instead of resuming.
            return parse(new SqlParser(tokens, largeStack: false));
        }
        catch (InsufficientExecutionStackException)
        {
            // Written by the thread lambda and read only after Join, which guarantees the writes
            // are visible to this thread.
            T? result = default;
            ExceptionDispatchInfo? error = null;
            var thread = new Thread(
                () =>
                {
                    try
                    {
                        result = parse(new SqlParser(tokens, largeStack: true));
                    }
                    catch (Exception exception)
                    {
                        // Every exception, SQL errors included, is captured rather than allowed to
                        // escape on the worker thread, where an unhandled exception would
                        // terminate the process.
                        error = ExceptionDispatchInfo.Capture(exception);
                    }
                },
                LargeStackSize)
            {
                // Background, so this thread never keeps the process alive; the caller blocks on
                // Join regardless.
                IsBackground = true,
                Name = "TalleLin SQL parser",
            };
            thread.Start();
            // Synchronous wait: callers see a blocking parse with the same result or exception
            // either way.
            thread.Join();
            // ExceptionDispatchInfo.Throw rethrows the captured exception on the caller's thread
            // with its original stack trace; when nothing failed it is skipped and result holds
            // the parse.
            error?.Throw();
            return result!;
        }
    }

    /// <summary>
    /// Loop shape: skip any run of ';', stop at end of input, parse one statement, then require ';'
    /// or the end. ";SELECT 1;;SELECT 2" yields two statements, while "SELECT 1 SELECT 2" fails at
    /// the second SELECT.
    /// </summary>
    private List<SqlStatement> ParseAll()
    {
        var statements = new List<SqlStatement>();
        while (true)
        {
            while (Accept(TokenKind.Semicolon))
            {
            }

            if (Current.Kind == TokenKind.EndOfInput)
            {
                break;
            }

            statements.Add(ParseStatementCore());
            if (Current.Kind != TokenKind.EndOfInput && !Accept(TokenKind.Semicolon))
            {
                throw Unexpected(EngineMessages.SqlWhatEndOfStatement);
            }
        }

        return statements;
    }

    /// <summary>
    /// Reads the token at the cursor. Advance refuses to step past an EndOfInput token, which keeps
    /// the index inside the list.
    /// </summary>
    private Token Current => _tokens[_index];

    /// <summary>
    /// Lookahead clamped to the last token, so peeking beyond the end repeats that token instead of
    /// throwing; PeekToken(0) equals Current.
    /// </summary>
    private Token PeekToken(int ahead = 1) => _tokens[Math.Min(_index + ahead, _tokens.Count - 1)];

    /// <summary>
    /// Statements start only with an unquoted identifier, so a quoted word spelled like a keyword
    /// is rejected; keyword matching is case-insensitive through ToUpperInvariant.
    /// </summary>
    private SqlStatement ParseStatementCore()
    {
        Token start = Current;
        if (start.Kind != TokenKind.Identifier || start.Quoted)
        {
            throw Unexpected(EngineMessages.SqlWhatStatement);
        }

        switch (start.Text.ToUpperInvariant())
        {
            case "SELECT":
                return ParseSelectStatement();
            case "INSERT":
                return ParseInsert();
            case "UPDATE":
                return ParseUpdate();
            case "DELETE":
                return ParseDelete();
            case "CREATE":
                return ParseCreate();
            case "DROP":
                return ParseDrop();
            case "ALTER":
                return ParseAlter();
            case "BEGIN":
                // BEGIN [TRANSACTION]: the optional word is consumed and leaves no trace in the
                // node.
                Advance();
                AcceptKeyword("TRANSACTION");
                return new BeginStatement(start.Position);
            case "COMMIT":
            // END is a synonym for COMMIT and takes the same optional TRANSACTION.
            case "END":
                Advance();
                AcceptKeyword("TRANSACTION");
                return new CommitStatement(start.Position);
            case "ROLLBACK":
                return ParseRollback();
            case "SAVEPOINT":
                Advance();
                return new SavepointStatement(start.Position, ExpectName(EngineMessages.SqlWhatSavepoint));
            case "RELEASE":
                Advance();
                AcceptKeyword("SAVEPOINT");
                // RELEASE [SAVEPOINT] name; the SAVEPOINT word is optional.
                return new ReleaseStatement(start.Position, ExpectName(EngineMessages.SqlWhatSavepoint));
            case "PRAGMA":
                return ParsePragma();
            case "EXPLAIN":
                Advance();
                // EXPLAIN [QUERY PLAN] wraps whatever statement follows by recursing into this
                // dispatcher; the node keeps the EXPLAIN keyword's position.
                if (AcceptKeyword("QUERY"))
                {
                    ExpectKeyword("PLAN");
                }

                return new ExplainStatement(start.Position, ParseStatementCore());
            case "VACUUM":
                return ParseVacuum();
            case "CHECKPOINT":
                Advance();
                return new CheckpointStatement(start.Position);
            case "REINDEX":
                Advance();
                // REINDEX and ANALYZE take an optional, possibly schema-qualified name; without
                // one the target is null.
                return new ReindexStatement(start.Position, Current.IsName ? ParseObjectName(EngineMessages.SqlWhatTable) : null);
            case "ANALYZE":
                Advance();
                return new AnalyzeStatement(start.Position, Current.IsName ? ParseObjectName(EngineMessages.SqlWhatTable) : null);
            case "ATTACH":
                return ParseAttach();
            case "DETACH":
                Advance();
                AcceptKeyword("DATABASE");
                // DETACH [DATABASE] alias: only the alias name is stored.
                return new DetachStatement(start.Position, ExpectName(EngineMessages.SqlWhatAlias));
            case "WITH":
                // A leading WITH can only start a query here: WITH before INSERT, UPDATE or DELETE
                // reaches ParseSelect and fails once the CTE list is not followed by SELECT.
                return ParseSelectStatement();
            // REPLACE INTO table ... = INSERT OR REPLACE.
            case "REPLACE":
                return ParseInsert();
            default:
                throw Unexpected(EngineMessages.SqlWhatStatement);
        }
    }

    /// <summary>
    /// Returns the token it stepped over; at EndOfInput it returns that token and stays put, so
    /// repeated calls at the end do not move the cursor.
    /// </summary>
    private Token Advance()
    {
        Token token = Current;
        if (token.Kind != TokenKind.EndOfInput)
        {
            _index++;
        }

        return token;
    }

    /// <summary>
    /// Tests only the token kind and is used for punctuation; keywords go through AcceptKeyword,
    /// since statements start with identifier tokens.
    /// </summary>
    private bool Accept(TokenKind kind)
    {
        if (Current.Kind != kind)
        {
            return false;
        }

        _index++;
        return true;
    }

    /// <summary>
    /// The error text is the expected symbol in quotes, for example ')' when a closing parenthesis
    /// is missing.
    /// </summary>
    private Token Expect(TokenKind kind)
    {
        if (Current.Kind != kind)
        {
            throw Unexpected("'" + SqlErrors.Symbol(kind) + "'");
        }

        return Advance();
    }

    /// <summary>
    /// Delegates the match to Token.IsKeyword and returns false without moving on a mismatch, which
    /// is how every optional clause in this parser is read.
    /// </summary>
    private bool AcceptKeyword(string keyword)
    {
        if (!Current.IsKeyword(keyword))
        {
            return false;
        }

        _index++;
        return true;
    }

    /// <summary>
    /// Mandatory keyword; the keyword itself becomes the 'expected' text of the error.
    /// </summary>
    private Token ExpectKeyword(string keyword)
    {
        if (!Current.IsKeyword(keyword))
        {
            throw Unexpected(keyword);
        }

        return Advance();
    }

    /// <summary>
    /// Accepts whatever Token.IsName allows and returns its Text; the 'what' text names the
    /// expected item in the error.
    /// </summary>
    private string ExpectName(string what)
    {
        if (!Current.IsName)
        {
            throw Unexpected(what);
        }

        return Advance().Text;
    }

    /// <summary>
    /// One- or two-part name: "main.t" puts main in the first slot and t in the second, while "t"
    /// leaves the first slot null. Both parts use the same 'what' for errors, and the node takes
    /// the first part's position.
    /// </summary>
    private ObjectName ParseObjectName(string what)
    {
        SourcePosition position = Current.Position;
        string first = ExpectName(what);
        if (Accept(TokenKind.Dot))
        {
            return new ObjectName(position, first, ExpectName(what));
        }

        return new ObjectName(position, null, first);
    }

    /// <summary>
    /// Parenthesized, comma-separated, non-empty list; "()" fails on the first ExpectName.
    /// </summary>
    private List<string> ParseNameList(string what)
    {
        Expect(TokenKind.LeftParen);
        var names = new List<string>();
        do
        {
            names.Add(ExpectName(what));
        }
        while (Accept(TokenKind.Comma));

        Expect(TokenKind.RightParen);
        return names;
    }

    /// <summary>
    /// Builds but does not throw the error; callers write throw Unexpected(...). At end of input it
    /// uses UnexpectedEnd with the expectation only, otherwise UnexpectedToken with the
    /// expectation and a description of the token found.
    /// </summary>
    private EngineException Unexpected(string expected)
    {
        Token token = Current;
        if (token.Kind == TokenKind.EndOfInput)
        {
            return SqlErrors.At(token.Position, SqlErrorCode.UnexpectedEnd, EngineMessages.SqlUnexpectedEnd, expected);
        }

        return SqlErrors.At(token.Position, SqlErrorCode.UnexpectedToken, EngineMessages.SqlExpected, expected, SqlErrors.Describe(token));
    }

    /// <summary>
    /// The reported position is the token passed in, which may precede Current, such as the OR of
    /// INSERT OR FAIL.
    /// </summary>
    private static EngineException NotSupported(in Token token, string feature) =>
        SqlErrors.At(token.Position, SqlErrorCode.NotSupported, EngineMessages.SqlNotSupported, feature);

    /// <summary>
    /// Every caller pairs this with Leave in a finally. The counter check runs first, so an
    /// expression wrapped in 1000 parentheses reaches _depth 1001 and fails with ExpressionTooDeep
    /// before the stack probe.
    /// </summary>
    private void Enter()
    {
        _depth++;
        if (_depth > ParserDepthLimit)
        {
            throw SqlErrors.At(Current.Position, SqlErrorCode.ExpressionTooDeep, EngineMessages.SqlExpressionTooDeep, ParserDepthLimit);
        }

        // The depth limit governs the syntactic nesting; native stack exhaustion is detected separately.
        // On the caller's thread it escalates to the parser's large-stack thread; on that thread it is
        // reported as SQL 1202.
        if (!RuntimeHelpers.TryEnsureSufficientExecutionStack())
        {
            if (_largeStack)
            {
                throw SqlErrors.At(Current.Position, SqlErrorCode.ExpressionTooDeep, EngineMessages.SqlExpressionTooDeep, ParserDepthLimit);
            }

            throw new InsufficientExecutionStackException();
        }
    }

    /// <summary>
    /// Lowers the counter only; it runs from finally blocks so the count stays matched when parsing
    /// fails.
    /// </summary>
    private void Leave() => _depth--;

    /// <summary>
    /// Second guard, on tree height rather than recursion: each '+' in a flat sum adds one level of
    /// Depth while _depth stays at 1, so a long enough sum is stopped here.
    /// </summary>
    private T Track<T>(T expression)
        where T : SqlExpression
    {
        if (expression.Depth > ParserDepthLimit)
        {
            throw SqlErrors.At(expression.Position, SqlErrorCode.ExpressionTooDeep, EngineMessages.SqlExpressionTooDeep, ParserDepthLimit);
        }

        // The running peak lets ParseSubquery hand back the deepest node inside a subquery as that
        // subquery's depth.
        _maxDepthSeen = Math.Max(_maxDepthSeen, expression.Depth);
        return expression;
    }

    // ------------------------------------------------------------------------- DDL

    private SqlStatement ParseCreate()
    {
        // TEMP/TEMPORARY is read before the object kind, and INDEX, VIEW and TRIGGER are
        // dispatched only when no TEMP word was read, so only TABLE may follow TEMP.
        Token created = ExpectKeyword("CREATE");
        SourcePosition position = created.Position;
        bool temporary = AcceptKeyword("TEMP") || AcceptKeyword("TEMPORARY");
        if (Current.IsKeyword("TABLE"))
        {
            return ParseCreateTable(position, temporary);
        }

        if (!temporary && (Current.IsKeyword("INDEX") || Current.IsKeyword("UNIQUE")))
        {
            return ParseCreateIndex(position);
        }

        if (!temporary && Current.IsKeyword("VIEW"))
        {
            return ParseCreateView(position);
        }

        if (!temporary && Current.IsKeyword("TRIGGER"))
        {
            return ParseCreateTrigger(position);
        }

        // Reached for VIEW or TRIGGER only after TEMP, and for VIRTUAL always: "CREATE TEMP VIEW
        // v" reports CREATE TEMP VIEW and "CREATE VIRTUAL TABLE" reports CREATE VIRTUAL, both at
        // that keyword.
        foreach (string unsupported in new[] { "VIEW", "TRIGGER", "VIRTUAL" })
        {
            if (Current.IsKeyword(unsupported))
            {
                throw NotSupported(Current, "CREATE " + (temporary ? "TEMP " : string.Empty) + unsupported);
            }
        }

        // After TEMP the only expected word is TABLE; otherwise the generic object-kind message is
        // used.
        throw Unexpected(temporary ? "TABLE" : EngineMessages.SqlWhatCreate);
    }

    /// <summary>
    /// IF must be followed by NOT EXISTS; a bare IF is a syntax error, not a name.
    /// </summary>
    private bool ParseIfNotExists()
    {
        if (!AcceptKeyword("IF"))
        {
            return false;
        }

        ExpectKeyword("NOT");
        ExpectKeyword("EXISTS");
        return true;
    }

    /// <summary>
    /// Used by DROP, where the clause follows the object kind, as in DROP TABLE IF EXISTS t.
    /// </summary>
    private bool ParseIfExists()
    {
        if (!AcceptKeyword("IF"))
        {
            return false;
        }

        ExpectKeyword("EXISTS");
        return true;
    }

    /// <summary>
    /// CREATE [TEMP] TABLE [IF NOT EXISTS] name, then either AS query or a parenthesized list of
    /// columns and table constraints.
    /// </summary>
    private CreateTableStatement ParseCreateTable(SourcePosition position, bool temporary)
    {
        ExpectKeyword("TABLE");
        bool ifNotExists = ParseIfNotExists();
        ObjectName name = ParseObjectName(EngineMessages.SqlWhatTable);

        // The AS form reads no column list or constraints: Columns is empty, Constraints keeps its
        // default, and ParseSelect reads the query with any WITH, compound, ORDER BY and LIMIT.
        if (AcceptKeyword("AS"))
        {
            // CREATE TABLE name AS SELECT ... : column names and types come from the SELECT result.
            return new CreateTableStatement(position)
            {
                Table = name,
                Temporary = temporary,
                IfNotExists = ifNotExists,
                Columns = Array.Empty<ColumnDefinition>(),
                AsSelect = ParseSelect(),
            };
        }

        // Each comma-separated element is a table constraint if it starts with a word from
        // IsTableConstraintStart, otherwise a column definition, so columns and constraints may
        // interleave.
        Expect(TokenKind.LeftParen);
        var columns = new List<ColumnDefinition>();
        var constraints = new List<TableConstraint>();
        do
        {
            if (IsTableConstraintStart())
            {
                constraints.Add(ParseTableConstraint());
            }
            else
            {
                columns.Add(ParseColumnDefinition());
            }
        }
        while (Accept(TokenKind.Comma));

        Expect(TokenKind.RightParen);
        // A list holding only constraints, such as "(PRIMARY KEY (a))", parses but is rejected
        // here, reported at the CREATE keyword.
        if (columns.Count == 0)
        {
            throw SqlErrors.At(position, SqlErrorCode.UnexpectedToken, EngineMessages.SqlExpected, EngineMessages.SqlWhatColumn, ")");
        }

        // WITHOUT ROWID and STRICT table options are not supported: they fail with 1103.
        if (Current.IsKeyword("WITHOUT") || Current.IsKeyword("STRICT"))
        {
            throw NotSupported(Current, Current.Text.ToUpperInvariant());
        }

        return new CreateTableStatement(position)
        {
            Table = name,
            Temporary = temporary,
            IfNotExists = ifNotExists,
            Columns = columns,
            Constraints = constraints,
        };
    }

    /// <summary>
    /// CONSTRAINT is included because a named constraint begins with it; a column whose name reads
    /// as one of these words to Token.IsKeyword is taken as a constraint start.
    /// </summary>
    private bool IsTableConstraintStart() =>
        Current.IsKeyword("CONSTRAINT") || Current.IsKeyword("PRIMARY") || Current.IsKeyword("UNIQUE")
        || Current.IsKeyword("CHECK") || Current.IsKeyword("FOREIGN");

    private ColumnDefinition ParseColumnDefinition()
    {
        SourcePosition position = Current.Position;
        string name = ExpectName(EngineMessages.SqlWhatColumn);
        // The type is skipped only when the name is followed directly by AS or GENERATED, as in "c
        // AS (a + b)"; the check after the loop then requires a generated constraint.
        ColumnType? type = Current.IsKeyword("AS") || Current.IsKeyword("GENERATED") ? null : ParseType();

        var constraints = new List<ColumnConstraint>();
        // Constraints are read until TryParseColumnConstraint finds none, and each new one is
        // compared against every earlier one before it is kept.
        while (TryParseColumnConstraint(out ColumnConstraint? constraint))
        {
            // Contradictory pairs (duplicate clause, NULL/NOT NULL, DEFAULT/GENERATED) are rejected at
            // parse time.
            foreach (ColumnConstraint existing in constraints)
            {
                // CHECK is the exception: a column may carry several CHECK clauses.
                if (existing.Kind == constraint.Kind && constraint.Kind != ColumnConstraintKind.Check)
                {
                    throw SqlErrors.At(constraint.Position, SqlErrorCode.InvalidClause,
                        EngineMessages.SqlDuplicateClause, Describe(constraint.Kind));
                }

                // "x INTEGER NULL NOT NULL" fails here naming both words; a repeated NOT NULL
                // fails one check earlier as a duplicate clause.
                if (existing.Kind is ColumnConstraintKind.Null or ColumnConstraintKind.NotNull
                    && constraint.Kind is ColumnConstraintKind.Null or ColumnConstraintKind.NotNull)
                {
                    throw SqlErrors.At(constraint.Position, SqlErrorCode.InvalidClause,
                        EngineMessages.SqlConflictingClause, "NULL", "NOT NULL");
                }

                if ((existing.Kind == ColumnConstraintKind.Default && constraint.Kind == ColumnConstraintKind.Generated)
                    || (existing.Kind == ColumnConstraintKind.Generated && constraint.Kind == ColumnConstraintKind.Default))
                {
                    throw SqlErrors.At(constraint.Position, SqlErrorCode.InvalidClause,
                        EngineMessages.SqlConflictingClause, "DEFAULT", "GENERATED");
                }
            }

            constraints.Add(constraint);
        }

        // A column without a type is accepted only as a generated column.
        if (type is null && !constraints.Exists(static c => c.Kind == ColumnConstraintKind.Generated))
        {
            throw Unexpected(EngineMessages.SqlWhatType);
        }

        return new ColumnDefinition(position, name, type, constraints);
    }

    /// <summary>
    /// Clause names for diagnostics: three kinds have spelled-out forms, the rest use the
    /// upper-cased enum name, e.g. Default becomes DEFAULT.
    /// </summary>
    private static string Describe(ColumnConstraintKind kind) => kind switch
    {
        ColumnConstraintKind.NotNull => "NOT NULL",
        ColumnConstraintKind.PrimaryKey => "PRIMARY KEY",
        ColumnConstraintKind.Generated => "GENERATED",
        _ => kind.ToString().ToUpperInvariant(),
    };

    /// <summary>
    /// Returns false and consumes nothing when no constraint starts here, which ends the caller's
    /// loop. A CONSTRAINT name prefix commits the parse and must be followed by a constraint. Each
    /// constraint takes the position of its first token, i.e. of CONSTRAINT when present.
    /// </summary>
    private bool TryParseColumnConstraint(out ColumnConstraint? constraint)
    {
        Token start = Current;
        string? name = null;
        if (AcceptKeyword("CONSTRAINT"))
        {
            name = ExpectName(EngineMessages.SqlWhatName);
        }

        Token token = Current;
        SourcePosition position = start.Position;
        if (token.IsKeyword("NOT"))
        {
            Advance();
            ExpectKeyword("NULL");
            constraint = new ColumnConstraint(position, ColumnConstraintKind.NotNull) { Name = name };
            return true;
        }

        if (token.IsKeyword("NULL"))
        {
            Advance();
            constraint = new ColumnConstraint(position, ColumnConstraintKind.Null) { Name = name };
            return true;
        }

        if (token.IsKeyword("DEFAULT"))
        {
            Advance();
            constraint = new ColumnConstraint(position, ColumnConstraintKind.Default) { Name = name, Expression = ParseDefaultValue() };
            return true;
        }

        if (token.IsKeyword("COLLATE"))
        {
            Advance();
            constraint = new ColumnConstraint(position, ColumnConstraintKind.Collate) { Name = name, Collation = ParseCollationName() };
            return true;
        }

        if (token.IsKeyword("PRIMARY"))
        {
            Advance();
            ExpectKeyword("KEY");
            // PRIMARY KEY [ASC|DESC] [AUTOINCREMENT]: DESC is recorded and ASC is consumed as the
            // default.
            bool descending = AcceptKeyword("DESC");
            if (!descending)
            {
                AcceptKeyword("ASC");
            }

            bool autoincrement = AcceptKeyword("AUTOINCREMENT");
            constraint = new ColumnConstraint(position, ColumnConstraintKind.PrimaryKey) { Name = name, Descending = descending, Autoincrement = autoincrement };
            return true;
        }

        if (token.IsKeyword("UNIQUE"))
        {
            Advance();
            constraint = new ColumnConstraint(position, ColumnConstraintKind.Unique) { Name = name };
            return true;
        }

        if (token.IsKeyword("CHECK"))
        {
            Advance();
            // CHECK requires parentheses around a single full expression.
            constraint = new ColumnConstraint(position, ColumnConstraintKind.Check) { Name = name, Expression = ParseParenthesizedExpression() };
            return true;
        }

        if (token.IsKeyword("REFERENCES"))
        {
            // Not advanced here: ParseForeignKeyClause consumes REFERENCES itself and uses that
            // keyword's position.
            constraint = new ColumnConstraint(position, ColumnConstraintKind.References) { Name = name, Reference = ParseForeignKeyClause() };
            return true;
        }

        if (token.IsKeyword("GENERATED") || token.IsKeyword("AS"))
        {
            // Short form "AS (expr)" versus full "GENERATED ALWAYS AS (expr)"; ShortForm records
            // which was written.
            bool shortForm = !token.IsKeyword("GENERATED");
            Advance();
            if (!shortForm)
            {
                ExpectKeyword("ALWAYS");
                ExpectKeyword("AS");
            }

            SqlExpression expression = ParseParenthesizedExpression();
            // STORED sets Stored; VIRTUAL or no keyword both leave it false.
            bool stored = AcceptKeyword("STORED");
            if (!stored)
            {
                AcceptKeyword("VIRTUAL");
            }

            constraint = new ColumnConstraint(position, ColumnConstraintKind.Generated) { Name = name, Expression = expression, Stored = stored, ShortForm = shortForm };
            return true;
        }

        // Only a dangling CONSTRAINT name is an error; otherwise finding no constraint is a normal
        // result.
        if (name is not null)
        {
            throw Unexpected(EngineMessages.SqlWhatConstraint);
        }

        constraint = null;
        return false;
    }

    /// <summary>
    /// Reads a primary, not a full expression, so the value ends at the first operator: "DEFAULT
    /// -5" gives literal -5, "DEFAULT (1 + 2)" works through the parentheses, and "DEFAULT 1 + 2"
    /// stops after 1, leaving '+' for the table's column list to reject.
    /// </summary>
    private SqlExpression ParseDefaultValue()
    {
        // DEFAULT accepts "signed-number, literal-value or (expression)".
        TokenKind kind = Current.Kind;
        if (kind is TokenKind.Plus or TokenKind.Minus)
        {
            Token sign = Advance();
            // A sign over a numeric literal folds into one literal through MakeUnary; over any
            // other primary it builds a unary node.
            return MakeUnary(sign, ParsePrimary());
        }

        return ParsePrimary();
    }

    /// <summary>
    /// Used for CHECK and generated columns; the parentheses are required and are not kept in the
    /// tree.
    /// </summary>
    private SqlExpression ParseParenthesizedExpression()
    {
        Expect(TokenKind.LeftParen);
        SqlExpression expression = ParseExpression();
        Expect(TokenKind.RightParen);
        return expression;
    }

    /// <summary>
    /// REFERENCES parent [(cols)], then ON DELETE and ON UPDATE in either order, each at most once.
    /// An omitted action stays NoAction, an omitted column list is empty, and the parent is a
    /// single unqualified name.
    /// </summary>
    private ForeignKeyClause ParseForeignKeyClause()
    {
        Token references = ExpectKeyword("REFERENCES");
        SourcePosition position = references.Position;
        string parentTable = ExpectName(EngineMessages.SqlWhatTable);
        IReadOnlyList<string> parentColumns = Current.Kind == TokenKind.LeftParen
            ? ParseNameList(EngineMessages.SqlWhatColumn)
            : new List<string>();
        var onDelete = ReferentialAction.NoAction;
        var onUpdate = ReferentialAction.NoAction;
        bool deleteSeen = false;
        bool updateSeen = false;
        while (Current.IsKeyword("ON"))
        {
            Advance();
            Token clause = Current;
            if (AcceptKeyword("DELETE"))
            {
                if (deleteSeen)
                {
                    throw SqlErrors.At(clause.Position, SqlErrorCode.InvalidClause, EngineMessages.SqlDuplicateClause, "ON DELETE");
                }

                deleteSeen = true;
                onDelete = ParseReferentialAction();
            }
            else if (AcceptKeyword("UPDATE"))
            {
                if (updateSeen)
                {
                    throw SqlErrors.At(clause.Position, SqlErrorCode.InvalidClause, EngineMessages.SqlDuplicateClause, "ON UPDATE");
                }

                updateSeen = true;
                onUpdate = ParseReferentialAction();
            }
            else
            {
                // ON must be followed by DELETE or UPDATE.
                throw Unexpected("DELETE o UPDATE");
            }
        }

        // DEFERRABLE and MATCH are detected after the ON clauses and rejected by name at that
        // keyword.
        if (Current.IsKeyword("DEFERRABLE") || Current.IsKeyword("MATCH"))
        {
            throw NotSupported(Current, Current.Text.ToUpperInvariant());
        }

        return new ForeignKeyClause(position, parentTable, parentColumns, onDelete, onUpdate);
    }

    /// <summary>
    /// Maps the four accepted actions. SET DEFAULT is rejected at the SET token, captured before it
    /// was consumed, and NO must be followed by ACTION.
    /// </summary>
    private ReferentialAction ParseReferentialAction()
    {
        Token token = Current;
        if (AcceptKeyword("CASCADE"))
        {
            return ReferentialAction.Cascade;
        }

        if (AcceptKeyword("RESTRICT"))
        {
            return ReferentialAction.Restrict;
        }

        if (AcceptKeyword("SET"))
        {
            if (AcceptKeyword("NULL"))
            {
                return ReferentialAction.SetNull;
            }

            if (Current.IsKeyword("DEFAULT"))
            {
                throw NotSupported(token, "SET DEFAULT");
            }

            throw Unexpected("NULL");
        }

        if (AcceptKeyword("NO"))
        {
            ExpectKeyword("ACTION");
            return ReferentialAction.NoAction;
        }

        throw Unexpected(EngineMessages.SqlWhatReferentialAction);
    }

    /// <summary>
    /// Table-level PRIMARY KEY, UNIQUE, CHECK or FOREIGN KEY, optionally named with CONSTRAINT
    /// name; the node takes the position of its first token.
    /// </summary>
    private TableConstraint ParseTableConstraint()
    {
        SourcePosition position = Current.Position;
        string? name = null;
        if (AcceptKeyword("CONSTRAINT"))
        {
            name = ExpectName(EngineMessages.SqlWhatName);
        }

        if (AcceptKeyword("PRIMARY"))
        {
            ExpectKeyword("KEY");
            return new TableConstraint(position, TableConstraintKind.PrimaryKey) { Name = name, Columns = ParseIndexedColumns() };
        }

        if (AcceptKeyword("UNIQUE"))
        {
            return new TableConstraint(position, TableConstraintKind.Unique) { Name = name, Columns = ParseIndexedColumns() };
        }

        if (AcceptKeyword("CHECK"))
        {
            return new TableConstraint(position, TableConstraintKind.Check) { Name = name, Expression = ParseParenthesizedExpression() };
        }

        if (AcceptKeyword("FOREIGN"))
        {
            ExpectKeyword("KEY");
            // Foreign-key columns are plain names, all given the position of the opening
            // parenthesis, with no collation and ascending order.
            SourcePosition columnPosition = Current.Position;
            IReadOnlyList<string> columnNames = ParseNameList(EngineMessages.SqlWhatColumn);
            var columns = new List<IndexedColumn>(columnNames.Count);
            foreach (string columnName in columnNames)
            {
                columns.Add(new IndexedColumn(columnPosition, columnName, null, false));
            }

            return new TableConstraint(position, TableConstraintKind.ForeignKey)
            {
                Name = name,
                Columns = columns,
                Reference = ParseForeignKeyClause(),
            };
        }

        // Reached only after a CONSTRAINT name with no recognizable kind, because both callers
        // check IsTableConstraintStart first.
        throw Unexpected(EngineMessages.SqlWhatConstraint);
    }

    /// <summary>
    /// Column list of PRIMARY KEY and UNIQUE table constraints; each element is a name with
    /// optional COLLATE and direction.
    /// </summary>
    private List<IndexedColumn> ParseIndexedColumns()
    {
        Expect(TokenKind.LeftParen);
        var columns = new List<IndexedColumn>();
        do
        {
            // Element: name [COLLATE ...] [ASC|DESC]; expressions are not accepted in a table constraint.
            SourcePosition position = Current.Position;
            string name = ExpectName(EngineMessages.SqlWhatColumn);
            // '(' or '.' right after the name would make it a call or a qualified name, i.e. an
            // expression element, which only CREATE INDEX accepts.
            if (Current.Kind == TokenKind.LeftParen || Current.Kind == TokenKind.Dot)
            {
                throw NotSupported(Current, "CREATE INDEX ... (expresión)");
            }

            CollationKind? collation = null;
            if (AcceptKeyword("COLLATE"))
            {
                collation = ParseCollationName();
            }

            bool descending = AcceptKeyword("DESC");
            if (!descending)
            {
                AcceptKeyword("ASC");
            }

            columns.Add(new IndexedColumn(position, name, collation, descending));
        }
        while (Accept(TokenKind.Comma));

        Expect(TokenKind.RightParen);
        return columns;
    }

    /// <summary>
    /// Entered with Current on UNIQUE or INDEX. The index name may be qualified, the table is a
    /// single unqualified name, and WHERE makes a partial index with a full expression.
    /// </summary>
    private CreateIndexStatement ParseCreateIndex(SourcePosition position)
    {
        bool unique = AcceptKeyword("UNIQUE");
        ExpectKeyword("INDEX");
        bool ifNotExists = ParseIfNotExists();
        ObjectName index = ParseObjectName(EngineMessages.SqlWhatIndex);
        ExpectKeyword("ON");
        string table = ExpectName(EngineMessages.SqlWhatTable);
        List<IndexedColumn> columns = ParseIndexElements();
        SqlExpression? where = null;
        if (AcceptKeyword("WHERE"))
        {
            where = ParseExpression();
        }

        return new CreateIndexStatement(position)
        {
            Index = index,
            Table = table,
            Unique = unique,
            IfNotExists = ifNotExists,
            Columns = columns,
            Where = where,
        };
    }

    // Element of an index: bare column name or expression (ON t(lower(name) COLLATE NOCASE DESC)).
    private List<IndexedColumn> ParseIndexElements()
    {
        Expect(TokenKind.LeftParen);
        var columns = new List<IndexedColumn>();
        do
        {
            SourcePosition position = Current.Position;

            // A bare name followed by ',' or ')' or a post-modifier keyword stays a plain column; everything
            // else is an expression index. The expression is kept alongside its canonical SQL, so a COLLATE
            // folded in below renders next to (not inside) the computed column.
            SqlExpression? expression = null;
            Token next = PeekToken(1);
            bool bareName = Current.IsName
                && (next.Kind == TokenKind.Comma || next.Kind == TokenKind.RightParen || next.IsKeyword("COLLATE")
                    || next.IsKeyword("ASC") || next.IsKeyword("DESC"));
            string name;
            if (bareName)
            {
                name = ExpectName(EngineMessages.SqlWhatColumn);
            }
            else
            {
                expression = ParseExpression();
                // ParsePostfix binds COLLATE to its operand, so "lower(name) COLLATE NOCASE DESC"
                // arrives as a CollateExpression; it is unwrapped so the stored text and
                // expression exclude the collation, which goes into its own field, and DESC is
                // then read by FinishIndexedColumn.
                if (expression is CollateExpression directCollate)
                {
                    expression = directCollate.Operand;
                    columns.Add(FinishIndexedColumn(position, SqlFormatter.Format(expression), directCollate.Collation, expression));
                    continue;
                }

                // For an expression element the name is SqlFormatter's rendering of the
                // expression.
                name = SqlFormatter.Format(expression);
            }

            CollationKind? collation = null;
            // After a bare name this reads "name COLLATE x". After an expression it usually finds
            // nothing, since a trailing COLLATE is already bound inside: "a + b COLLATE NOCASE"
            // parses as a + (b COLLATE NOCASE) and sets no element collation.
            if (AcceptKeyword("COLLATE"))
            {
                collation = ParseCollationName();
            }

            columns.Add(FinishIndexedColumn(position, name, collation, expression));
        }
        while (Accept(TokenKind.Comma));

        Expect(TokenKind.RightParen);
        return columns;
    }

    /// <summary>
    /// DROP kind [IF EXISTS] name for tables, indexes, views and triggers, each name possibly
    /// schema-qualified; any other word reuses the CREATE object-kind message.
    /// </summary>
    private SqlStatement ParseDrop()
    {
        SourcePosition position = ExpectKeyword("DROP").Position;
        if (AcceptKeyword("TABLE"))
        {
            bool ifExists = ParseIfExists();
            return new DropTableStatement(position, ParseObjectName(EngineMessages.SqlWhatTable), ifExists);
        }

        if (AcceptKeyword("INDEX"))
        {
            bool ifExists = ParseIfExists();
            return new DropIndexStatement(position, ParseObjectName(EngineMessages.SqlWhatIndex), ifExists);
        }

        if (AcceptKeyword("VIEW"))
        {
            bool ifExists = ParseIfExists();
            return new DropViewStatement(position, ParseObjectName(EngineMessages.SqlWhatView), ifExists);
        }

        if (AcceptKeyword("TRIGGER"))
        {
            bool ifExists = ParseIfExists();
            return new DropTriggerStatement(position, ParseObjectName(EngineMessages.SqlWhatTrigger), ifExists);
        }

        throw Unexpected(EngineMessages.SqlWhatCreate);
    }

    /// <summary>
    /// Optional column-name list, then AS and a query that must begin with SELECT or WITH; the
    /// query is parsed as a top-level select, which resets _maxDepthSeen.
    /// </summary>
    private CreateViewStatement ParseCreateView(SourcePosition position)
    {
        ExpectKeyword("VIEW");
        bool ifNotExists = ParseIfNotExists();
        ObjectName view = ParseObjectName(EngineMessages.SqlWhatView);
        IReadOnlyList<string> columns = Current.Kind == TokenKind.LeftParen
            ? ParseNameList(EngineMessages.SqlWhatColumn)
            : new List<string>();
        ExpectKeyword("AS");
        if (!StartsQuery)
        {
            throw Unexpected("SELECT");
        }

        return new CreateViewStatement(position)
        {
            View = view,
            IfNotExists = ifNotExists,
            Columns = columns,
            Select = ParseSelectStatement(),
        };
    }

    /// <summary>
    /// Clause order is fixed: name, BEFORE or AFTER, event, ON table, optional FOR EACH ROW,
    /// optional WHEN, then the BEGIN ... END body.
    /// </summary>
    private CreateTriggerStatement ParseCreateTrigger(SourcePosition position)
    {
        ExpectKeyword("TRIGGER");
        bool ifNotExists = ParseIfNotExists();
        ObjectName trigger = ParseObjectName(EngineMessages.SqlWhatTrigger);
        TriggerTiming timing;
        if (AcceptKeyword("BEFORE"))
        {
            timing = TriggerTiming.Before;
        }
        else if (AcceptKeyword("AFTER"))
        {
            timing = TriggerTiming.After;
        }
        else if (Current.IsKeyword("INSTEAD"))
        {
            throw NotSupported(Current, "INSTEAD OF");
        }
        else
        {
            throw Unexpected("BEFORE, AFTER");
        }

        TriggerEvent eventKind;
        var updateColumns = new List<string>();
        if (AcceptKeyword("INSERT"))
        {
            eventKind = TriggerEvent.Insert;
        }
        else if (AcceptKeyword("DELETE"))
        {
            eventKind = TriggerEvent.Delete;
        }
        else if (AcceptKeyword("UPDATE"))
        {
            eventKind = TriggerEvent.Update;
            // UPDATE OF a, b names the watched columns; without OF the list stays empty.
            if (AcceptKeyword("OF"))
            {
                do
                {
                    updateColumns.Add(ExpectName(EngineMessages.SqlWhatColumn));
                }
                while (Accept(TokenKind.Comma));
            }
        }
        else
        {
            throw Unexpected("INSERT, UPDATE, DELETE");
        }

        // The target table is a single unqualified name.
        ExpectKeyword("ON");
        string table = ExpectName(EngineMessages.SqlWhatTable);

        // FOR EACH ROW is optional: triggers are always row-level.
        if (AcceptKeyword("FOR"))
        {
            ExpectKeyword("EACH");
            ExpectKeyword("ROW");
        }

        SqlExpression? when = null;
        if (AcceptKeyword("WHEN"))
        {
            when = ParseExpression();
        }

        // The body of BEGIN ... END is a list of SELECT/WITH, INSERT, REPLACE, UPDATE or DELETE
        // statements, each terminated by ';'.
        ExpectKeyword("BEGIN");
        var body = new List<SqlStatement>();
        while (!Current.IsKeyword("END"))
        {
            Token first = Current;

            // EOF before END means the block was never closed; any other token that does not start an
            // allowed body statement is reported as an invalid trigger statement.
            if (first.Kind == TokenKind.EndOfInput)
            {
                throw Unexpected("END");
            }

            // The first word is checked before dispatching, so a CREATE or BEGIN in the body is
            // reported as an invalid trigger statement rather than parsed.
            if (!first.IsKeyword("SELECT") && !first.IsKeyword("WITH") && !first.IsKeyword("INSERT")
                && !first.IsKeyword("REPLACE") && !first.IsKeyword("UPDATE") && !first.IsKeyword("DELETE"))
            {
                throw SqlErrors.At(first.Position, SqlErrorCode.InvalidClause, EngineMessages.SqlTriggerStatement);
            }

            body.Add(ParseStatementCore());
            // Each body statement needs its own ';', the last one included: "BEGIN DELETE FROM t
            // END" fails at END.
            Expect(TokenKind.Semicolon);
        }

        ExpectKeyword("END");
        // "BEGIN END" parses but is rejected, reported at the trigger name.
        if (body.Count == 0)
        {
            throw SqlErrors.At(trigger.Position, SqlErrorCode.InvalidClause, EngineMessages.SqlTriggerEmpty, trigger.Name);
        }

        return new CreateTriggerStatement(position)
        {
            Trigger = trigger,
            IfNotExists = ifNotExists,
            Timing = timing,
            Event = eventKind,
            UpdateColumns = updateColumns,
            Table = table,
            When = when,
            Body = body,
        };
    }

    /// <summary>
    /// One action per statement. The action is the token after the table name, and the action node
    /// takes its position.
    /// </summary>
    private AlterTableStatement ParseAlter()
    {
        SourcePosition position = ExpectKeyword("ALTER").Position;
        ExpectKeyword("TABLE");
        ObjectName table = ParseObjectName(EngineMessages.SqlWhatTable);
        Token action = Current;
        SourcePosition actionPosition = action.Position;
        AlterTableAction parsed;
        if (AcceptKeyword("ADD"))
        {
            // ADD is a constraint when the next word starts one; otherwise an optional COLUMN
            // keyword and a full column definition follow.
            if (IsTableConstraintStart())
            {
                parsed = new AlterTableAction(actionPosition, AlterTableActionKind.AddConstraint) { Constraint = ParseTableConstraint() };
            }
            else
            {
                AcceptKeyword("COLUMN");
                parsed = new AlterTableAction(actionPosition, AlterTableActionKind.AddColumn) { NewColumn = ParseColumnDefinition() };
            }
        }
        else if (AcceptKeyword("DROP"))
        {
            if (AcceptKeyword("CONSTRAINT"))
            {
                // DROP CONSTRAINT keeps the constraint name in the Column property.
                parsed = new AlterTableAction(actionPosition, AlterTableActionKind.DropConstraint) { Column = ExpectName(EngineMessages.SqlWhatName) };
            }
            else
            {
                AcceptKeyword("COLUMN");
                parsed = new AlterTableAction(actionPosition, AlterTableActionKind.DropColumn) { Column = ExpectName(EngineMessages.SqlWhatColumn) };
            }
        }
        else if (AcceptKeyword("RENAME"))
        {
            // RENAME TO renames the table; RENAME [COLUMN] old TO new renames a column.
            if (AcceptKeyword("TO"))
            {
                parsed = new AlterTableAction(actionPosition, AlterTableActionKind.RenameTable) { NewName = ExpectName(EngineMessages.SqlWhatTable) };
            }
            else
            {
                AcceptKeyword("COLUMN");
                string previousName = ExpectName(EngineMessages.SqlWhatColumn);
                ExpectKeyword("TO");
                parsed = new AlterTableAction(actionPosition, AlterTableActionKind.RenameColumn) { Column = previousName, NewName = ExpectName(EngineMessages.SqlWhatColumn) };
            }
        }
        else if (AcceptKeyword("ALTER"))
        {
            AcceptKeyword("COLUMN");
            parsed = ParseAlterColumn(actionPosition, ExpectName(EngineMessages.SqlWhatColumn));
        }
        else
        {
            throw Unexpected(EngineMessages.SqlWhatAlterAction);
        }

        return new AlterTableStatement(position, table, parsed);
    }

    private AlterTableAction ParseAlterColumn(SourcePosition at, string column)
    {
        // ALTER TABLE ... ALTER [COLUMN] <name> TYPE <type> | SET NOT NULL | SET DEFAULT | SET COLLATE
        // | DROP NOT NULL | DROP DEFAULT.
        if (AcceptKeyword("TYPE"))
        {
            return new AlterTableAction(at, AlterTableActionKind.AlterColumnType) { Column = column, Type = ParseType() };
        }

        if (AcceptKeyword("SET"))
        {
            if (AcceptKeyword("NOT"))
            {
                ExpectKeyword("NULL");
                return new AlterTableAction(at, AlterTableActionKind.SetNotNull) { Column = column };
            }

            if (AcceptKeyword("DEFAULT"))
            {
                // SET DEFAULT uses the same restricted value grammar as a column's DEFAULT clause.
                return new AlterTableAction(at, AlterTableActionKind.SetDefault) { Column = column, Expression = ParseDefaultValue() };
            }

            if (AcceptKeyword("COLLATE"))
            {
                return new AlterTableAction(at, AlterTableActionKind.SetCollate) { Column = column, Collation = ParseCollationName() };
            }

            throw Unexpected("NOT NULL, DEFAULT o COLLATE");
        }

        if (AcceptKeyword("DROP"))
        {
            if (AcceptKeyword("NOT"))
            {
                ExpectKeyword("NULL");
                return new AlterTableAction(at, AlterTableActionKind.DropNotNull) { Column = column };
            }

            if (AcceptKeyword("DEFAULT"))
            {
                return new AlterTableAction(at, AlterTableActionKind.DropDefault) { Column = column };
            }

            throw Unexpected("NOT NULL o DEFAULT");
        }

        throw Unexpected(EngineMessages.SqlWhatAlterColumnAction);
    }

    // ------------------------------------------------------------------------- expressions

    private SqlExpression ParseExpression()
    {
        // Entry to a full expression. Each call is one level on _depth, so every parenthesized
        // group, argument, list element and clause expression counts.
        Enter();
        try
        {
            return ParseOr();
        }
        finally
        {
            Leave();
        }
    }

    /// <summary>
    /// Lowest precedence, left-associative: "a OR b OR c" builds (a OR b) OR c.
    /// </summary>
    private SqlExpression ParseOr()
    {
        SqlExpression left = ParseAnd();
        while (AcceptKeyword("OR"))
        {
            left = Binary(BinaryOperator.Or, left, ParseAnd());
        }

        return left;
    }

    /// <summary>
    /// AND binds tighter than OR: "a OR b AND c" becomes a OR (b AND c).
    /// </summary>
    private SqlExpression ParseAnd()
    {
        SqlExpression left = ParseNot();
        while (AcceptKeyword("AND"))
        {
            left = Binary(BinaryOperator.And, left, ParseNot());
        }

        return left;
    }

    /// <summary>
    /// Prefix NOT recurses on itself, not through ParseExpression, so it calls Enter/Leave itself;
    /// "NOT NOT x" nests two Not nodes. NOT covers the whole predicate: "NOT a = b" is NOT (a = b).
    /// </summary>
    private SqlExpression ParseNot()
    {
        if (!Current.IsKeyword("NOT"))
        {
            return ParsePredicate();
        }

        SourcePosition position = Advance().Position;
        Enter();
        try
        {
            SqlExpression operand = ParseNot();
            return Track(new UnaryExpression(position, UnaryOperator.Not, operand) { Depth = operand.Depth + 1 });
        }
        finally
        {
            Leave();
        }
    }

    /// <summary>
    /// Comparisons, IS [NOT] NULL and [NOT] LIKE/MATCH/BETWEEN/IN share one level and loop left to
    /// right, so "a = b = c" is (a = b) = c and "a = b IS NULL" is (a = b) IS NULL. Operands come
    /// from the additive level.
    /// </summary>
    private SqlExpression ParsePredicate()
    {
        SqlExpression left = ParseAdditive();
        while (true)
        {
            BinaryOperator? comparison = Current.Kind switch
            {
                TokenKind.Equal => BinaryOperator.Equal,
                TokenKind.NotEqual => BinaryOperator.NotEqual,
                TokenKind.Less => BinaryOperator.Less,
                TokenKind.LessOrEqual => BinaryOperator.LessOrEqual,
                TokenKind.Greater => BinaryOperator.Greater,
                TokenKind.GreaterOrEqual => BinaryOperator.GreaterOrEqual,
                _ => null,
            };
            if (comparison is not null)
            {
                Advance();
                left = Binary(comparison.Value, left, ParseAdditive());
                continue;
            }

            if (Current.IsKeyword("IS"))
            {
                Advance();
                bool negated = AcceptKeyword("NOT");
                // Only NULL may follow IS or IS NOT.
                ExpectKeyword("NULL");
                left = Track(new IsNullExpression(left.Position, left, negated) { Depth = left.Depth + 1 });
                continue;
            }

            // NOT is consumed only when one of the four predicate keywords follows; otherwise it
            // is left in place and the loop ends.
            bool predicateNot = Current.IsKeyword("NOT") && (PeekToken().IsKeyword("LIKE") || PeekToken().IsKeyword("IN")
                || PeekToken().IsKeyword("BETWEEN") || PeekToken().IsKeyword("MATCH"));
            if (predicateNot)
            {
                Advance();
            }

            if (AcceptKeyword("LIKE"))
            {
                SqlExpression pattern = ParseAdditive();
                SqlExpression? escape = AcceptKeyword("ESCAPE") ? ParseAdditive() : null;
                // Depth is one above the deepest of value, pattern and optional ESCAPE operand.
                int depth = Math.Max(left.Depth, Math.Max(pattern.Depth, escape?.Depth ?? 0)) + 1;
                left = Track(new LikeExpression(left.Position, left, pattern, escape, predicateNot) { Depth = depth });
                continue;
            }

            // Full-text MATCH operator: "docs MATCH 'neon'" is rewritten to FTS_MATCH(docs, 'neon'). MATCH is
            // an operator only when negated or followed by a string, a parameter or a name.
            bool matchOperator = Current.IsKeyword("MATCH")
                && (predicateNot || PeekToken().Kind == TokenKind.String
                    || PeekToken().Kind == TokenKind.Parameter || PeekToken().Kind == TokenKind.Identifier
                    || PeekToken().IsName);
            if (matchOperator)
            {
                Advance();
                SqlExpression query = ParseAdditive();

                // FTS_MATCH(document, query): its depth is the children's depth plus one, like any call.
                SqlExpression match = Track(new FunctionCallExpression(left.Position, "FTS_MATCH", new[] { left, query }, false, false)
                {
                    Depth = Math.Max(left.Depth, query.Depth) + 1,
                });
                // NOT MATCH wraps the call in a Not node, since the call has no negated flag.
                left = predicateNot ? Track(new UnaryExpression(left.Position, UnaryOperator.Not, match) { Depth = match.Depth + 1 }) : match;
                continue;
            }

            // Bounds are parsed at the additive level, so this AND is the BETWEEN separator: "x
            // BETWEEN 1 AND 5 AND y" becomes (x BETWEEN 1 AND 5) AND y.
            if (AcceptKeyword("BETWEEN"))
            {
                SqlExpression lower = ParseAdditive();
                ExpectKeyword("AND");
                SqlExpression upper = ParseAdditive();
                left = Track(new BetweenExpression(left.Position, left, lower, upper, predicateNot) { Depth = Math.Max(left.Depth, Math.Max(lower.Depth, upper.Depth)) + 1 });
                continue;
            }

            if (AcceptKeyword("IN"))
            {
                left = ParseIn(left, predicateNot);
                continue;
            }

            break;
        }

        return left;
    }

    /// <summary>
    /// IN takes a subquery or a non-empty value list; "x IN ()" fails on the first ParseExpression.
    /// Each value is a full expression, and the depth is one above the deepest of operand and
    /// values.
    /// </summary>
    private SqlExpression ParseIn(SqlExpression operand, bool negated)
    {
        Expect(TokenKind.LeftParen);
        if (StartsQuery)
        {
            (SelectStatement subquery, int subqueryDepth) = ParseSubquery();
            Expect(TokenKind.RightParen);
            // A subquery contributes the peak depth measured by ParseSubquery, not a node Depth.
            return Track(new InExpression(operand.Position, operand, null, subquery, negated)
            {
                Depth = Math.Max(operand.Depth, subqueryDepth) + 1,
            });
        }

        var values = new List<SqlExpression>();
        int depth = operand.Depth;
        do
        {
            SqlExpression value = ParseExpression();
            depth = Math.Max(depth, value.Depth);
            values.Add(value);
        }
        while (Accept(TokenKind.Comma));

        Expect(TokenKind.RightParen);
        return Track(new InExpression(operand.Position, operand, values, null, negated) { Depth = depth + 1 });
    }

    /// <summary>
    /// Left-associative: "10 - 3 - 2" builds (10 - 3) - 2 = 5, not 10 - (3 - 2) = 9.
    /// </summary>
    private SqlExpression ParseAdditive()
    {
        SqlExpression left = ParseMultiplicative();
        while (true)
        {
            BinaryOperator? op = Current.Kind switch
            {
                TokenKind.Plus => BinaryOperator.Add,
                TokenKind.Minus => BinaryOperator.Subtract,
                _ => null,
            };
            if (op is null)
            {
                return left;
            }

            Advance();
            left = Binary(op.Value, left, ParseMultiplicative());
        }
    }

    /// <summary>
    /// Binds tighter than + and -, but operands come from ParseConcat, so || binds tighter still:
    /// "a * b || c" is a * (b || c).
    /// </summary>
    private SqlExpression ParseMultiplicative()
    {
        SqlExpression left = ParseConcat();
        while (true)
        {
            BinaryOperator? op = Current.Kind switch
            {
                TokenKind.Star => BinaryOperator.Multiply,
                TokenKind.Slash => BinaryOperator.Divide,
                TokenKind.Percent => BinaryOperator.Modulo,
                _ => null,
            };
            if (op is null)
            {
                return left;
            }

            Advance();
            left = Binary(op.Value, left, ParseConcat());
        }
    }

    /// <summary>
    /// ||, -&gt; and -&gt;&gt; share this level, left to right. -&gt; becomes a JSON_QUERY call and
    /// -&gt;&gt; a JSON_EXTRACT call, so "j -&gt; 'a' -&gt;&gt; 'b'" is JSON_EXTRACT(JSON_QUERY(j,
    /// 'a'), 'b').
    /// </summary>
    private SqlExpression ParseConcat()
    {
        SqlExpression left = ParseUnary();
        while (true)
        {
            if (Accept(TokenKind.Concat))
            {
                left = Binary(BinaryOperator.Concat, left, ParseUnary());
                continue;
            }

            if (Current.Kind is TokenKind.Arrow or TokenKind.DoubleArrow)
            {
                Token token = Advance();
                string functionName = token.Kind == TokenKind.Arrow ? "JSON_QUERY" : "JSON_EXTRACT";
                SqlExpression right = ParseUnary();
                left = Track(new FunctionCallExpression(left.Position, functionName, new[] { left, right }, false, false)
                {
                    Depth = Math.Max(left.Depth, right.Depth) + 1,
                });
                continue;
            }

            return left;
        }
    }

    /// <summary>
    /// Signs recurse on themselves and so call Enter/Leave. They bind tighter than ||, so "-a || b"
    /// is (-a) || b, and their operand comes from ParsePostfix, so "-a COLLATE x" is -(a COLLATE
    /// x).
    /// </summary>
    private SqlExpression ParseUnary()
    {
        if (Current.Kind is not TokenKind.Minus and not TokenKind.Plus)
        {
            return ParsePostfix();
        }

        Token sign = Advance();
        Enter();
        try
        {
            SqlExpression operand = ParseUnary();
            // The innermost sign folds first: "- -5" becomes literal -5, then literal 5.
            return MakeUnary(sign, operand);
        }
        finally
        {
            Leave();
        }
    }

    // Leading minus signs over numeric literals are folded at parse time: -1, -9223372036854775808 and
    // -12345678901234567890 become literals instead of unary trees. Non-numeric operands keep the unary
    // tree.
    private SqlExpression MakeUnary(in Token sign, SqlExpression operand)
    {
        // Only Minus over a literal is folded; Plus always yields a node, so "+5" stays Plus(5).
        // The folded literal is built without Track, with the default depth of a fresh literal.
        if (sign.Kind == TokenKind.Minus && operand is LiteralExpression { Value: var value } && TryNegate(value, out DravonixValue negated))
        {
            return new LiteralExpression(sign.Position, negated);
        }

        var op = sign.Kind == TokenKind.Minus ? UnaryOperator.Negate : UnaryOperator.Plus;
        return Track(new UnaryExpression(sign.Position, op, operand) { Depth = operand.Depth + 1 });
    }

    /// <summary>
    /// Negates INTEGER, DECIMAL and REAL values; any other type returns false, so the caller keeps
    /// a Negate node.
    /// </summary>
    private static bool TryNegate(in DravonixValue value, out DravonixValue negated)
    {
        switch (value.Type)
        {
            case DravonixType.Integer:
                if (value.AsInt64() != long.MinValue)
                {
                    negated = DravonixValue.FromInt64(-value.AsInt64());
                    return true;
                }

                // -(long.MinValue) does not fit an INTEGER: it becomes DECIMAL 9223372036854775808.
                negated = DravonixValue.FromDecimal(LongMinMagnitude);
                return true;
            case DravonixType.Decimal:
                // ParseNumber turns 9223372036854775808 into DECIMAL because it exceeds long;
                // negated with scale 0 it becomes INTEGER long.MinValue. 9223372036854775808.0 has
                // scale 1 and stays DECIMAL -9223372036854775808.0.
                if (value.AsDecimal() == LongMinMagnitude && value.AsDecimal().Scale == 0)
                {
                    negated = DravonixValue.FromInt64(long.MinValue);
                    return true;
                }

                negated = DravonixValue.FromDecimal(-value.AsDecimal());
                return true;
            case DravonixType.Real:
                // Double negation flips the sign bit, so 0.0 becomes -0.0.
                negated = DravonixValue.FromDouble(-value.AsDouble());
                return true;
            default:
                negated = default;
                return false;
        }
    }

    // Magnitude 9223372036854775808 (= -(long.MinValue)): its negation is the INTEGER long.MinValue.
    private const decimal LongMinMagnitude = 9223372036854775808m;

    /// <summary>
    /// Postfix operators: <c>expr COLLATE name</c> binds tighter than every binary operator and looser than
    /// unary signs.
    /// </summary>
    private SqlExpression ParsePostfix()
    {
        // Any number of COLLATE suffixes may follow; each wraps the previous node, so the
        // outermost collation is the last one written.
        SqlExpression expression = ParsePrimary();
        while (Current.IsKeyword("COLLATE"))
        {
            Advance();
            CollationKind collation = ParseCollationName();
            expression = Track(new CollateExpression(expression.Position, expression, collation) { Depth = expression.Depth + 1 });
        }

        return expression;
    }

    /// <summary>
    /// Literals, parameters, parenthesized groups and identifier-led forms; anything else,
    /// including a stray operator or end of input, is reported as a missing expression.
    /// </summary>
    private SqlExpression ParsePrimary()
    {
        Token token = Current;
        switch (token.Kind)
        {
            case TokenKind.Integer:
            case TokenKind.Decimal:
            case TokenKind.Real:
                Advance();
                return new LiteralExpression(token.Position, ParseNumber(token));

            case TokenKind.String:
                Advance();
                return new LiteralExpression(token.Position, DravonixValue.FromText(token.Text));

            case TokenKind.Blob:
                Advance();
                // Blob tokens carry their content as hex text, turned into bytes by
                // Convert.FromHexString.
                return new LiteralExpression(token.Position, DravonixValue.FromBlob(Convert.FromHexString(token.Text)));

            case TokenKind.Parameter:
                Advance();
                return new ParameterExpression(token.Position, token.Text);

            case TokenKind.LeftParen:
                return ParseParenthesized();

            case TokenKind.Identifier:
                return ParseIdentifierExpression();

            default:
                throw Unexpected(EngineMessages.SqlWhatExpression);
        }
    }

    /// <summary>
    /// A plain group returns the inner node itself, with no wrapper and no added Depth, so "(a)"
    /// and "a" give the same tree; only its ParseExpression call counts toward _depth. A
    /// parenthesized SELECT or WITH becomes a scalar SubqueryExpression.
    /// </summary>
    private SqlExpression ParseParenthesized()
    {
        Token open = Advance();
        if (StartsQuery)
        {
            (SelectStatement subquery, int subqueryDepth) = ParseSubquery();
            Expect(TokenKind.RightParen);
            return Track(new SubqueryExpression(open.Position, subquery) { Depth = subqueryDepth + 1 });
        }

        SqlExpression expression = ParseExpression();
        Expect(TokenKind.RightParen);
        return expression;
    }

    /// <summary>
    /// Reserved words act only when unquoted, so a quoted NULL is a column name. Other names become
    /// one-, two- or three-part columns, or a call when an unquoted name is followed by '('.
    /// </summary>
    private SqlExpression ParseIdentifierExpression()
    {
        Token token = Current;
        if (!token.Quoted)
        {
            switch (token.Text.ToUpperInvariant())
            {
                case "NULL":
                    Advance();
                    return new LiteralExpression(token.Position, DravonixValue.Null);
                case "TRUE":
                    Advance();
                    return new LiteralExpression(token.Position, DravonixValue.FromBoolean(true));
                case "FALSE":
                    Advance();
                    return new LiteralExpression(token.Position, DravonixValue.FromBoolean(false));
                case "CASE":
                    return ParseCase();
                case "CAST":
                    return ParseCast();
                case "EXISTS":
                    // EXISTS requires parentheses around a query; the node's depth is the
                    // subquery's peak plus one.
                    Advance();
                    Expect(TokenKind.LeftParen);
                    (SelectStatement existsQuery, int existsDepth) = ParseSubquery();
                    Expect(TokenKind.RightParen);
                    return Track(new ExistsExpression(token.Position, existsQuery) { Depth = existsDepth + 1 });
                case "LEFT" or "RIGHT":
                    // Join keywords that double as built-in string functions (LEFT/RIGHT): callable only
                    // in function position; everywhere else they keep the join's own error.
                    if (PeekToken(1).Kind == TokenKind.LeftParen)
                    {
                        return ParseFunctionCall();
                    }

                    break;
            }
        }

        // Tokens that Token.IsName rejects end here as a missing expression.
        if (!token.IsName)
        {
            throw Unexpected(EngineMessages.SqlWhatExpression);
        }

        // A quoted name followed by '(' is not a call: it becomes a column and the '(' is left for
        // the caller.
        if (!token.Quoted && PeekToken(1).Kind == TokenKind.LeftParen)
        {
            return ParseFunctionCall();
        }

        Advance();
        // Parts fill from the right: "c" gives (null, null, c), "t.c" gives (null, t, c) and
        // "s.t.c" gives (s, t, c).
        if (!Accept(TokenKind.Dot))
        {
            return new ColumnExpression(token.Position, null, null, token.Text);
        }

        string second = ExpectName(EngineMessages.SqlWhatColumn);
        if (!Accept(TokenKind.Dot))
        {
            return new ColumnExpression(token.Position, null, token.Text, second);
        }

        return new ColumnExpression(token.Position, token.Text, second, ExpectName(EngineMessages.SqlWhatColumn));
    }

    /// <summary>
    /// Forms: name(*), name(), name([DISTINCT] arg, ...), each optionally followed by OVER (...).
    /// The name is stored upper-cased, and depth is one above the deepest argument or window term.
    /// </summary>
    private SqlExpression ParseFunctionCall()
    {
        Token name = Advance();
        Expect(TokenKind.LeftParen);

        // RAISE(ROLLBACK|ABORT|FAIL, message) / RAISE(IGNORE) inside trigger bodies; the binder enforces
        // the context.
        if (name.Text.ToUpperInvariant() == "RAISE")
        {
            return ParseRaise(name);
        }

        var arguments = new List<SqlExpression>();
        bool distinct = false;
        bool star = false;
        int depth = 0;
        // '*' is accepted only as the sole argument, and DISTINCT only before the first argument.
        if (Accept(TokenKind.Star))
        {
            star = true;
        }
        else if (Current.Kind != TokenKind.RightParen)
        {
            distinct = AcceptKeyword("DISTINCT");
            do
            {
                SqlExpression argument;
                // Applies only to the first argument of DATEADD or DATEDIFF, only to an unquoted
                // identifier followed directly by ',', and only when FunctionRegistry recognizes
                // it as a date part; anything else is an ordinary expression.
                if (arguments.Count == 0 && (name.Text.Equals("DATEADD", StringComparison.OrdinalIgnoreCase)
                    || name.Text.Equals("DATEDIFF", StringComparison.OrdinalIgnoreCase))
                    && Current.Kind == TokenKind.Identifier && !Current.Quoted && PeekToken(1).Kind == TokenKind.Comma
                    && FunctionRegistry.IsDatePartName(Current.Text))
                {
                    // DATEADD(month, 5, d) / DATEDIFF(year, a, b) take the unit as a bare keyword; the token
                    // becomes a lower-case text literal, identical to passing 'month'.
                    Token keyword = Advance();
                    argument = new LiteralExpression(keyword.Position, DravonixValue.FromText(keyword.Text.ToLowerInvariant()));
                }
                else
                {
                    argument = ParseExpression();
                }

                depth = Math.Max(depth, argument.Depth);
                arguments.Add(argument);
            }
            while (Accept(TokenKind.Comma));
        }

        Expect(TokenKind.RightParen);

        // Aggregate filter "agg(args) FILTER (WHERE cond)" is not supported.
        if (Current.IsKeyword("FILTER") && PeekToken().Kind == TokenKind.LeftParen)
        {
            throw NotSupported(Current, "FILTER (WHERE ...)");
        }

        WindowSpec? over = null;
        // OVER is the window keyword only when '(' follows; a name after OVER is refused as a
        // named window.
        if (Current.IsKeyword("OVER") && PeekToken().Kind == TokenKind.LeftParen)
        {
            over = ParseWindowSpec(ref depth);
        }
        else if (Current.IsKeyword("OVER"))
        {
            // OVER named-window is not supported: reject with a precise diagnostic rather than an
            // ambiguous syntax error.
            throw SqlErrors.At(Current.Position, SqlErrorCode.NotSupported, EngineMessages.SqlNotSupported, EngineMessages.SqlFeatureNamedWindow);
        }

        return Track(new FunctionCallExpression(name.Position, name.Text.ToUpperInvariant(), arguments, distinct, star)
        {
            Depth = depth + 1,
            Over = over,
        });
    }

    /// <summary>
    /// Reads OVER ( [PARTITION BY ...] [ORDER BY ...] [frame] ) with the clauses in that order;
    /// depth is passed by reference so partition and ordering terms raise the enclosing call's
    /// depth.
    /// </summary>
    private WindowSpec ParseWindowSpec(ref int depth)
    {
        SourcePosition position = ExpectKeyword("OVER").Position;
        Expect(TokenKind.LeftParen);

        // Referenced/named window (OVER (base), OVER (base PARTITION BY ...)) is not supported: reject it
        // with the precise diagnostic.
        if (Current.IsName)
        {
            Token refName = Current;
            if (!refName.IsKeyword("PARTITION") && !refName.IsKeyword("ORDER") && !refName.IsKeyword("ROWS") && !refName.IsKeyword("RANGE") && !refName.IsKeyword("GROUPS"))
            {
                throw SqlErrors.At(refName.Position, SqlErrorCode.NotSupported, EngineMessages.SqlNotSupported, EngineMessages.SqlFeatureNamedWindow);
            }
        }

        IReadOnlyList<SqlExpression> partitionBy = Array.Empty<SqlExpression>();
        if (AcceptKeyword("PARTITION"))
        {
            ExpectKeyword("BY");
            partitionBy = ParseExpressionList();
            foreach (SqlExpression term in partitionBy)
            {
                depth = Math.Max(depth, term.Depth);
            }
        }

        IReadOnlyList<OrderingTerm> orderBy = Array.Empty<OrderingTerm>();
        if (AcceptKeyword("ORDER"))
        {
            ExpectKeyword("BY");
            orderBy = ParseOrderBy();
            foreach (OrderingTerm term in orderBy)
            {
                depth = Math.Max(depth, term.Expression.Depth);
            }
        }

        WindowFrame? frame = null;
        Token frameKeyword = Current;
        if (frameKeyword.IsKeyword("ROWS") || frameKeyword.IsKeyword("RANGE"))
        {
            Advance();
            var unit = frameKeyword.IsKeyword("ROWS") ? FrameUnit.Rows : FrameUnit.Range;
            FrameBound start;
            FrameBound end;
            if (AcceptKeyword("BETWEEN"))
            {
                start = ParseFrameBound();
                ExpectKeyword("AND");
                end = ParseFrameBound();
            }
            else
            {
                // Single-bound form: "ROWS 2 PRECEDING" means BETWEEN 2 PRECEDING AND CURRENT ROW.
                start = ParseFrameBound();
                end = new FrameBound(FrameBoundKind.CurrentRow, null);
            }

            // Rejects a start of UNBOUNDED FOLLOWING, an end of UNBOUNDED PRECEDING, and any start
            // whose FrameBoundKind value exceeds the end's; that last test depends on the
            // declaration order of FrameBoundKind. The error points at ROWS or RANGE.
            if (start.Kind == FrameBoundKind.UnboundedFollowing || end.Kind is FrameBoundKind.UnboundedPreceding || start.Kind > end.Kind)
            {
                throw SqlErrors.At(frameKeyword.Position, SqlErrorCode.InvalidClause, EngineMessages.SqlWindowFrameInvalid);
            }

            frame = new WindowFrame(frameKeyword.Position, unit, start, end);
        }
        else if (frameKeyword.IsKeyword("GROUPS"))
        {
            // GROUPS frames, and EXCLUDE below, are refused by name at their keyword.
            throw NotSupported(frameKeyword, "GROUPS");
        }

        Token token = Current;
        if (token.IsKeyword("EXCLUDE"))
        {
            throw NotSupported(token, "EXCLUDE");
        }

        Expect(TokenKind.RightParen);
        return new WindowSpec(position)
        {
            PartitionBy = partitionBy,
            OrderBy = orderBy,
            Frame = frame,
        };
    }

    /// <summary>
    /// Offsets are parsed at the additive level, so in "BETWEEN 1 PRECEDING AND 1 FOLLOWING" the
    /// AND is left for the caller; an offset must be followed by PRECEDING or FOLLOWING.
    /// </summary>
    private FrameBound ParseFrameBound()
    {
        if (AcceptKeyword("UNBOUNDED"))
        {
            if (AcceptKeyword("PRECEDING"))
            {
                return new FrameBound(FrameBoundKind.UnboundedPreceding, null);
            }

            ExpectKeyword("FOLLOWING");
            return new FrameBound(FrameBoundKind.UnboundedFollowing, null);
        }

        if (Current.IsKeyword("CURRENT"))
        {
            Advance();
            ExpectKeyword("ROW");
            return new FrameBound(FrameBoundKind.CurrentRow, null);
        }

        SqlExpression offset = ParseAdditive();
        if (AcceptKeyword("PRECEDING"))
        {
            return new FrameBound(FrameBoundKind.Preceding, offset);
        }

        ExpectKeyword("FOLLOWING");
        return new FrameBound(FrameBoundKind.Following, offset);
    }

    /// <summary>
    /// RAISE(ROLLBACK|ABORT|FAIL, message) and RAISE(IGNORE). Parsed as a function call whose first argument
    /// is a text action and whose optional second argument is the diagnostic message.
    /// </summary>
    private SqlExpression ParseRaise(Token nameToken)
    {
        // The action may be a string or an unquoted word and is compared upper-cased, so 'abort'
        // and ABORT are the same.
        Token actionToken = Current;
        string action;
        if (actionToken.Kind == TokenKind.String)
        {
            Advance();
            action = actionToken.Text.ToUpperInvariant();
        }
        else if (actionToken.Kind == TokenKind.Identifier && !actionToken.Quoted)
        {
            Advance();
            action = actionToken.Text.ToUpperInvariant();
        }
        else
        {
            throw Unexpected("IGNORE, ABORT, FAIL, ROLLBACK");
        }

        if (action is not ("IGNORE" or "ABORT" or "FAIL" or "ROLLBACK"))
        {
            throw SqlErrors.At(actionToken.Position, SqlErrorCode.UnexpectedToken, EngineMessages.SqlExpected, "IGNORE, ABORT, FAIL, ROLLBACK", SqlErrors.Describe(actionToken));
        }

        var arguments = new List<SqlExpression> { new LiteralExpression(actionToken.Position, DravonixValue.FromText(action)) };
        // Depth starts at 1 for the action literal, so RAISE(IGNORE) gets depth 2; with a message
        // it is one above max(1, message depth).
        int depth = 1;
        // Every action except IGNORE requires ', message'; IGNORE takes none.
        if (action != "IGNORE")
        {
            Expect(TokenKind.Comma);
            SqlExpression message = ParseExpression();
            depth = Math.Max(depth, message.Depth);
            arguments.Add(message);
        }

        Expect(TokenKind.RightParen);
        return Track(new FunctionCallExpression(nameToken.Position, "RAISE", arguments, false, false) { Depth = depth + 1 });
    }

    /// <summary>
    /// Simple form CASE x WHEN v THEN r ... or searched form CASE WHEN c THEN r ...; the operand
    /// exists only when WHEN does not follow CASE directly. At least one WHEN is required, ELSE is
    /// optional, END is mandatory.
    /// </summary>
    private SqlExpression ParseCase()
    {
        SourcePosition position = Advance().Position;
        // CASE adds one level on _depth above the ParseExpression calls for its parts.
        Enter();
        try
        {
            SqlExpression? operand = null;
            int depth = 0;
            if (!Current.IsKeyword("WHEN"))
            {
                operand = ParseExpression();
                depth = operand.Depth;
            }

            var branches = new List<CaseWhen>();
            while (AcceptKeyword("WHEN"))
            {
                SqlExpression condition = ParseExpression();
                ExpectKeyword("THEN");
                SqlExpression result = ParseExpression();
                depth = Math.Max(depth, Math.Max(condition.Depth, result.Depth));
                branches.Add(new CaseWhen(condition, result));
            }

            if (branches.Count == 0)
            {
                throw Unexpected("WHEN");
            }

            SqlExpression? fallback = null;
            if (AcceptKeyword("ELSE"))
            {
                fallback = ParseExpression();
                depth = Math.Max(depth, fallback.Depth);
            }

            ExpectKeyword("END");
            return Track(new CaseExpression(position, operand, branches, fallback) { Depth = depth + 1 });
        }
        finally
        {
            Leave();
        }
    }

    /// <summary>
    /// CAST(expr AS type) uses the column type grammar, e.g. CAST(x AS DECIMAL(10, 2)).
    /// </summary>
    private SqlExpression ParseCast()
    {
        SourcePosition position = Advance().Position;
        Expect(TokenKind.LeftParen);
        SqlExpression operand = ParseExpression();
        ExpectKeyword("AS");
        ColumnType type = ParseType();
        Expect(TokenKind.RightParen);
        return Track(new CastExpression(position, operand, type) { Depth = operand.Depth + 1 });
    }

    // A scalar/EXISTS/IN subquery is parsed in a nested guarded scope; its peak expression depth is returned
    // so the containing expression keeps counting it toward the 1000-level limit.
    private (SelectStatement Statement, int Depth) ParseSubquery()
    {
        Enter();
        int saved = _maxDepthSeen;
        try
        {
            // Zeroing first makes the peak cover only this subquery, and the finally restores the
            // outer value so the enclosing expression's own peak is kept; the enclosing node then
            // gets one more than the deepest node inside.
            _maxDepthSeen = 0;
            SelectStatement subquery = ParseSelect();
            int depth = _maxDepthSeen;
            return (subquery, depth);
        }
        finally
        {
            _maxDepthSeen = saved;
            Leave();
        }
    }

    /// <summary>
    /// Each binary node takes its left operand's position and one more than the deeper operand's
    /// depth, then passes through Track.
    /// </summary>
    private SqlExpression Binary(BinaryOperator op, SqlExpression left, SqlExpression right) =>
        Track(new BinaryExpression(left.Position, op, left, right) { Depth = Math.Max(left.Depth, right.Depth) + 1 });

    private static DravonixValue ParseNumber(in Token token)
    {
        // Lexical validity (sign, digits, exponent range) is already guaranteed by the lexer, so every
        // TryParse here only fails on magnitudes outside the numeric type (overflow, "infinity"), which
        // is reported as a diagnostic with position instead of an exception: INTEGER when it fits,
        // otherwise DECIMAL; REAL must stay finite.
        string text = token.Text;
        switch (token.Kind)
        {
            case TokenKind.Integer:
                if (long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out long integer))
                {
                    return DravonixValue.FromInt64(integer);
                }

                // Integers beyond long become DECIMAL: 9223372036854775808 fits decimal but not
                // long, while an integer of 30 or more digits exceeds decimal too and falls
                // through to the error.
                if (decimal.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out decimal precise))
                {
                    return DravonixValue.FromDecimal(precise);
                }

                break;
            case TokenKind.Decimal:
                if (decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal magnitude))
                {
                    return DravonixValue.FromDecimal(magnitude);
                }

                break;
            case TokenKind.Real:
                // double.TryParse returns infinity for out-of-range text such as 1e400 instead of
                // failing, hence the IsFinite test.
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double real) && double.IsFinite(real))
                {
                    return DravonixValue.FromDouble(real);
                }

                break;
        }

        // Texts over 40 characters are shortened to their first 37 plus "...", 40 in all.
        string shown = text.Length > 40 ? text[..37] + "..." : text;
        throw SqlErrors.At(token.Position, SqlErrorCode.InvalidNumber, EngineMessages.SqlInvalidNumber, shown);
    }

    /// <summary>
    /// Type names are unquoted identifiers matched case-insensitively; INTEGER and BIGINT are one
    /// type. DECIMAL without parentheses is AnyDecimal, DECIMAL(p) has scale 0, and VARCHAR
    /// requires a length.
    /// </summary>
    private ColumnType ParseType()
    {
        Token token = Current;
        if (token.Kind != TokenKind.Identifier || token.Quoted)
        {
            throw Unexpected(EngineMessages.SqlWhatType);
        }

        string name = token.Text.ToUpperInvariant();
        Advance();
        try
        {
            switch (name)
            {
                case "INTEGER":
                case "BIGINT":
                    return ColumnType.Integer;
                case "REAL":
                    return ColumnType.Real;
                case "TEXT":
                    return ColumnType.Text;
                case "BLOB":
                    return ColumnType.Blob;
                case "BOOLEAN":
                    return ColumnType.Boolean;
                case "DATETIME":
                    return ColumnType.DateTime;
                case "DATE":
                    return ColumnType.Date;
                case "GUID":
                    return ColumnType.Guid;
                case "DECIMAL":
                    // Paren-less DECIMAL is the unconstrained numeric type.
                    if (!Accept(TokenKind.LeftParen))
                    {
                        return ColumnType.AnyDecimal;
                    }

                    int precision = ParseTypeParameter(name);
                    int scale = Accept(TokenKind.Comma) ? ParseTypeParameter(name) : 0;
                    Expect(TokenKind.RightParen);
                    return ColumnType.Decimal(precision, scale);
                case "VARCHAR":
                    Expect(TokenKind.LeftParen);
                    int length = ParseTypeParameter(name);
                    Expect(TokenKind.RightParen);
                    return ColumnType.Varchar(length);
                default:
                    throw SqlErrors.At(token.Position, SqlErrorCode.UnknownType, EngineMessages.SqlUnknownType, token.Text);
            }
        }
        catch (EngineException exception) when (exception.Kind == EngineErrorKind.General)
        {
            // EngineExceptions of kind General raised while building the type are reissued at the
            // type token with code InvalidTypeParameters and the original message; other kinds
            // pass through unchanged.
            throw SqlErrors.At(token.Position, SqlErrorCode.InvalidTypeParameters, "{0}", exception.Message);
        }
    }

    /// <summary>
    /// Parameters are bare integer tokens that must fit int: VARCHAR(99999999999) fails here naming
    /// the type, and a sign or expression fails as a missing integer.
    /// </summary>
    private int ParseTypeParameter(string typeName)
    {
        Token token = Current;
        if (token.Kind != TokenKind.Integer)
        {
            throw Unexpected(EngineMessages.SqlWhatInteger);
        }

        Advance();
        if (!int.TryParse(token.Text, NumberStyles.None, CultureInfo.InvariantCulture, out int value))
        {
            throw SqlErrors.At(token.Position, SqlErrorCode.InvalidTypeParameters, EngineMessages.SqlInvalidTypeParameters, typeName);
        }

        return value;
    }

    /// <summary>
    /// Collation names may be quoted or unquoted identifiers; Collation.TryParse resolves the text
    /// and an unknown name is reported at its token.
    /// </summary>
    private CollationKind ParseCollationName()
    {
        Token token = Current;
        if (token.Kind != TokenKind.Identifier)
        {
            throw Unexpected(EngineMessages.SqlWhatName);
        }

        Advance();
        if (!global::TalleLin.Collations.Collation.TryParse(token.Text.AsSpan(), out CollationKind kind))
        {
            throw SqlErrors.At(token.Position, SqlErrorCode.UnknownCollation, EngineMessages.SqlUnknownCollation, token.Text);
        }

        return kind;
    }

    // ------------------------------------------------------------------------- SELECT

    private SelectStatement ParseSelectStatement()
    {
        // The depth peak restarts at zero for each top-level query, since the field lives across
        // all statements of a script.
        _maxDepthSeen = 0;
        return ParseSelect();
    }

    private SelectStatement ParseSelect()
    {
        // WITH <cte> [, ...] is parsed first and then attached to the select that follows it.
        if (Current.IsKeyword("WITH"))
        {
            WithClause clause = ParseWith();
            SelectStatement withBody = ParseSelect();
            // A second WITH right after the first CTE list would leave the body with its own With;
            // that is refused, so each query level holds at most one WITH clause.
            if (withBody.With is not null)
            {
                throw Unexpected("SELECT");
            }

            // Rebuilt, not mutated: every field of the body is copied, With is added, and the
            // body's position is kept.
            return new SelectStatement(withBody.Position)
            {
                Distinct = withBody.Distinct,
                Columns = withBody.Columns,
                From = withBody.From,
                Where = withBody.Where,
                GroupBy = withBody.GroupBy,
                Having = withBody.Having,
                Compound = withBody.Compound,
                OrderBy = withBody.OrderBy,
                Limit = withBody.Limit,
                Offset = withBody.Offset,
                With = clause,
            };
        }

        // The first operand is a SELECT core; each compound operator is followed by another core. ORDER BY
        // and LIMIT can only follow the last operand and apply to the whole compound.
        SelectStatement core = ParseSelectCore();
        var parts = new List<CompoundPart>();
        while (true)
        {
            Token compoundToken = Current;
            CompoundOperator? compound;
            if (AcceptKeyword("UNION"))
            {
                // ALL picks UNION ALL over UNION. Compound parts stay a flat list in written
                // order, with no precedence among operators.
                compound = AcceptKeyword("ALL") ? CompoundOperator.UnionAll : CompoundOperator.Union;
            }
            else if (AcceptKeyword("EXCEPT"))
            {
                compound = CompoundOperator.Except;
            }
            else if (AcceptKeyword("INTERSECT"))
            {
                compound = CompoundOperator.Intersect;
            }
            else
            {
                break;
            }

            if (Current.Kind == TokenKind.LeftParen)
            {
                // A parenthesized compound operand is rejected at parse time.
                throw Unexpected("SELECT");
            }

            parts.Add(new CompoundPart(compoundToken.Position, compound.Value, ParseSelectCore()));
        }

        IReadOnlyList<OrderingTerm> orderBy = Array.Empty<OrderingTerm>();
        if (AcceptKeyword("ORDER"))
        {
            ExpectKeyword("BY");
            orderBy = ParseOrderBy();
        }

        SqlExpression? limit = null;
        SqlExpression? offset = null;
        if (AcceptKeyword("LIMIT"))
        {
            limit = ParseExpression();
            // OFFSET is read only after LIMIT; a comma after LIMIT is not handled here.
            if (AcceptKeyword("OFFSET"))
            {
                offset = ParseExpression();
            }
        }

        // A plain single select returns itself unchanged; any compound operand, trailing order or limit
        // builds the wrapper with the first operand as the core.
        if (parts.Count == 0 && orderBy.Count == 0 && limit is null)
        {
            return core;
        }

        return new SelectStatement(core.Position)
        {
            Distinct = core.Distinct,
            Columns = core.Columns,
            From = core.From,
            Where = core.Where,
            GroupBy = core.GroupBy,
            Having = core.Having,
            Compound = parts,
            OrderBy = orderBy,
            Limit = limit,
            Offset = offset,
        };
    }

    /// <summary>WITH [RECURSIVE] &lt;cte&gt; [(columns)] AS (&lt;select&gt;) [, ...]: names are unique (a duplicate is an invalid clause).</summary>
    private WithClause ParseWith()
    {
        // CTE names compare case-insensitively: "WITH a AS (...), A AS (...)" fails at the second
        // name.
        Token with = ExpectKeyword("WITH");
        SourcePosition position = with.Position;

        bool recursive = AcceptKeyword("RECURSIVE");
        var ctes = new List<CommonTableExpression>();
        do
        {
            Token nameToken = Current;
            string name = ExpectName(EngineMessages.SqlWhatTable);
            foreach (CommonTableExpression existing in ctes)
            {
                if (existing.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    throw SqlErrors.At(nameToken.Position, SqlErrorCode.InvalidClause, EngineMessages.SqlCteDuplicate, name);
                }
            }

            IReadOnlyList<string> columns = Current.Kind == TokenKind.LeftParen ? ParseNameList(EngineMessages.SqlWhatColumn) : new List<string>();
            ExpectKeyword("AS");

            // [NOT] MATERIALIZED hints are not supported.
            Token materialization = Current;
            // NOT here can only begin NOT MATERIALIZED, so both are refused under the same feature
            // name.
            if (materialization.IsKeyword("MATERIALIZED") || materialization.IsKeyword("NOT"))
            {
                throw NotSupported(materialization, "MATERIALIZED");
            }

            Expect(TokenKind.LeftParen);
            if (!StartsQuery)
            {
                throw Unexpected("SELECT");
            }

            // A CTE body is parsed like a scalar subquery, so nested CTE bodies count toward the depth limit.
            SelectStatement body = ParseSubquery().Statement;
            Expect(TokenKind.RightParen);
            ctes.Add(new CommonTableExpression(nameToken.Position, name, columns, body));
        }
        while (Accept(TokenKind.Comma));

        return new WithClause(position, recursive, ctes);
    }

    /// <summary>True when the next tokens can only start a query: SELECT, or a WITH clause.</summary>
    private bool StartsQuery => Current.IsKeyword("SELECT") || Current.IsKeyword("WITH");

    /// <summary>
    /// One SELECT without compound, ORDER BY or LIMIT: DISTINCT or ALL, projection, then optional
    /// FROM, WHERE, GROUP BY and HAVING. FROM is optional, so "SELECT 1" is complete.
    /// </summary>
    private SelectStatement ParseSelectCore()
    {
        SourcePosition position = ExpectKeyword("SELECT").Position;
        bool distinct = AcceptKeyword("DISTINCT");
        if (!distinct)
        {
            AcceptKeyword("ALL");
        }

        List<SelectItem> columns = ParseSelectItems();

        TableSource? from = null;
        if (AcceptKeyword("FROM"))
        {
            from = ParseFrom();
        }

        SqlExpression? where = AcceptKeyword("WHERE") ? ParseExpression() : null;

        IReadOnlyList<SqlExpression> groupBy = Array.Empty<SqlExpression>();
        SqlExpression? having = null;
        if (AcceptKeyword("GROUP"))
        {
            ExpectKeyword("BY");
            groupBy = ParseExpressionList();
            if (AcceptKeyword("HAVING"))
            {
                having = ParseExpression();
            }
        }
        else if (Current.IsKeyword("HAVING"))
        {
            // HAVING is also accepted without GROUP BY.
            Advance();
            having = ParseExpression();
        }

        return new SelectStatement(position)
        {
            Distinct = distinct,
            Columns = columns,
            From = from,
            Where = where,
            GroupBy = groupBy,
            Having = having,
        };
    }

    /// <summary>
    /// Three item shapes: '*', 'name.*', and an expression with an optional alias.
    /// </summary>
    private List<SelectItem> ParseSelectItems()
    {
        var items = new List<SelectItem>();
        do
        {
            Token token = Current;
            if (Accept(TokenKind.Star))
            {
                items.Add(new SelectItem(token.Position, null, null, true, null));
                continue;
            }

            if (token.IsName && PeekToken().Kind == TokenKind.Dot && PeekToken(2).Kind == TokenKind.Star)
            {
                // The lookahead has already checked all three tokens, so the cursor skips them
                // directly; only one qualifier before '.*' is recognized.
                _index += 3;
                items.Add(new SelectItem(token.Position, null, null, true, token.Text));
                continue;
            }

            SqlExpression expression = ParseExpression();
            items.Add(new SelectItem(token.Position, expression, ParseOptionalAlias(), false, null));
        }
        while (Accept(TokenKind.Comma));

        return items;
    }

    /// <summary>
    /// After AS the alias is mandatory; without AS any name token right after the item becomes the
    /// alias, so in "SELECT a b FROM t" b aliases a.
    /// </summary>
    private string? ParseOptionalAlias()
    {
        if (AcceptKeyword("AS"))
        {
            return ExpectName(EngineMessages.SqlWhatAlias);
        }

        return Current.IsName ? Advance().Text : null;
    }

    private List<SqlExpression> ParseExpressionList()
    {
        var expressions = new List<SqlExpression>();
        do
        {
            expressions.Add(ParseExpression());
        }
        while (Accept(TokenKind.Comma));

        return expressions;
    }

    /// <summary>
    /// ASC is accepted as the default; each term takes its expression's position.
    /// </summary>
    private List<OrderingTerm> ParseOrderBy()
    {
        var terms = new List<OrderingTerm>();
        do
        {
            SqlExpression expression = ParseExpression();
            bool descending = false;
            if (AcceptKeyword("DESC"))
            {
                descending = true;
            }
            else
            {
                AcceptKeyword("ASC");
            }

            terms.Add(new OrderingTerm(expression.Position, expression, descending));
        }
        while (Accept(TokenKind.Comma));

        return terms;
    }

    /// <summary>
    /// Builds a left-deep tree: "a, b JOIN c ON p" becomes Join(Join(a, b), c). Commas give
    /// implicit cross joins and CROSS JOIN an explicit one, both without a condition; INNER and
    /// LEFT [OUTER] joins require ON.
    /// </summary>
    private TableSource ParseFrom()
    {
        TableSource source = ParseTableReference();
        while (true)
        {
            Token token = Current;
            if (Accept(TokenKind.Comma))
            {
                source = new JoinSource(token.Position, source, ParseTableReference(), JoinKind.Cross, null, implicitJoin: true);
                continue;
            }

            if (token.IsKeyword("CROSS"))
            {
                Advance();
                ExpectKeyword("JOIN");
                source = new JoinSource(token.Position, source, ParseTableReference(), JoinKind.Cross, null, implicitJoin: false);
                continue;
            }

            JoinKind kind;
            if (token.IsKeyword("JOIN"))
            {
                // Plain JOIN is not consumed here; ExpectKeyword("JOIN") below consumes it for all
                // three forms.
                kind = JoinKind.Inner;
            }
            else if (token.IsKeyword("INNER"))
            {
                Advance();
                kind = JoinKind.Inner;
            }
            else if (token.IsKeyword("LEFT"))
            {
                Advance();
                AcceptKeyword("OUTER");
                kind = JoinKind.Left;
            }
            else if (token.IsKeyword("RIGHT") || token.IsKeyword("FULL"))
            {
                throw NotSupported(token, token.Text.ToUpperInvariant() + " JOIN");
            }
            else if (token.IsKeyword("NATURAL"))
            {
                throw NotSupported(token, "NATURAL JOIN");
            }
            else
            {
                // Any other token ends the FROM clause and is left for WHERE, GROUP BY and the
                // rest.
                return source;
            }

            ExpectKeyword("JOIN");
            TableSource right = ParseTableReference();

            // JOIN ... USING is not supported: only ON conditions are accepted.
            Token joinToken = Current;
            if (joinToken.IsKeyword("USING"))
            {
                throw NotSupported(joinToken, "JOIN ... USING");
            }

            ExpectKeyword("ON");
            // The ON condition is a full expression, and the join takes the position of its first
            // keyword.
            source = new JoinSource(token.Position, source, right, kind, ParseExpression(), implicitJoin: false);
        }
    }

    /// <summary>
    /// '(' is accepted only for a derived table: a query inside, then an optional alias.
    /// </summary>
    private TableSource ParseTableReference()
    {
        Token token = Current;
        if (token.Kind == TokenKind.LeftParen)
        {
            Advance();
            if (!StartsQuery)
            {
                // A parenthesized table list / nested join is not supported (1103).
                throw NotSupported(token, EngineMessages.SqlFeatureParenthesizedJoin);
            }

            SelectStatement derived = ParseSubquery().Statement;
            Expect(TokenKind.RightParen);
            return new SubquerySource(token.Position, derived, ParseOptionalAlias());
        }

        // The NATURAL check below runs before the alias, so the word is examined before
        // ParseOptionalAlias could take it as a name.
        ObjectName table = ParseObjectName(EngineMessages.SqlWhatTable);

        // NATURAL JOIN: clear diagnostic instead of an ambiguous syntax error.
        if (Current.IsKeyword("NATURAL") && (PeekToken().IsKeyword("JOIN") || PeekToken().IsKeyword("LEFT") || PeekToken().IsKeyword("INNER")))
        {
            throw NotSupported(Current, "NATURAL JOIN");
        }

        return new TableReference(token.Position, table, ParseOptionalAlias());
    }

    // ------------------------------------------------------------------------- DML

    private InsertStatement ParseInsert()
    {
        // Conflict mode starts as Abort. REPLACE INTO and INSERT OR REPLACE give Replace, INSERT
        // OR IGNORE gives Ignore, and INSERT OR ABORT keeps Abort.
        InsertConflict conflict = InsertConflict.Abort;
        SourcePosition position;
        if (Current.IsKeyword("REPLACE"))
        {
            position = Advance().Position;
            conflict = InsertConflict.Replace;
        }
        else
        {
            position = ExpectKeyword("INSERT").Position;
            if (Current.IsKeyword("OR"))
            {
                Token or = Advance();
                if (AcceptKeyword("IGNORE"))
                {
                    conflict = InsertConflict.Ignore;
                }
                else if (AcceptKeyword("REPLACE"))
                {
                    conflict = InsertConflict.Replace;
                }
                else if (!AcceptKeyword("ABORT"))
                {
                    // FAIL and ROLLBACK are recognized only to be refused, with the error placed
                    // at OR.
                    if (Current.IsKeyword("FAIL") || Current.IsKeyword("ROLLBACK"))
                    {
                        throw NotSupported(or, "INSERT OR " + Current.Text.ToUpperInvariant());
                    }

                    throw Unexpected("ABORT, IGNORE, REPLACE");
                }
            }
        }

        ExpectKeyword("INTO");
        ObjectName table = ParseObjectName(EngineMessages.SqlWhatTable);
        IReadOnlyList<string> columns = Current.Kind == TokenKind.LeftParen
            ? ParseNameList(EngineMessages.SqlWhatColumn)
            : new List<string>();

        List<IReadOnlyList<SqlExpression>>? rows = null;
        SelectStatement? source = null;
        bool defaultValues = false;
        // Exactly one source: VALUES rows, each a parenthesized expression list, a query, or
        // DEFAULT VALUES.
        if (AcceptKeyword("VALUES"))
        {
            rows = new List<IReadOnlyList<SqlExpression>>();
            do
            {
                Expect(TokenKind.LeftParen);
                rows.Add(ParseExpressionList());
                Expect(TokenKind.RightParen);
            }
            while (Accept(TokenKind.Comma));
        }
        else if (StartsQuery)
        {
            source = ParseSelect();
        }
        else if (AcceptKeyword("DEFAULT"))
        {
            ExpectKeyword("VALUES");
            defaultValues = true;
        }
        else
        {
            throw Unexpected(EngineMessages.SqlWhatInsertSource);
        }

        // ON CONFLICT is allowed only while the mode is still Abort, so plain INSERT and INSERT OR
        // ABORT may use it but INSERT OR IGNORE, INSERT OR REPLACE and REPLACE INTO may not.
        UpsertClause? upsert = Current.IsKeyword("ON") ? ParseUpsert() : null;
        if (upsert is not null && conflict != InsertConflict.Abort)
        {
            string mode = conflict == InsertConflict.Ignore ? "INSERT OR IGNORE ... ON CONFLICT" : "INSERT OR REPLACE ... ON CONFLICT";
            throw SqlErrors.At(upsert.Position, SqlErrorCode.NotSupported, EngineMessages.SqlNotSupported, mode);
        }

        // RETURNING is read last, after any ON CONFLICT clause.
        return new InsertStatement(position)
        {
            Table = table,
            Conflict = conflict,
            Columns = columns,
            Values = rows,
            Select = source,
            DefaultValues = defaultValues,
            OnConflict = upsert,
            Returning = ParseReturning(),
        };
    }

    private UpsertClause ParseUpsert()
    {
        // ON CONFLICT [(col, ...)] DO NOTHING | DO UPDATE SET ... [WHERE pred].
        SourcePosition position = ExpectKeyword("ON").Position;
        ExpectKeyword("CONFLICT");
        IReadOnlyList<string> target = Current.Kind == TokenKind.LeftParen ? ParseNameList(EngineMessages.SqlWhatColumn) : new List<string>();
        Token doToken = ExpectKeyword("DO");
        if (AcceptKeyword("NOTHING"))
        {
            return new UpsertClause(position) { TargetColumns = target, DoNothing = true };
        }

        // DO NOTHING works with or without a target; DO UPDATE requires one, and that error points
        // at DO.
        if (!Current.IsKeyword("UPDATE"))
        {
            throw Unexpected(EngineMessages.SqlWhatUpsertAction);
        }

        // DO UPDATE requires a conflict target.
        if (target.Count == 0)
        {
            throw SqlErrors.At(doToken.Position, SqlErrorCode.InvalidClause, EngineMessages.SqlUpsertNeedsTarget);
        }

        Advance();
        ExpectKeyword("SET");
        List<Assignment> assignments = ParseAssignments();
        SqlExpression? where = AcceptKeyword("WHERE") ? ParseExpression() : null;
        return new UpsertClause(position) { TargetColumns = target, Assignments = assignments, Where = where };
    }

    private IReadOnlyList<SelectItem> ParseReturning()
    {
        // RETURNING <projection> with the same item grammar as the select-list.
        return AcceptKeyword("RETURNING") ? ParseSelectItems() : new List<SelectItem>();
    }

    /// <summary>
    /// col = expr pairs: the column is a bare name and '=' is required.
    /// </summary>
    private List<Assignment> ParseAssignments()
    {
        var assignments = new List<Assignment>();
        do
        {
            SourcePosition position = Current.Position;
            string column = ExpectName(EngineMessages.SqlWhatColumn);
            Expect(TokenKind.Equal);
            assignments.Add(new Assignment(position, column, ParseExpression()));
        }
        while (Accept(TokenKind.Comma));

        return assignments;
    }

    /// <summary>
    /// UPDATE table [alias] SET ... [WHERE] [RETURNING]; OR right after UPDATE and FROM after SET
    /// are refused by name.
    /// </summary>
    private UpdateStatement ParseUpdate()
    {
        SourcePosition position = ExpectKeyword("UPDATE").Position;
        if (Current.IsKeyword("OR"))
        {
            throw NotSupported(Current, "UPDATE OR ...");
        }

        ObjectName table = ParseObjectName(EngineMessages.SqlWhatTable);
        string? alias = ParseOptionalAlias();
        ExpectKeyword("SET");
        List<Assignment> assignments = ParseAssignments();
        if (Current.IsKeyword("FROM"))
        {
            throw NotSupported(Current, "UPDATE ... FROM");
        }

        SqlExpression? where = AcceptKeyword("WHERE") ? ParseExpression() : null;
        return new UpdateStatement(position)
        {
            Table = table,
            Alias = alias,
            Assignments = assignments,
            Where = where,
            Returning = ParseReturning(),
        };
    }

    /// <summary>
    /// DELETE FROM table [alias] [WHERE] [RETURNING]; without WHERE the Where property is null.
    /// </summary>
    private DeleteStatement ParseDelete()
    {
        SourcePosition position = ExpectKeyword("DELETE").Position;
        ExpectKeyword("FROM");
        ObjectName table = ParseObjectName(EngineMessages.SqlWhatTable);
        string? alias = ParseOptionalAlias();
        SqlExpression? where = AcceptKeyword("WHERE") ? ParseExpression() : null;
        return new DeleteStatement(position) { Table = table, Alias = alias, Where = where, Returning = ParseReturning() };
    }

    // ------------------------------------------------------------------------- transaction, PRAGMA, diagnosis

    private RollbackStatement ParseRollback()
    {
        // ROLLBACK [TRANSACTION] [TO [SAVEPOINT] name]; without TO the savepoint name is null.
        SourcePosition position = ExpectKeyword("ROLLBACK").Position;
        AcceptKeyword("TRANSACTION");
        if (!AcceptKeyword("TO"))
        {
            return new RollbackStatement(position, null);
        }

        AcceptKeyword("SAVEPOINT");
        return new RollbackStatement(position, ExpectName(EngineMessages.SqlWhatSavepoint));
    }

    private PragmaStatement ParsePragma()
    {
        SourcePosition position = ExpectKeyword("PRAGMA").Position;
        string? schema = null;
        string pragmaName = ExpectName(EngineMessages.SqlWhatName);
        if (Accept(TokenKind.Dot))
        {
            schema = pragmaName;
            pragmaName = ExpectName(EngineMessages.SqlWhatName);
        }

        pragmaName = pragmaName.ToLowerInvariant();
        if (Accept(TokenKind.Equal))
        {
            return new PragmaStatement(position, schema, pragmaName, ParsePragmaValue(), isCall: false);
        }

        if (Accept(TokenKind.LeftParen))
        {
            // PRAGMA name(value): the parenthesized form of PRAGMA name = value.
            SqlExpression value = ParsePragmaValue();
            Expect(TokenKind.RightParen);
            return new PragmaStatement(position, schema, pragmaName, value, isCall: true);
        }

        return new PragmaStatement(position, schema, pragmaName, null, isCall: false);
    }

    private SqlExpression ParsePragmaValue()
    {
        // The pragma grammar accepts a signed number, a bare name, a quoted string or a parameter, not full
        // expressions; the value is the same for PRAGMA name=value and name(value).
        Token token = Current;
        switch (token.Kind)
        {
            case TokenKind.Plus:
            case TokenKind.Minus:
                Advance();
                Token sign = Current;
                if (sign.Kind is not (TokenKind.Integer or TokenKind.Decimal or TokenKind.Real))
                {
                    throw Unexpected(EngineMessages.SqlWhatValue);
                }

                return MakeUnary(token, ParsePrimary());
            case TokenKind.Integer:
            case TokenKind.Decimal:
            case TokenKind.Real:
            case TokenKind.String:
            case TokenKind.Parameter:
                return ParsePrimary();
            case TokenKind.Identifier:
                Advance();
                if (!token.Quoted && token.IsKeyword("TRUE"))
                {
                    return new LiteralExpression(token.Position, DravonixValue.FromBoolean(true));
                }

                if (!token.Quoted && token.IsKeyword("FALSE"))
                {
                    return new LiteralExpression(token.Position, DravonixValue.FromBoolean(false));
                }

                // Any other word, quoted ones included, becomes a one-part column expression
                // carrying that word.
                return new ColumnExpression(token.Position, null, null, token.Text);
            default:
                throw Unexpected(EngineMessages.SqlWhatValue);
        }
    }

    /// <summary>
    /// VACUUM [schema] [INTO target]: the schema is any name except INTO, and the target must be a
    /// string literal or parameter.
    /// </summary>
    private VacuumStatement ParseVacuum()
    {
        SourcePosition position = ExpectKeyword("VACUUM").Position;
        string? schema = Current.IsName && !Current.IsKeyword("INTO") ? Advance().Text : null;
        SqlExpression? into = null;
        if (AcceptKeyword("INTO"))
        {
            into = ParseStringOrParameter();
        }

        return new VacuumStatement(position, schema, into);
    }

    private AttachStatement ParseAttach()
    {
        // ATTACH [DATABASE] <path> AS <alias> [KEY <key>].
        SourcePosition position = ExpectKeyword("ATTACH").Position;
        AcceptKeyword("DATABASE");
        // Path and optional KEY value accept only a string literal or a parameter, not general
        // expressions.
        SqlExpression path = ParseStringOrParameter();
        ExpectKeyword("AS");
        string alias = ExpectName(EngineMessages.SqlWhatAlias);

        SqlExpression? key = null;
        if (AcceptKeyword("KEY"))
        {
            key = ParseStringOrParameter();
        }

        return new AttachStatement(position, path, alias, key);
    }

    private SqlExpression ParseStringOrParameter()
    {
        if (Current.Kind is TokenKind.String or TokenKind.Parameter)
        {
            return ParsePrimary();
        }

        throw Unexpected(EngineMessages.SqlWhatValue);
    }

    /// <summary>
    /// Shared tail of an index element: reads an optional DESC or ASC and attaches the expression,
    /// which is null for a plain column.
    /// </summary>
    private IndexedColumn FinishIndexedColumn(SourcePosition position, string name, CollationKind? collation, SqlExpression? expression)
    {
        bool descending = AcceptKeyword("DESC");
        if (!descending)
        {
            AcceptKeyword("ASC");
        }

        return new IndexedColumn(position, name, collation, descending) { Expression = expression };
    }
}
