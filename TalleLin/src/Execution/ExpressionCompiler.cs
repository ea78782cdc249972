/*
 * Walks a bound expression tree once and turns each node into an Evaluator closure that takes the
 * current row and an ExecutionContext and returns an DravonixValue. Compile dispatches on the node
 * kind and recursively compiles children first, so each helper captures already-compiled child
 * delegates along with the node's operator, collation and source position as locals, and no tree
 * inspection happens during evaluation. Most operators return the first NULL operand they meet
 * without evaluating the rest, while AND, OR, IS NULL, BETWEEN, IN and CASE apply their own
 * three-valued rules. CompilePredicate wraps an evaluator for filters and joins, and runtime type
 * or value problems surface as SQL errors at the position captured at compile time.
 */
using System.Runtime.CompilerServices;
using TalleLin.Collations;
using TalleLin.Planning.Bound;
using TalleLin.Records;
using TalleLin.Sql;
using TalleLin.Sql.Ast;

namespace TalleLin.Execution;

/// <summary>
/// Compiles semantic bound expressions into executable delegates. All binding diagnostics were emitted by the bound
/// tree; runtime evaluation failures are explicit TalleLin diagnostics and never host execution failures.
/// </summary>
internal static class ExpressionCompiler
{
    public static Evaluator Compile(BoundExpression expression)
    {
        // Runs on every recursive step, so a very deeply nested expression throws
        // InsufficientExecutionStackException before the process stack overflows.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        return expression switch
        {
            BoundLiteral literal => Literal(literal.Value),
            BoundParameter parameter => Parameter(parameter),
            BoundColumn column => Column(column),
            // BoundCollate is metadata only: it exists to mark the record for the operators that consume it (sorting and comparison).
            BoundCollate collate => Compile(collate.Operand),
            BoundUnary unary => Unary(unary),
            BoundBinary binary => Binary(binary),
            BoundIsNull nul => IsNull(nul),
            BoundBetween between => Between(between),
            BoundInList list => InList(list),
            BoundLike like => Like(like),
            BoundCase @case => Case(@case),
            BoundCast cast => Cast(cast),
            BoundCall call => Call(call),
            BoundSubquery subquery => SubqueryEvaluator.Compile(subquery),
            _ => throw new InvalidOperationException(expression.GetType().Name),
        };
    }

    /// <summary>
    /// Builds a predicate used by filters and join conditions: NULL and FALSE are both eliminated by IsTrue,
    /// but non-BOOLEAN values are rejected explicitly by SqlBoolean rather than decayed through .NET truthiness.
    /// </summary>
    public static Func<DravonixValue[], ExecutionContext, bool> CompilePredicate(BoundExpression expression)
    {
        // Compiled once here; the returned closure only runs the evaluator and converts its
        // result, so each row costs one evaluation plus one truth test.
        var evaluator = Compile(expression);
        // The position of the whole expression is captured so that a non-BOOLEAN result is
        // reported where the predicate starts.
        var position = expression.Position;
        return (row, context) => SqlBoolean.IsTrue(evaluator(row, context), position);
    }

    /// <summary>
    /// The value is captured once, and every call returns it whatever row or context is passed.
    /// </summary>
    private static Evaluator Literal(DravonixValue value) => (_, _) => value;

    private static Evaluator Parameter(BoundParameter parameter)
    {
        // The name is resolved on every evaluation rather than at compile time, so one compiled
        // evaluator can run against different parameter sets. A missing name fails only when the
        // expression is actually evaluated, so a branch skipped by AND, OR or CASE never raises
        // it.
        var name = parameter.Name;
        var parameterPosition = parameter.Position;
        return (_, context) => context.Parameters.TryGetValue(name, out var value)
            ? value
            : throw SqlErrors.At(parameterPosition, SqlErrorCode.MissingParameter, TalleLin.Resources.EngineMessages.SqlMissingParameter, name);
    }

    private static Evaluator Column(BoundColumn column)
    {
        var ordinal = column.Ordinal;
        // Depth 0 reads the current row directly. A positive depth reads the row that
        // context.Outer returns for that depth; for example, depth 1 with ordinal 2 reads the
        // third value of context.Outer(1).
        if (column.Depth == 0)
        {
            // The ordinal was fixed at bind time, so the row passed in must have the layout the
            // binder assumed.
            return (row, _) => row[ordinal];
        }

        var depth = column.Depth;
        return (_, context) => context.Outer(depth)[ordinal];
    }

    private static Evaluator Unary(BoundUnary unary)
    {
        var operand = Compile(unary.Operand);
        var unaryPosition = unary.Position;
        // Negate passes NULL through unchanged, unary plus returns the operand's own evaluator
        // with no extra work and no type check, and every other operator is treated as logical
        // NOT.
        return unary.Operator switch
        {
            UnaryOperator.Negate => (row, context) =>
            {
                var value = operand(row, context);
                return value.IsNull ? value : ValueOps.Negate(value, unaryPosition);
            },
            UnaryOperator.Plus => operand,
            _ => (row, context) =>
            {
                // The operand goes through SqlBoolean.Check first, so NOT applied to a non-boolean
                // is an error at the NOT's position rather than a truthiness test; NOT NULL stays
                // NULL.
                var value = SqlBoolean.Check(operand(row, context), unaryPosition);
                return value.IsNull ? value : SqlBoolean.From(!value.AsBoolean());
            },
        };
    }

    private static Evaluator Binary(BoundBinary binary)
    {
        // AND, OR and concatenation are handled here, and every remaining operator is routed by
        // IsComparison to either the comparison or the arithmetic compiler.
        switch (binary.Operator)
        {
            case BinaryOperator.And:
                // Each side keeps its own position, so a non-boolean operand is reported where
                // that operand starts rather than at the operator.
                return And(Compile(binary.Left), Compile(binary.Right), binary.Left.Position, binary.Right.Position);
            case BinaryOperator.Or:
                return Or(Compile(binary.Left), Compile(binary.Right), binary.Left.Position, binary.Right.Position);
            case BinaryOperator.Concat:
                {
                    var left = Compile(binary.Left);
                    var right = Compile(binary.Right);
                    return (row, context) =>
                    {
                        var leftValue = left(row, context);
                        // Concatenation is NULL if either side is NULL, and the right side is not
                        // evaluated at all when the left is already NULL.
                        if (leftValue.IsNull)
                        {
                            return leftValue;
                        }

                        var rightValue = right(row, context);
                        return rightValue.IsNull ? rightValue : ValueOps.Concat(leftValue, rightValue);
                    };
                }
            default:
                return binary.IsComparison ? Comparison(binary) : Arithmetic(binary);
        }
    }

    // Three-valued logic: FALSE dominates NULL in AND and TRUE dominates NULL in OR.
    private static Evaluator And(Evaluator left, Evaluator right, SourcePosition lp, SourcePosition rp) => (row, context) =>
    {
        // The left side is evaluated first, and a definite FALSE returns at once, so the right
        // side and any error it would raise are never reached. NULL AND FALSE still gives FALSE
        // through the second check.
        var l = SqlBoolean.Check(left(row, context), lp);
        if (l.Type == DravonixType.Boolean && !l.AsBoolean())
        {
            return SqlBoolean.False;
        }

        var r = SqlBoolean.Check(right(row, context), rp);
        if (r.Type == DravonixType.Boolean && !r.AsBoolean())
        {
            return SqlBoolean.False;
        }

        // Reached only when neither side is FALSE, so any NULL makes the result NULL and only two
        // TRUE values give TRUE; NULL AND TRUE gives NULL.
        return l.IsNull || r.IsNull ? DravonixValue.Null : SqlBoolean.True;
    };

    private static Evaluator Or(Evaluator left, Evaluator right, SourcePosition lp, SourcePosition rp) => (row, context) =>
    {
        // Mirrors And: a definite TRUE on the left skips the right side entirely. TRUE OR NULL
        // gives TRUE, while FALSE OR NULL gives NULL.
        var l = SqlBoolean.Check(left(row, context), lp);
        if (l.Type == DravonixType.Boolean && l.AsBoolean())
        {
            return SqlBoolean.True;
        }

        var r = SqlBoolean.Check(right(row, context), rp);
        if (r.Type == DravonixType.Boolean && r.AsBoolean())
        {
            return SqlBoolean.True;
        }

        return l.IsNull || r.IsNull ? DravonixValue.Null : SqlBoolean.False;
    };

    private static Evaluator Comparison(BoundBinary binary)
    {
        // One of three evaluation shapes is chosen at compile time from the static operand types
        // and node kinds. Every shape returns NULL as soon as an operand is NULL and turns the
        // three-way comparison result into a boolean through Test.
        var op = binary.Operator;
        var comparisonPosition = binary.Position;
        var collation = binary.CompareCollation;

        // Both sides are statically INTEGER, so the values can be compared as Int64 without going
        // through ValueOps.Compare.
        if (binary.Left.Type == DravonixType.Integer && binary.Right.Type == DravonixType.Integer)
        {
            // Hot shape for scans: a depth 0 integer column compared with an integer constant. The comparison runs without
            // allocating temporary boxed values and preserves the same typed comparison result.
            if (binary.Left is BoundColumn { Depth: 0 } column && binary.Right is BoundLiteral { Value: var constant })
            {
                var ordinal = column.Ordinal;
                // The literal is converted once at compile time, and the closure ignores the
                // context because it reads only the current row.
                var value = constant.AsInt64();
                return (row, _) =>
                {
                    var current = row[ordinal];
                    // For col < 10 and a cell value of 7, CompareTo returns a negative number and
                    // Test(Less, ...) yields TRUE; a NULL cell is returned as the result.
                    return current.IsNull ? current : SqlBoolean.From(Test(op, current.AsInt64().CompareTo(value)));
                };
            }

            var left = Compile(binary.Left);
            var right = Compile(binary.Right);

            return (row, context) =>
            {
                var l = left(row, context);
                if (l.IsNull)
                {
                    return l;
                }

                var r = right(row, context);
                if (r.IsNull)
                {
                    return r;
                }

                // The runtime type check guards the fast path: when either value is not an Integer
                // at runtime, the comparison falls back to the collation-aware ValueOps.Compare.
                return SqlBoolean.From(Test(
                    op,
                    l.Type == DravonixType.Integer && r.Type == DravonixType.Integer
                        ? l.AsInt64().CompareTo(r.AsInt64())
                        : ValueOps.Compare(l, r, collation, comparisonPosition)));
            };
        }

        // All other type combinations go through ValueOps.Compare with the collation captured from
        // the node.
        var genericLeft = Compile(binary.Left);
        var genericRight = Compile(binary.Right);

        return (row, context) =>
        {
            var l = genericLeft(row, context);
            if (l.IsNull)
            {
                return l;
            }

            var r = genericRight(row, context);
            return r.IsNull ? r : SqlBoolean.From(Test(op, ValueOps.Compare(l, r, collation, comparisonPosition)));
        };
    }

    /// <summary>
    /// Maps a sign-style comparison result to the operator's outcome, where only the sign matters
    /// and not the magnitude. Any operator outside the five listed falls into the final arm, which
    /// tests greater-or-equal.
    /// </summary>
    public static bool Test(BinaryOperator op, int comparison) => op switch
    {
        BinaryOperator.Equal => comparison == 0,
        BinaryOperator.NotEqual => comparison != 0,
        BinaryOperator.Less => comparison < 0,
        BinaryOperator.LessOrEqual => comparison <= 0,
        BinaryOperator.Greater => comparison > 0,
        _ => comparison >= 0,
    };

    private static Evaluator Arithmetic(BoundBinary binary)
    {
        // The operator is reduced to a single character for ValueOps.Arithmetic, and anything
        // other than add, subtract, multiply or divide becomes '%'.
        var op = binary.Operator switch
        {
            BinaryOperator.Add => '+',
            BinaryOperator.Subtract => '-',
            BinaryOperator.Multiply => '*',
            BinaryOperator.Divide => '/',
            _ => '%',
        };

        var left = Compile(binary.Left);
        var right = Compile(binary.Right);
        var arithmeticPosition = binary.Position;

        return (row, context) =>
        {
            var l = left(row, context);
            if (l.IsNull)
            {
                return l;
            }

            var r = right(row, context);
            // NULL on either side gives NULL without calling ValueOps.Arithmetic, and the right
            // side is skipped when the left is NULL.
            return r.IsNull ? r : ValueOps.Arithmetic(op, l, r, arithmeticPosition);
        };
    }

    // IS [NOT] NULL never yields UNKNOWN: the result is always a definite boolean.
    private static Evaluator IsNull(BoundIsNull isNull)
    {
        var operand = Compile(isNull.Operand);
        var negated = isNull.Negated;
        // For x IS NOT NULL with x NULL, IsNull is true and negated is true, so true != true gives
        // FALSE.
        return (row, context) => SqlBoolean.From(operand(row, context).IsNull != negated);
    }

    private static Evaluator Between(BoundBetween between)
    {
        var operand = Compile(between.Operand);
        var low = Compile(between.Low);
        var high = Compile(between.High);
        var negated = between.Negated;
        var collation = between.CompareCollation;
        var betweenPosition = between.Position;

        // The operand is evaluated first and a NULL returns NULL before either bound is evaluated;
        // otherwise both bounds are always evaluated.
        return (row, context) =>
        {
            var value = operand(row, context);
            if (value.IsNull)
            {
                return value;
            }

            var lowValue = low(row, context);
            var highValue = high(row, context);
            // Each half is kept as a three-valued result, and a NULL bound leaves its half unknown
            // instead of failing.
            bool? ge = lowValue.IsNull ? null : ValueOps.Compare(value, lowValue, collation, betweenPosition) >= 0;
            bool? le = highValue.IsNull ? null : ValueOps.Compare(value, highValue, collation, betweenPosition) <= 0;
            // A definite FALSE on either half decides the result, because the value lies outside
            // the range whatever the other bound is. Only two TRUE halves give TRUE, and anything
            // else is NULL. For example, 5 BETWEEN NULL AND 3 is FALSE because 5 <= 3 fails, while
            // 2 BETWEEN NULL AND 3 is NULL.
            var result = ge == false || le == false ? false : ge == true && le == true ? true : (bool?)null;
            // Negation applies only to a definite result, so NOT BETWEEN over an unknown range
            // stays NULL.
            return result is { } b ? SqlBoolean.From(b != negated) : DravonixValue.Null;
        };
    }

    private static Evaluator InList(BoundInList inList)
    {
        var operand = Compile(inList.Operand);
        var values = new Evaluator[inList.Values.Count];
        for (var i = 0; i < values.Length; i++)
        {
            values[i] = Compile(inList.Values[i]);
        }

        var negated = inList.Negated;
        var collation = inList.CompareCollation;
        var inListPosition = inList.Position;

        return (row, context) =>
        {
            var value = operand(row, context);
            if (value.IsNull)
            {
                return value;
            }

            // Candidates are evaluated in list order, and the loop stops at the first equal one,
            // so later candidates are never evaluated. A NULL candidate cannot match, but it is
            // remembered, so a list with no match gives NULL instead of FALSE. For example, 3 IN
            // (1, NULL) gives NULL, 3 IN (1, 3) gives TRUE, and 3 NOT IN (1, NULL) gives NULL.
            var sawNull = false;
            foreach (var candidate in values)
            {
                var c = candidate(row, context);
                if (c.IsNull)
                {
                    sawNull = true;
                    continue;
                }

                if (ValueOps.AreEqual(value, c, collation, inListPosition))
                {
                    return SqlBoolean.From(!negated);
                }
            }

            return sawNull ? DravonixValue.Null : SqlBoolean.From(negated);
        };
    }

    private static Evaluator Like(BoundLike like)
    {
        // One of two paths is chosen at compile time: a literal text pattern is turned into a
        // matcher once, and any other pattern is compiled again on every row.
        var operand = Compile(like.Operand);
        var collation = like.CompareCollation;
        var negated = like.Negated;
        var likePosition = like.Position;

        // LIKE pattern and escape are almost always literals, so compile the matcher once. A dynamic pattern or
        // escape remains on the ordinary evaluation path.
        if (like.Pattern is BoundLiteral { Value.Type: DravonixType.Text } patternLiteral
            && (like.Escape is null || like.Escape is BoundLiteral { Value.Type: DravonixType.Text }))
        {
            // A literal escape is validated during compilation, so a bad escape literal fails even
            // if no row is ever evaluated. A value of -1 is passed when there is no ESCAPE clause.
            var escapeChar = like.Escape is BoundLiteral { Value: var escapeLiteral }
                ? EscapeChar(escapeLiteral, likePosition)
                : -1;
            var compiled = LikeMatcher.CompilePattern(patternLiteral.Value.AsString(), escapeChar, collation);
            return (row, context) =>
            {
                var value = operand(row, context);
                if (value.IsNull)
                {
                    return value;
                }

                // The operand's type is checked per row after the NULL test, so a non-text value
                // is an error only when it is not NULL.
                RequireText(value, likePosition);
                return SqlBoolean.From(LikeMatcher.Matches(value.AsString(), compiled, collation) != negated);
            };
        }

        // On the dynamic path, a NULL operand, pattern or escape makes the result NULL in that
        // order, before the operand and pattern types are checked.
        var pattern = Compile(like.Pattern);
        var escape = like.Escape is null ? null : Compile(like.Escape);

        return (row, context) =>
        {
            var value = operand(row, context);
            if (value.IsNull)
            {
                return value;
            }

            var patternValue = pattern(row, context);
            if (patternValue.IsNull)
            {
                return patternValue;
            }

            var escapeChar = -1;
            if (escape is not null)
            {
                var escapeValue = escape(row, context);
                if (escapeValue.IsNull)
                {
                    return escapeValue;
                }

                escapeChar = EscapeChar(escapeValue, likePosition);
            }

            RequireText(value, likePosition);
            RequireText(patternValue, likePosition);
            // The pattern is recompiled for every row here, because its value can change from one
            // row to the next.
            var compiled = LikeMatcher.CompilePattern(patternValue.AsString(), escapeChar, collation);
            return SqlBoolean.From(LikeMatcher.Matches(value.AsString(), compiled, collation) != negated);
        };
    }

    private static void RequireText(in DravonixValue value, SourcePosition position)
    {
        // The error names LIKE and the value's SQL type name, and the same check serves the
        // operand, the pattern and the escape.
        if (value.Type != DravonixType.Text)
        {
            throw SqlErrors.At(position, SqlErrorCode.TypeMismatch, TalleLin.Resources.EngineMessages.SqlOperatorType, "LIKE", ColumnType.SqlName(value.Type));
        }
    }

    /// <summary>
    /// <c>ESCAPE</c> must be exactly one character (one scalar: a surrogate pair counts as one). An empty or longer
    /// value is a semantic error, not a silent truncation.
    /// </summary>
    private static int EscapeChar(in DravonixValue value, SourcePosition position)
    {
        RequireText(value, position);
        // EnumerateRunes walks Unicode scalar values, so a surrogate pair yields a single rune and
        // its full code point is returned as the int.
        var enumerator = value.AsString().EnumerateRunes();
        if (!enumerator.MoveNext())
        {
            throw SqlErrors.At(position, SqlErrorCode.InvalidClause, TalleLin.Resources.EngineMessages.SqlLikeEscape);
        }

        var first = enumerator.Current.Value;
        // A second rune means more than one character and raises the same error as an empty
        // string, so a single-character string returns that character's code point.
        return enumerator.MoveNext()
            ? throw SqlErrors.At(position, SqlErrorCode.InvalidClause, TalleLin.Resources.EngineMessages.SqlLikeEscape)
            : first;
    }

    private static Evaluator Case(BoundCase @case)
    {
        // Each WHEN and THEN is compiled once, and the WHEN's own position is kept so that errors
        // in a condition or a match comparison point at that WHEN.
        var whens = new (Evaluator When, Evaluator Then, SourcePosition WhenPosition)[@case.Whens.Count];
        for (var i = 0; i < whens.Length; i++)
        {
            whens[i] = (Compile(@case.Whens[i].When), Compile(@case.Whens[i].Result), @case.Whens[i].When.Position);
        }

        // Without an ELSE, the result is NULL when no branch is chosen, and that NULL is returned
        // directly without passing through ToCommonType.
        var elseResult = @case.Else is null ? null : Compile(@case.Else);
        var resultType = @case.Type;
        var casePosition = @case.Position;

        if (@case.Operand is null)
        {
            // Searched form: WHEN conditions; a condition that is NULL or not true never selects its branch.
            return (row, context) =>
            {
                // Branches are tried in order, and only the THEN of the first TRUE condition is
                // evaluated; later WHENs and the ELSE are skipped.
                foreach (var (when, then, whenPosition) in whens)
                {
                    var condition = when(row, context);
                    if (SqlBoolean.IsTrue(condition, whenPosition))
                    {
                        return ToCommonType(then(row, context), resultType, casePosition);
                    }
                }

                return elseResult is null ? DravonixValue.Null : ToCommonType(elseResult(row, context), resultType, casePosition);
            };
        }

        // In the simple form, the operand is evaluated once per row and compared for equality
        // against each WHEN value in order.
        var operand = Compile(@case.Operand);
        var collation = @case.CompareCollation;
        return (row, context) =>
        {
            var value = operand(row, context);
            // A NULL operand matches no WHEN, not even a NULL one, and falls through to the ELSE;
            // CASE NULL WHEN NULL THEN 1 ELSE 2 END gives 2.
            if (!value.IsNull)
            {
                foreach (var (when, then, whenPosition) in whens)
                {
                    var branch = when(row, context);
                    // A NULL WHEN value is skipped rather than compared, so it can never select
                    // its branch.
                    if (!branch.IsNull && ValueOps.AreEqual(value, branch, collation, whenPosition))
                    {
                        return ToCommonType(then(row, context), resultType, casePosition);
                    }
                }
            }

            return elseResult is null ? DravonixValue.Null : ToCommonType(elseResult(row, context), resultType, casePosition);
        };
    }

    /// <summary>
    /// Coerces a branch so that every CASE result has exactly the analyser's agreed common type. A NULL branch stays NULL.
    /// </summary>
    private static DravonixValue ToCommonType(in DravonixValue value, DravonixType type, SourcePosition position) => TalleLin.Functions.FunctionTypes.ToCommon(value, type, position);

    private static Evaluator Cast(BoundCast cast)
    {
        var operand = Compile(cast.Operand);
        var target = cast.Target;
        var castPosition = cast.Position;
        return (row, context) =>
        {
            var value = operand(row, context);
            // NULL casts to NULL without calling ValueOps.Cast, whatever the target type.
            return value.IsNull ? value : ValueOps.Cast(value, target, castPosition);
        };
    }

    private static Evaluator Call(BoundCall call)
    {
        var function = call.Function;
        var invoke = function.Invoke;
        var functionPosition = call.Position;
        var propagatesNull = function.PropagatesNull;
        // Arguments are compiled once and evaluated left to right at runtime. When the function
        // PropagatesNull, the first NULL argument returns NULL at once, so later arguments are not
        // evaluated and the function is never invoked.
        var args = new Evaluator[call.Arguments.Count];
        for (var i = 0; i < args.Length; i++)
        {
            args[i] = Compile(call.Arguments[i]);
        }

        // Up to four inline slots keep the common call path allocation-free; wider calls still use an array. This is a
        // runtime optimisation only: arity, argument types and function behaviour remain unchanged.
        return args.Length switch
        {
            0 => (_, context) => invoke(ReadOnlySpan<DravonixValue>.Empty, context, functionPosition),
            <= ArgumentBuffer.Size => (row, context) =>
            {
                // The buffer is a local struct holding four values; only the first args.Length
                // slots are sliced and passed, so invoke sees exactly the call's arity.
                var buffer = new ArgumentBuffer();
                var evaluated = ((Span<DravonixValue>)buffer)[..args.Length];
                for (var i = 0; i < args.Length; i++)
                {
                    evaluated[i] = args[i](row, context);
                    if (propagatesNull && evaluated[i].IsNull)
                    {
                        return DravonixValue.Null;
                    }
                }

                return invoke(evaluated, context, functionPosition);
            },
            _ => (row, context) =>
            {
                // Calls with more than four arguments allocate a fresh array on every evaluation.
                var evaluated = new DravonixValue[args.Length];
                for (var i = 0; i < args.Length; i++)
                {
                    evaluated[i] = args[i](row, context);
                    if (propagatesNull && evaluated[i].IsNull)
                    {
                        return DravonixValue.Null;
                    }
                }

                return invoke(evaluated, context, functionPosition);
            },
        };
    }

    /// <summary>
    /// InlineArray makes the struct hold Size consecutive DravonixValue elements behind its single
    /// field, which lets it convert to a Span of that length; the Size constant also sets the arity
    /// limit used in Call.
    /// </summary>
    [InlineArray(ArgumentBuffer.Size)]
    private struct ArgumentBuffer
    {
        public const int Size = 4;
        private DravonixValue _element;
    }
}
