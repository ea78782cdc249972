/*
 * Holds the engine's built-in scalar and aggregate function catalogue and the code that evaluates
 * it. Every scalar is a ScalarFunction record with a name, an allowed argument range, a
 * planning-time type checker that receives the bound argument expressions, and an evaluator that
 * receives the runtime values, the execution context and the source position. BuildScalars fills
 * one list from the core entries and the Add* helpers, then freezes it into a case-insensitive
 * dictionary once, when the type initializes. Lookups go through TryGetScalar, TryGetNiladic and
 * TryGetAggregate. Evaluators report bad input as SQL errors tied to a source position, and a
 * small shared cache keeps compiled regular expressions.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TalleLin.Engine;
using TalleLin.Execution;
using TalleLin.Planning.Bound;
using TalleLin.Records;
using TalleLin.Resources;
using TalleLin.Sql;
using static TalleLin.Functions.FunctionTypes;

namespace TalleLin.Functions;

/// <summary>
/// The validated built-in registry. These functions are engine-controlled, match
/// case-insensitively, validate their arity, and type-check every argument before execution.
/// </summary>
internal static partial class FunctionRegistry
{
    // SUBSTR(hostile, huge) and REPLACE amplify a small input into an unbounded allocation.
    // 100 MB is far above any sane use of a single function result.
    private const long MaxBuiltText = 100_000_000;

    /// <summary>
    /// Built once during static initialization and read-only afterwards, so concurrent queries can
    /// look functions up without locking; keys ignore case.
    /// </summary>
    private static readonly FrozenDictionary<string, ScalarFunction> Scalars = BuildScalars();

    /// <summary>
    /// COUNT(*) has no entry of its own: TryGetAggregate derives CountStar from the COUNT entry
    /// when the star form is used.
    /// </summary>
    private static readonly FrozenDictionary<string, AggregateKind> Aggregates =
        new Dictionary<string, AggregateKind>(StringComparer.OrdinalIgnoreCase)
        {
            ["COUNT"] = AggregateKind.Count,
            ["SUM"] = AggregateKind.Sum,
            ["AVG"] = AggregateKind.Avg,
            ["MIN"] = AggregateKind.Min,
            ["MAX"] = AggregateKind.Max,
            ["GROUP_CONCAT"] = AggregateKind.GroupConcat,
            ["JSON_GROUP_ARRAY"] = AggregateKind.JsonGroupArray,
        }.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Handles the keyword forms that take no parentheses by mapping each to a registered scalar.
    /// For example, CURRENT_TIMESTAMP resolves to NOW and CURRENT_DATE to the zero-argument form of
    /// DATE.
    /// </summary>
    public static bool TryGetNiladic(string name, out ScalarFunction function)
    {
        // Upper-casing with the invariant culture makes the match case-insensitive, so
        // current_date resolves the same way as CURRENT_DATE.
        string? canonical = name.ToUpperInvariant() switch
        {
            "CURRENT_TIMESTAMP" => "NOW",
            "CURRENT_DATE" => "DATE",
            _ => null,
        };
        if (canonical is null)
        {
            function = null!;
            return false;
        }
        // The indexer throws if the target is missing; NOW and DATE are both registered in
        // BuildScalars, so both mappings resolve.
        function = Scalars[canonical];
        return true;
    }

    public static bool TryGetScalar(string name, out ScalarFunction function) =>
        Scalars.TryGetValue(name, out function!);

    /// <summary>
    /// Returns false for unknown names and for forms the aggregate set does not accept. The star
    /// form is valid only for COUNT and becomes CountStar. MIN and MAX count as aggregates only
    /// with exactly one argument, so MIN(a, b) returns false here, while the scalar MIN and MAX
    /// below are registered for two or more arguments.
    /// </summary>
    public static bool TryGetAggregate(string name, int argumentCount, bool star, out AggregateKind kind)
    {
        if (!Aggregates.TryGetValue(name, out kind))
        {
            return false;
        }
        if (star)
        {
            if (kind != AggregateKind.Count)
            {
                return false;
            }
            kind = AggregateKind.CountStar;
            return true;
        }
        return kind is not (AggregateKind.Min or AggregateKind.Max)
            || argumentCount == 1;
    }

    /// <summary>
    /// Exposes every registered scalar name in the casing given at registration, which is upper
    /// case throughout this file.
    /// </summary>
    public static IEnumerable<string> ScalarNames => Scalars.Keys;

    #region Core

    /// <summary>
    /// Each entry gives the name, the minimum and maximum argument counts, the type checker and the
    /// evaluator, with optional PropagatesNull and Deterministic flags. int.MaxValue as the maximum
    /// means the function accepts any number of arguments.
    /// </summary>
    private static FrozenDictionary<string, ScalarFunction> BuildScalars()
    {
        List<ScalarFunction> list =
        [
            new("ABS", 1, 1, NumericSame, static (a, _, p) => Abs(a, p)),
            new("CEILING", 1, 1, NumericSame, static (a, _, p) => Rounding(a[0], Math.Ceiling, Math.Ceiling, p)),
            new("FLOOR", 1, 1, NumericSame, static (a, _, p) => Rounding(a[0], Math.Floor, Math.Floor, p)),
        ];
        // SIGN accepts any numeric type but always yields an integer: -1, 0 or 1.
        list.Add(new ScalarFunction("SIGN", 1, 1, static (n, a, _) => { RequireNumeric(n, a, 0); return DravonixType.Integer; }, static (a, _, p) => Sign(a, p)));
        list.Add(new ScalarFunction("ROUND", 1, 2, RoundType, Round));
        list.Add(new ScalarFunction("LENGTH", 1, 1, LengthType, Length));
        // Invariant casing keeps results independent of the current thread culture, so the same
        // text always maps to the same output.
        list.Add(new ScalarFunction("LOWER", 1, 1, TextToText, static (a, _, p) => Transform(a, s => s.ToLowerInvariant())));
        list.Add(new ScalarFunction("UPPER", 1, 1, TextToText, static (a, _, p) => Transform(a, s => s.ToUpperInvariant())));
        // SUBSTRING is a second name for SUBSTR and shares its checker and evaluator.
        list.Add(new ScalarFunction("SUBSTR", 2, 3, SubstrType, Substr));
        list.Add(new ScalarFunction("SUBSTRING", 2, 3, SubstrType, Substr));
        list.Add(new ScalarFunction("TRIM", 1, 2, TrimType, static (a, _, p) => Trim(a, true, true)));
        list.Add(new ScalarFunction("LTRIM", 1, 2, TrimType, static (a, _, p) => Trim(a, true, false)));
        list.Add(new ScalarFunction("RTRIM", 1, 2, TrimType, static (a, _, p) => Trim(a, false, true)));
        list.Add(new ScalarFunction("REPLACE", 3, 3, AllText, Replace));
        list.Add(new ScalarFunction("INSTR", 2, 2, static (n, a, _) => { AllText(n, a, _); return DravonixType.Integer; },
            Instr));
        list.Add(new ScalarFunction("HEX", 1, 1, static (_, _, _) => DravonixType.Text, Hex));
        // COALESCE and IFNULL opt out of null propagation because their evaluator must see NULL
        // arguments in order to skip past them.
        list.Add(new ScalarFunction("COALESCE", 1, int.MaxValue, static (n, a, _) => Common(n, a, 0),
            static (a, _, p) => Coalesce(a, p)) { PropagatesNull = false });
        list.Add(new ScalarFunction("IFNULL", 2, 2, static (n, a, _) => Common(n, a, 0),
            static (a, _, p) => Coalesce(a, p)) { PropagatesNull = false });
        list.Add(new ScalarFunction("NULLIF", 2, 2, NullIfType, NullIf) { PropagatesNull = false });
        list.Add(new ScalarFunction("IIF", 3, 3, IifType, Iif) { PropagatesNull = false });
        // These scalar forms need at least two arguments; the one-argument MIN and MAX are taken
        // by the aggregate table.
        list.Add(new ScalarFunction("MIN", 2, int.MaxValue, static (n, a, _) => Common(n, a, 0),
            static (a, _, p) => Extreme(a, p, false)));
        list.Add(new ScalarFunction("MAX", 2, int.MaxValue, static (n, a, _) => Common(n, a, 0),
            static (a, _, p) => Extreme(a, p, true)));
        // Each runtime type maps to its SQL name; the final arm, GUID, covers every type not
        // listed before it.
        list.Add(new ScalarFunction("TYPEOF", 1, 1, static (_, _, _) => DravonixType.Text,
            static (a, _, _) => DravonixValue.FromText(a[0].Type switch
            {
                DravonixType.Null => "NULL", DravonixType.Integer => "INTEGER", DravonixType.Decimal => "DECIMAL",
                DravonixType.Real => "REAL", DravonixType.Text => "TEXT", DravonixType.Blob => "BLOB",
                DravonixType.Date => "DATE", DravonixType.DateTime => "DATETIME",
                DravonixType.Boolean => "BOOLEAN", _ => "GUID",
            })) { PropagatesNull = false });
        // The current time comes from the execution context's Now rather than from the system
        // clock.
        list.Add(new ScalarFunction("NOW", 0, 0, static (_, _, _) => DravonixType.DateTime,
            static (_, c, _) => DravonixValue.FromDateTime(c.Now)));
        list.Add(new ScalarFunction("DATE", 0, 1, DateType, static (a, c, p) => Date(a, c, p)) { PropagatesNull = true });
        // NextInt64 treats its upper bound as exclusive, so values run from long.MinValue up to
        // long.MaxValue - 1.
        list.Add(new ScalarFunction("RANDOM", 0, 0, static (_, _, _) => DravonixType.Integer,
            static (_, _, _) => DravonixValue.FromInt64(Random.Shared.NextInt64(long.MinValue, long.MaxValue))) { Deterministic = false });
        list.Add(new ScalarFunction("NEWID", 0, 0, static (_, _, _) => DravonixType.Guid,
            static (_, _, _) => DravonixValue.FromGuid(Guid.NewGuid())) { Deterministic = false });
        list.Add(new ScalarFunction("LAST_INSERT_ROWID", 0, 0, static (_, _, _) => DravonixType.Integer,
            static (_, c, _) => DravonixValue.FromInt64(c.LastInsertRowId)) { Deterministic = false });
        // RAISE is declared with the Null type and is marked neither null-propagating nor
        // deterministic.
        list.Add(new ScalarFunction("RAISE", 1, 2, static (_, _, _) => DravonixType.Null,
            static (a, c, p) => Raise(a, c, p)) { PropagatesNull = false, Deterministic = false });
        list.Add(new ScalarFunction("CHANGES", 0, 0, static (_, _, _) => DravonixType.Integer,
            static (_, c, _) => DravonixValue.FromInt64(c.Changes)) { Deterministic = false });
        // The category helpers only append to the same list, so every name still goes through the
        // duplicate check below.
        AddMath(list);
        AddText(list);
        AddDates(list);
        AddIdentifiers(list);
        AddJson(list);
        AddFullText(list);

        // Dictionary.Add throws on a second function with the same name, compared without case. A
        // duplicate registration therefore fails when the type initializes, not at query time.
        Dictionary<string, ScalarFunction> scalars = new(StringComparer.OrdinalIgnoreCase);
        foreach (ScalarFunction function in list)
        {
            scalars.Add(function.Name, function);
        }
        return scalars.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Numeric functions whose result keeps the argument's type.</summary>
    private static DravonixType NumericSame(string name, IReadOnlyList<BoundExpression> args, SourcePosition position)
    {
        // The result type equals the argument's type. For example, ABS over a decimal column stays
        // decimal.
        RequireNumeric(name, args, 0);
        return args[0].Type;
    }

    /// <summary>ROUND(value [, places]) – the second argument must be an integer.</summary>
    private static DravonixType RoundType(string name, IReadOnlyList<BoundExpression> args, SourcePosition position)
    {
        RequireNumeric(name, args, 0);
        if (args.Count > 1)
        {
            // The places argument must be an integer. The value being rounded keeps its own
            // numeric type.
            RequireInteger(name, args, 1);
        }
        return args[0].Type;
    }

    /// <summary>LENGTH is meaningful for text and blobs, not numbers or dates.</summary>
    private static DravonixType LengthType(string name, IReadOnlyList<BoundExpression> args, SourcePosition position)
    {
        // Only text and blobs are accepted. Numbers and dates are rejected at planning time,
        // before any row is read.
        Require(name, args, 0, args[0].Type is DravonixType.Text or DravonixType.Blob, EngineMessages.SqlExpectedTextOrBlob);
        return DravonixType.Integer;
    }

    /// <summary>LOWER/UPPER</summary>
    private static DravonixType TextToText(string name, IReadOnlyList<BoundExpression> args, SourcePosition position)
    {
        RequireText(name, args, 0);
        return DravonixType.Text;
    }

    /// <summary>REPLACE(text, find, replacement) – all three must be text.</summary>
    private static DravonixType AllText(string name, IReadOnlyList<BoundExpression> args, SourcePosition position)
    {
        // Checks every argument present, so the same checker serves REPLACE with three arguments
        // and TRIM with one or two.
        for (int index = 0; index < args.Count; index++)
        {
            RequireText(name, args, index);
        }
        return DravonixType.Text;
    }

    /// <summary>SUBSTR(text, start [, length])</summary>
    private static DravonixType SubstrType(string name, IReadOnlyList<BoundExpression> args, SourcePosition position)
    {
        RequireText(name, args, 0);
        // Start and the optional length must both be integers; the loop covers the two-argument
        // and the three-argument forms.
        for (int index = 1; index < args.Count; index++)
        {
            RequireInteger(name, args, index);
        }
        return DravonixType.Text;
    }

    /// <summary>TRIM(text [, characters])</summary>
    private static DravonixType TrimType(string name, IReadOnlyList<BoundExpression> args, SourcePosition position)
        => AllText(name, args, position);

    /// <summary>NULLIF(a, b) – b is compared, so the two structures must agree.</summary>
    private static DravonixType NullIfType(string name, IReadOnlyList<BoundExpression> args, SourcePosition position)
    {
        // Common is called to check that both arguments agree, but the result keeps the first
        // argument's type, because NULLIF returns that argument or NULL.
        Common(name, args, 0);
        return args[0].Type;
    }

    /// <summary>IIF(condition, then, else)</summary>
    private static DravonixType IifType(string name, IReadOnlyList<BoundExpression> args, SourcePosition position)
    {
        // The condition must be boolean. The result type comes from Common starting at index 1, so
        // it covers the then and else branches.
        RequireBoolean(name, args, 0);
        return Common(name, args, 1);
    }

    /// <summary>DATE([value]) – the optional argument must be a date, a datetime or text.</summary>
    private static DravonixType DateType(string name, IReadOnlyList<BoundExpression> args, SourcePosition position)
    {
        // With no argument, DATE returns today's date and needs no check.
        if (args.Count == 1)
        {
            Require(name, args, 0, args[0].Type is DravonixType.Text or DravonixType.Date or DravonixType.DateTime, EngineMessages.SqlExpectedDate);
        }
        return DravonixType.Date;
    }

    #endregion

    #region Evaluation

    /// <summary>
    /// Math.Abs(long.MinValue) would throw because that value has no positive Int64 counterpart, so
    /// it is reported as an SQL integer overflow naming ABS.
    /// </summary>
    private static DravonixValue Abs(ReadOnlySpan<DravonixValue> a, SourcePosition position) => a[0].Type switch
    {
        DravonixType.Integer => a[0].AsInt64() != long.MinValue ? DravonixValue.FromInt64(Math.Abs(a[0].AsInt64()))
            : throw SqlErrors.At(position, SqlErrorCode.ArithmeticError, EngineMessages.SqlIntegerOverflow, "ABS"),
        DravonixType.Decimal => DravonixValue.FromDecimal(Math.Abs(a[0].AsDecimal())),
        DravonixType.Real => DravonixValue.FromDouble(Math.Abs(a[0].AsDouble())),
        _ => throw TypeError("ABS", a[0], position),
    };

    /// <summary>
    /// Each numeric type is reduced to its sign as an Int64, so the result type does not depend on
    /// the input type.
    /// </summary>
    private static DravonixValue Sign(ReadOnlySpan<DravonixValue> a, SourcePosition position) => a[0].Type switch
    {
        DravonixType.Integer => DravonixValue.FromInt64(Math.Sign(a[0].AsInt64())),
        DravonixType.Decimal => DravonixValue.FromInt64(Math.Sign(a[0].AsDecimal())),
        DravonixType.Real => DravonixValue.FromInt64(Math.Sign(a[0].AsDouble())),
        _ => throw TypeError("SIGN", a[0], position),
    };

    /// <summary>CEILING/FLOOR on an integer is a no-op and keeps integer width.</summary>
    private static DravonixValue Rounding(in DravonixValue v, Func<decimal, decimal> forDecimal, Func<double, double> forDouble, SourcePosition position) =>
        v.Type switch
        {
            DravonixType.Integer => v,
            DravonixType.Decimal => DravonixValue.FromDecimal(forDecimal(v.AsDecimal())),
            DravonixType.Real => DravonixValue.FromDouble(forDouble(v.AsDouble())),
            _ => throw TypeError("CEILING/FLOOR", v, position),
        };

    /// <summary>COALESCE/IFNULL return the first non-null argument.</summary>
    private static DravonixValue Coalesce(ReadOnlySpan<DravonixValue> a, SourcePosition position)
    {
        // The first pass folds the types of all non-null arguments through Common. The second pass
        // converts the first non-null value to that folded type, so the result's type matches the
        // type chosen at planning time even when an earlier argument has a narrower type. Only
        // when every argument is NULL does it return NULL.
        DravonixType type = DravonixType.Null;
        foreach (DravonixValue value in a)
        {
            if (!value.IsNull)
            {
                type = Common("COALESCE", type, value.Type, position);
            }
        }
        foreach (DravonixValue value in a)
        {
            if (!value.IsNull)
            {
                return ToCommon(value, type, position);
            }
        }
        return DravonixValue.Null;
    }

    /// <summary>DATE() → today's date. Otherwise converts a datetime/text to a date.</summary>
    private static DravonixValue Date(ReadOnlySpan<DravonixValue> a, ExecutionContext context, SourcePosition position)
    {
        if (a.Length == 0)
        {
            // DateOnly.FromDateTime keeps only the calendar part of the context's current time.
            return DravonixValue.FromDate(DateOnly.FromDateTime(context.Now));
        }
        DravonixValue value = a[0];
        // Text is tried first as an exact, trimmed year-month-day string. If that fails, a general
        // invariant parse is tried, which assumes UTC when no offset is given and converts any
        // stated offset to UTC before the day is taken, so an offset can move the result to the
        // neighbouring day. Text that neither parse accepts raises ConversionFailed, and non-date,
        // non-text values raise an argument-type error.
        return value.Type switch
        {
            DravonixType.Date => value,
            DravonixType.DateTime => DravonixValue.FromDate(DateOnly.FromDateTime(value.AsDateTime())),
            DravonixType.Text when DateOnly.TryParseExact(
                value.AsString().Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly day) =>
                DravonixValue.FromDate(day),
            DravonixType.Text when DateTime.TryParse(value.AsString(), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime moment) =>
                DravonixValue.FromDate(DateOnly.FromDateTime(moment)),
            DravonixType.Text => throw SqlErrors.At(position, SqlErrorCode.ConversionFailed, EngineMessages.SqlCastFailed, value.AsString(), "DATE"),
            _ => throw TypeError("DATE", value, position),
        };
    }

    /// <summary>
    /// Builds the argument-type error used by the numeric evaluators and DATE. It always names
    /// argument 1 and reports the value's SQL type name.
    /// </summary>
    private static EngineException TypeError(string name, in DravonixValue value, SourcePosition position) =>
        SqlErrors.At(position, SqlErrorCode.TypeMismatch, EngineMessages.SqlArgumentType,
            1, name, ColumnType.SqlName(value.Type), EngineMessages.SqlExpectedNumber);

    #endregion

    #region Math, text, dates, identifiers, hashing

    /// <summary>
    /// Every entry except PI, MOD and TRUNC/TRUNCATE uses AllNumericToReal, so those results are
    /// real whatever numeric type goes in.
    /// </summary>
    private static void AddMath(List<ScalarFunction> list)
    {
        list.Add(new ScalarFunction("POWER", 2, 2, AllNumericToReal, static (a, _, p) => Power(a, p)));
        list.Add(new ScalarFunction("POW", 2, 2, AllNumericToReal, static (a, _, p) => Power(a, p)));
        list.Add(new ScalarFunction("SQRT", 1, 1, AllNumericToReal, static (a, _, p) => ApplyReal(a, p, Math.Sqrt)));
        list.Add(new ScalarFunction("EXP", 1, 1, AllNumericToReal, static (a, _, p) => ApplyReal(a, p, Math.Exp)));
        list.Add(new ScalarFunction("LN", 1, 1, AllNumericToReal, static (a, _, p) => ApplyReal(a, p, Math.Log)));
        list.Add(new ScalarFunction("LOG", 1, 2, AllNumericToReal, Log));
        list.Add(new ScalarFunction("LOG10", 1, 1, AllNumericToReal, static (a, _, p) => ApplyReal(a, p, Math.Log10)));
        list.Add(new ScalarFunction("LOG2", 1, 1, AllNumericToReal, static (a, _, p) => ApplyReal(a, p, Math.Log2)));
        list.Add(new ScalarFunction("PI", 0, 0, static (_, _, _) => DravonixType.Real, static (_, _, _) => DravonixValue.FromDouble(Math.PI)));
        list.Add(new ScalarFunction("SIN", 1, 1, AllNumericToReal, static (a, _, p) => ApplyReal(a, p, Math.Sin)));
        list.Add(new ScalarFunction("COS", 1, 1, AllNumericToReal, static (a, _, p) => ApplyReal(a, p, Math.Cos)));
        list.Add(new ScalarFunction("TAN", 1, 1, AllNumericToReal, static (a, _, p) => ApplyReal(a, p, Math.Tan)));
        list.Add(new ScalarFunction("ASIN", 1, 1, AllNumericToReal, static (a, _, p) => ApplyReal(a, p, Math.Asin)));
        list.Add(new ScalarFunction("ACOS", 1, 1, AllNumericToReal, static (a, _, p) => ApplyReal(a, p, Math.Acos)));
        list.Add(new ScalarFunction("ATAN", 1, 1, AllNumericToReal, static (a, _, p) => ApplyReal(a, p, Math.Atan)));
        list.Add(new ScalarFunction("ATAN2", 2, 2, AllNumericToReal, static (a, _, p) => Atan2(a, p)));
        // The conversion factor is computed once per call. For example, an input of Math.PI gives
        // 180.
        list.Add(new ScalarFunction("DEGREES", 1, 1, AllNumericToReal, static (a, _, p) => ApplyReal(a, p, d => d * (180 / Math.PI))));
        list.Add(new ScalarFunction("RADIANS", 1, 1, AllNumericToReal, static (a, _, p) => ApplyReal(a, p, d => d * (Math.PI / 180))));
        // MOD keeps a common numeric type rather than forcing real; see ModType.
        list.Add(new ScalarFunction("MOD", 2, 2, ModType, Mod));
        // TRUNC and TRUNCATE reuse ROUND's checker: a numeric value plus an optional integer
        // places argument.
        list.Add(new ScalarFunction("TRUNC", 1, 2, RoundType, Truncate));
        list.Add(new ScalarFunction("TRUNCATE", 1, 2, RoundType, Truncate));
    }

    private static DravonixType AllNumericToReal(string name, IReadOnlyList<BoundExpression> args, SourcePosition position)
    {
        // Every argument must be numeric; the loop serves one-argument functions like SQRT and
        // two-argument functions like ATAN2.
        for (int index = 0; index < args.Count; index++)
        {
            RequireNumeric(name, args, index);
        }
        return DravonixType.Real;
    }

    /// <summary>
    /// Maps NaN and the infinities to SQL NULL. For example, a NaN result becomes NULL rather than
    /// a stored NaN.
    /// </summary>
    private static DravonixValue Real(double value) => double.IsFinite(value) ? DravonixValue.FromDouble(value) : DravonixValue.Null;

    private static DravonixType ModType(string name, IReadOnlyList<BoundExpression> args, SourcePosition position)
    {
        // Both operands must be numeric. Common then decides whether the result is integer,
        // decimal or real.
        RequireNumeric(name, args, 0);
        RequireNumeric(name, args, 1);
        return Common(name, args, 0);
    }

    private static void AddText(List<ScalarFunction> list)
    {
        list.Add(new ScalarFunction("LPAD", 2, 3, PadType, static (a, _, p) => Pad(a, true, p)));
        list.Add(new ScalarFunction("RPAD", 2, 3, PadType, static (a, _, p) => Pad(a, false, p)));
        // LEFT and RIGHT count runes rather than UTF-16 chars, so a character outside the Basic
        // Multilingual Plane counts once.
        list.Add(new ScalarFunction("LEFT", 2, 2, TextAndInteger, static (a, _, p) => Slice(a[0].AsString()!, a[1].AsInt64(), false)));
        list.Add(new ScalarFunction("RIGHT", 2, 2, TextAndInteger, static (a, _, p) => Slice(a[0].AsString()!, a[1].AsInt64(), true)));
        list.Add(new ScalarFunction("REVERSE", 1, 1, TextToText, static (a, _, p) => Reverse(a[0].AsString()!)));
        list.Add(new ScalarFunction("REPEAT", 2, 2, TextAndInteger, Repeat));
        // CONCAT opts out of null propagation, so NULL arguments reach ConcatValues instead of
        // making the whole result NULL.
        list.Add(new ScalarFunction("CONCAT", 1, int.MaxValue, static (_, _, _) => DravonixType.Text,
            static (a, _, _) => ConcatValues(a, 0, null)) { PropagatesNull = false });
        // Only the separator is type-checked; the values after it may be of any type.
        list.Add(new ScalarFunction("CONCAT_WS", 2, int.MaxValue, ConcatWsType, ConcatWs) { PropagatesNull = false });
        list.Add(new ScalarFunction("SPLIT_PART", 3, 3, SplitPartType, SplitPart));
        // Regex functions share RegexType for checking, and each wrapper swaps in its own result
        // type: boolean for LIKE, integer for COUNT.
        list.Add(new ScalarFunction("REGEXP_LIKE", 2, 3, static (n, a, p) => { RegexType(n, a, p); return DravonixType.Boolean; },
            RegexLike));
        list.Add(new ScalarFunction("REGEXP_SUBSTR", 2, 3, RegexType, RegexSubstr));
        list.Add(new ScalarFunction("REGEXP_COUNT", 2, 3, static (n, a, p) => { RegexType(n, a, p); return DravonixType.Integer; },
            RegexCount));
        list.Add(new ScalarFunction("REGEXP_REPLACE", 3, 4, RegexType, RegexReplace));
    }

    /// <summary>LPAD/RPAD(text, length [, fill]).</summary>
    private static DravonixType PadType(string name, IReadOnlyList<BoundExpression> args, SourcePosition position)
    {
        // The fill argument is optional; when present it must be text like the value being padded.
        RequireText(name, args, 0);
        RequireInteger(name, args, 1);
        if (args.Count > 2)
        {
            RequireText(name, args, 2);
        }
        return DravonixType.Text;
    }

    /// <summary>LEFT/RIGHT take a text and a length.</summary>
    private static DravonixType TextAndInteger(string name, IReadOnlyList<BoundExpression> args, SourcePosition position)
    {
        RequireText(name, args, 0);
        RequireInteger(name, args, 1);
        return DravonixType.Text;
    }

    /// <summary>CONCAT_WS takes a separator followed by any number of values.</summary>
    private static DravonixType ConcatWsType(string name, IReadOnlyList<BoundExpression> args, SourcePosition position)
    {
        // Checks only the separator at index 0, leaving the joined values unconstrained.
        RequireText(name, args, 0);
        return DravonixType.Text;
    }

    /// <summary>SPLIT_PART(text, delimiter, n).</summary>
    private static DravonixType SplitPartType(string name, IReadOnlyList<BoundExpression> args, SourcePosition position)
    {
        RequireText(name, args, 0);
        RequireText(name, args, 1);
        RequireInteger(name, args, 2);
        return DravonixType.Text;
    }

    /// <summary>All regular-expression functions take only text arguments.</summary>
    private static DravonixType RegexType(string name, IReadOnlyList<BoundExpression> args, SourcePosition position)
    {
        // Pattern, subject and the optional flags or replacement arguments must all be text.
        for (int index = 0; index < args.Count; index++)
        {
            RequireText(name, args, index);
        }
        return DravonixType.Text;
    }

    /// <summary>
    /// Splits text into Unicode scalar values, so a surrogate pair becomes one element. The
    /// text-slicing helpers index into this list.
    /// </summary>
    private static List<Rune> Runes(string text)
    {
        List<Rune> runes = [];
        foreach (Rune rune in text.EnumerateRunes())
        {
            runes.Add(rune);
        }
        return runes;
    }

    /// <summary>
    /// Rebuilds text from runes[start .. start + count). The callers keep that range inside the
    /// list; the capacity hint is in runes, not chars.
    /// </summary>
    private static string Join(List<Rune> runes, int start, int count)
    {
        StringBuilder builder = new StringBuilder(count);
        for (int index = start; index < start + count; index++)
        {
            builder.Append(runes[index].ToString());
        }
        return builder.ToString();
    }

    /// <summary>
    /// Takes n runes from the start or the end. For example, n = 2 on "héllo" gives "hé" from the
    /// start and "lo" from the end. Zero or a negative n gives empty text, and an n at or above the
    /// rune count returns the text unchanged.
    /// </summary>
    private static DravonixValue Slice(string text, long n, bool fromEnd)
    {
        if (n <= 0)
        {
            return DravonixValue.FromText(string.Empty);
        }
        List<Rune> runes = Runes(text);
        if (n >= runes.Count)
        {
            return DravonixValue.FromText(text);
        }
        // The cast cannot lose data: n is positive and smaller than runes.Count, which is an int.
        int take = (int)n;
        return DravonixValue.FromText(Join(runes, fromEnd ? runes.Count - take : 0, take));
    }

    /// <summary>
    /// Reverses runes rather than chars, so a surrogate pair keeps its two halves in order.
    /// </summary>
    private static DravonixValue Reverse(string text)
    {
        List<Rune> runes = Runes(text);
        StringBuilder builder = new StringBuilder(text.Length);
        for (int index = runes.Count - 1; index >= 0; index--)
        {
            builder.Append(runes[index].ToString());
        }
        return DravonixValue.FromText(builder.ToString());
    }

    /// <summary>
    /// Compiled patterns are keyed by pattern and options together, so the same pattern with
    /// different flags compiles separately.
    /// </summary>
    private static readonly ConcurrentDictionary<(string Pattern, RegexOptions Options), Regex> RegexCache = new();
    /// <summary>
    /// Every compiled Regex gets this match timeout, so a single evaluation cannot run a pattern
    /// for more than two seconds.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// On a cache miss the pattern is compiled with the timeout, and an invalid pattern becomes an
    /// SQL InvalidArgument error that carries the parser's message. Two threads can compile the same
    /// pattern at once; the last write wins, and both results are usable.
    /// </summary>
    private static Regex GetRegex(string name, string pattern, RegexOptions options, SourcePosition position)
    {
        if (RegexCache.TryGetValue((pattern, options), out Regex? cached))
        {
            return cached;
        }
        Regex regex;
        try
        {
            regex = new Regex(pattern, options, RegexTimeout);
        }
        catch (ArgumentException exception)
        {
            throw SqlErrors.At(position, SqlErrorCode.InvalidArgument, EngineMessages.SqlRegexInvalid, name, pattern, exception.Message);
        }
        // Once 64 patterns are cached, the whole cache is emptied before the new one is added,
        // which bounds the cache's memory without tracking usage.
        if (RegexCache.Count >= 64)
        {
            RegexCache.Clear();
        }
        return RegexCache[(pattern, options)] = regex;
    }

    /// <summary>
    /// Builds the error for a match that exceeded RegexTimeout; the message includes the limit in
    /// seconds.
    /// </summary>
    private static EngineException RegexTimedOut(string name, SourcePosition position) =>
        SqlErrors.At(position, SqlErrorCode.InvalidArgument, EngineMessages.SqlRegexTimeout, name, RegexTimeout.TotalSeconds);

    private static void AddDates(List<ScalarFunction> list)
    {
        // The part extractors accept a date, a datetime or date text, and all return integers.
        list.Add(new ScalarFunction("YEAR", 1, 1, DatePartType, static (a, _, p) => PartOf(a, p, DatePart.Year)));
        list.Add(new ScalarFunction("MONTH", 1, 1, DatePartType, static (a, _, p) => PartOf(a, p, DatePart.Month)));
        list.Add(new ScalarFunction("DAY", 1, 1, DatePartType, static (a, _, p) => PartOf(a, p, DatePart.Day)));
        list.Add(new ScalarFunction("HOUR", 1, 1, DatePartType, static (a, _, p) => PartOf(a, p, DatePart.Hour)));
        list.Add(new ScalarFunction("MINUTE", 1, 1, DatePartType, static (a, _, p) => PartOf(a, p, DatePart.Minute)));
        list.Add(new ScalarFunction("SECOND", 1, 1, DatePartType, static (a, _, p) => PartOf(a, p, DatePart.Second)));
        list.Add(new ScalarFunction("DATEADD", 3, 3, DateAddType, DateAdd));
        list.Add(new ScalarFunction("DATEDIFF", 3, 3, DateDiffType, DateDiff));
        // EOMONTH reuses DatePartType for its argument check but returns a date.
        list.Add(new ScalarFunction("EOMONTH", 1, 1, static (n, a, p) => { DatePartType(n, a, p); return DravonixType.Date; },
            EndOfMonth));
        list.Add(new ScalarFunction("STRFTIME", 2, 2, StrftimeType, Strftime));
        // The argument is optional; with none there is nothing to check.
        list.Add(new ScalarFunction("UNIXEPOCH", 0, 1, static (n, a, p) => { if (a.Count > 0) DatePartType(n, a, p); return DravonixType.Integer; },
            UnixEpoch));
    }

    /// <summary>
    /// Text counts as date-like at planning time because its contents can only be parsed at run
    /// time.
    /// </summary>
    private static bool IsDateLike(DravonixType type) => type is DravonixType.Text or DravonixType.Date or DravonixType.DateTime;

    /// <summary>YEAR/MONTH/... accept a date, a datetime or date text.</summary>
    private static DravonixType DatePartType(string name, IReadOnlyList<BoundExpression> args, SourcePosition position)
    {
        // Only argument 0 is checked; these functions take exactly one argument.
        Require(name, args, 0, IsDateLike(args[0].Type), EngineMessages.SqlExpectedDate);
        return DravonixType.Integer;
    }

    /// <summary>DATEADD(part, amount, date)</summary>
    private static DravonixType DateAddType(string name, IReadOnlyList<BoundExpression> args, SourcePosition position)
    {
        // The part name must be text and the amount an integer; the part name itself is validated
        // only at run time.
        RequireText(name, args, 0);
        RequireInteger(name, args, 1);
        Require(name, args, 2, IsDateLike(args[2].Type), EngineMessages.SqlExpectedDate);
        // A pure date stays a date. Text or a datetime becomes a datetime, because text may carry
        // a time of day.
        return args[2].Type == DravonixType.Date ? DravonixType.Date : DravonixType.DateTime;
    }

    /// <summary>DATEDIFF(part, from, to)</summary>
    private static DravonixType DateDiffType(string name, IReadOnlyList<BoundExpression> args, SourcePosition position)
    {
        // Both endpoints accept any date-like type independently; they need not match each other.
        RequireText(name, args, 0);
        Require(name, args, 1, IsDateLike(args[1].Type), EngineMessages.SqlExpectedDate);
        Require(name, args, 2, IsDateLike(args[2].Type), EngineMessages.SqlExpectedDate);
        return DravonixType.Integer;
    }

    /// <summary>STRFTIME(format, date)</summary>
    private static DravonixType StrftimeType(string name, IReadOnlyList<BoundExpression> args, SourcePosition position)
    {
        // The format comes first and the date second.
        RequireText(name, args, 0);
        Require(name, args, 1, IsDateLike(args[1].Type), EngineMessages.SqlExpectedDate);
        return DravonixType.Text;
    }

    /// <summary>
    /// A date becomes midnight UTC. Text is parsed with the invariant culture, assuming UTC when no
    /// offset is given and converting any offset to UTC. The arm that checks for Text is reached
    /// only after that parse fails, so it reports a cast failure, and every other type reports an
    /// argument-type error.
    /// </summary>
    private static DateTime ToDateTime(string name, in DravonixValue v, SourcePosition position) => v.Type switch
    {
        DravonixType.DateTime => v.AsDateTime(),
        DravonixType.Date => v.AsDate().ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc),
        DravonixType.Text when DateTime.TryParse(v.AsString(), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime moment) => moment,
        _ when v.Type == DravonixType.Text => throw SqlErrors.At(position, SqlErrorCode.ConversionFailed,
            EngineMessages.SqlCastFailed, v.AsString(), "DATETIME"),
        _ => throw SqlErrors.At(position, SqlErrorCode.TypeMismatch, EngineMessages.SqlArgumentType,
            1, name, ColumnType.SqlName(v.Type), EngineMessages.SqlExpectedDate),
    };

    /// <summary>
    /// Turns an unrecognized part name into an SQL InvalidArgument error that names the function and
    /// the text given.
    /// </summary>
    private static DatePart ParsePart(string name, string text, SourcePosition position) =>
        TryParsePart(text) ?? throw SqlErrors.At(position, SqlErrorCode.InvalidArgument, EngineMessages.SqlDatePartUnknown, name, text);

    /// <summary>
    /// Matching trims and lower-cases first, so " Month " and "MM" both give Month. The single
    /// letter m means month; minutes use mi or n.
    /// </summary>
    private static DatePart? TryParsePart(string text) => text.Trim().ToLowerInvariant() switch
    {
        "year" or "yyyy" or "years" or "yy" => DatePart.Year,
        "qq" or "quarter" or "quarters" or "q" => DatePart.Quarter,
        "month" or "mm" or "months" or "m" => DatePart.Month,
        "week" or "weeks" or "wk" or "ww" => DatePart.Week,
        "days" or "dd" or "day" or "d" => DatePart.Day,
        "hour" or "hours" or "hh" => DatePart.Hour,
        "mi" or "minutes" or "minute" or "n" => DatePart.Minute,
        "ss" or "seconds" or "second" or "s" => DatePart.Second,
        "ms" or "millisecond" or "milliseconds" => DatePart.Millisecond,
        _ => null,
    };

    /// <summary>Number of whole <paramref name="unit"/>-tick units in <paramref name="value"/>.</summary>
    internal static long WholeUnits(DateTime value, long unit) => value.Ticks / unit;

    /// <summary>
    /// The units that ParsePart can return. Quarter, Week and Millisecond have no extractor
    /// function of their own.
    /// </summary>
    private enum DatePart { Year, Quarter, Month, Week, Day, Hour, Minute, Second, Millisecond }

    private static void AddIdentifiers(List<ScalarFunction> list)
    {
        // UUID returns text in hyphenated "D" form; NEWID returns the same kind of value as a
        // native GUID.
        list.Add(new ScalarFunction("UUID", 0, 0, static (_, _, _) => DravonixType.Text,
            static (_, _, _) => DravonixValue.FromText(Guid.NewGuid().ToString("D"))) { Deterministic = false });
        // Version 7 GUIDs start with a timestamp, so values generated later sort after earlier
        // ones.
        list.Add(new ScalarFunction("UUID7", 0, 0, static (_, _, _) => DravonixType.Text,
            static (_, _, _) => DravonixValue.FromText(Guid.CreateVersion7().ToString("D"))) { Deterministic = false });
        // The integer selects the algorithm inside Hash: 5 for MD5, 1 for SHA1, 256 for SHA256,
        // and any other value for SHA512.
        list.Add(new ScalarFunction("MD5", 1, 1, HashType, static (a, _, p) => Hash(a[0], 5)));
        list.Add(new ScalarFunction("SHA1", 1, 1, HashType, static (a, _, p) => Hash(a[0], 1)));
        list.Add(new ScalarFunction("SHA256", 1, 1, HashType, static (a, _, p) => Hash(a[0], 256)));
        list.Add(new ScalarFunction("SHA512", 1, 1, HashType, static (a, _, p) => Hash(a[0], 512)));
        list.Add(new ScalarFunction("TO_BASE64", 1, 1, HashType, static (a, _, p) =>
            DravonixValue.FromText(Convert.ToBase64String(BytesOf(a[0])))));
        // FROM_BASE64 takes text and returns a blob, the reverse of TO_BASE64.
        list.Add(new ScalarFunction("FROM_BASE64", 1, 1, TextToBlob, FromBase64));
    }

    /// <summary>MD5/SHA1/SHA256/SHA512/TO_BASE64 accept text or a blob.</summary>
    private static DravonixType HashType(string name, IReadOnlyList<BoundExpression> args, SourcePosition position)
    {
        // TO_BASE64 shares this checker, since its result is also text built from the input's
        // bytes.
        Require(name, args, 0, args[0].Type is DravonixType.Text or DravonixType.Blob, EngineMessages.SqlExpectedTextOrBlob);
        return DravonixType.Text;
    }

    private static DravonixType TextToBlob(string name, IReadOnlyList<BoundExpression> args, SourcePosition position)
    {
        RequireText(name, args, 0);
        return DravonixType.Blob;
    }

    /// <summary>
    /// Blobs are used as stored and text is encoded as UTF-8, so hashing the text 'abc' and hashing
    /// a blob holding those three UTF-8 bytes give the same digest.
    /// </summary>
    private static byte[] BytesOf(in DravonixValue value) => value.Type == DravonixType.Blob ? value.AsBlob()! : Encoding.UTF8.GetBytes(value.AsString()!);

    /// <summary>
    /// The digest is written as lowercase hex, two characters per byte. For example, SHA256 gives
    /// 64 characters and MD5 gives 32.
    /// </summary>
    private static DravonixValue Hash(in DravonixValue value, int kind)
    {
        byte[] bytes = BytesOf(value);
        byte[] hash = kind switch
        {
            5 => MD5.HashData(bytes),
            1 => SHA1.HashData(bytes),
            256 => SHA256.HashData(bytes),
            _ => SHA512.HashData(bytes),
        };
        return DravonixValue.FromText(Convert.ToHexStringLower(hash));
    }

    #endregion

    #region Full-text and JSON
    private static void AddFullText(List<ScalarFunction> list)
    {
        // The evaluator passes the second SQL argument first and the first second when it calls
        // FullTextIndexManager.
        list.Add(new ScalarFunction("FTS_MATCH", 2, 2, static (n, a, _) => { AllText(n, a, _); return DravonixType.Boolean; },
            static (a, _, p) => DravonixValue.FromBoolean(FullTextIndexManager.Accepts(a[1].AsString()!, a[0].AsString()!, p))));
        list.Add(new ScalarFunction("FTS_RANK", 2, 2, static (n, a, _) => { AllText(n, a, _); return DravonixType.Integer; },
            static (a, _, p) => DravonixValue.FromInt64(FullTextIndexManager.Rank(a[1].AsString()!, a[0].AsString()!, p))));
        // FTS_HIGHLIGHT takes two to four arguments, all text.
        list.Add(new ScalarFunction("FTS_HIGHLIGHT", 2, 4, HighlightType, Highlight));
    }

    private static DravonixType HighlightType(string name, IReadOnlyList<BoundExpression> args, SourcePosition position)
    {
        AllText(name, args, position);
        return DravonixType.Text;
    }

    private static void AddJson(List<ScalarFunction> list)
    {
        // JSON re-serializes the parsed document without indentation and JSON_PRETTY with it, so
        // both fail on invalid input instead of returning it unchanged.
        list.Add(new ScalarFunction("JSON", 1, 1, JsonText, static (a, _, p) => DravonixValue.FromText(JsonSupport.Write(JsonSupport.Parse(a[0], "JSON", p).Root, false))));
        list.Add(new ScalarFunction("JSON_PRETTY", 1, 1, JsonText, static (a, _, p) => DravonixValue.FromText(JsonSupport.Write(JsonSupport.Parse(a[0], "JSON_PRETTY", p).Root, true))));
        // JSON_VALID reports validity as a boolean rather than raising the parse error.
        list.Add(new ScalarFunction("JSON_VALID", 1, 1, static (n, a, _) => { JsonText(n, a, _); return DravonixType.Boolean; },
            static (a, _, p) => DravonixValue.FromBoolean(JsonSupport.Valid(a[0].AsString()!))));
        list.Add(new ScalarFunction("JSON_TYPE", 1, 2, JsonPathType, static (a, _, p) => JsonType(a, p)) { PropagatesNull = true });
        list.Add(new ScalarFunction("JSON_EXTRACT", 2, int.MaxValue, JsonPathType, static (a, _, p) => Extract(a, p, "JSON_EXTRACT", false)));
        list.Add(new ScalarFunction("JSON_QUERY", 2, int.MaxValue, JsonPathType, static (a, _, p) => Extract(a, p, "JSON_QUERY", true)));
        list.Add(new ScalarFunction("JSON_ARRAY_LENGTH", 1, 2, static (n, a, _) => { JsonPathType(n, a, _); return DravonixType.Integer; },
            static (a, _, p) => ArrayLength(a, p)));
        // NULL becomes the JSON literal null rather than SQL NULL, which is why the function opts
        // out of null propagation. Blobs are quoted as lowercase hex.
        list.Add(new ScalarFunction("JSON_QUOTE", 1, 1, static (_, _, _) => DravonixType.Text, static (a, _, p) => a[0].IsNull ? DravonixValue.FromText("null") : DravonixValue.FromText(a[0].Type == DravonixType.Blob ? JsonSupport.Quote(Convert.ToHexStringLower(a[0].AsBlob()!)) : JsonSupport.Quote(a[0].AsString()!))) { PropagatesNull = false });
        list.Add(new ScalarFunction("JSON_ARRAY", 0, int.MaxValue, static (_, _, _) => DravonixType.Text, static (a, _, p) => JsonArrayOf(a, p)) { PropagatesNull = false });
        // Key/value pairs are checked by JsonObjectType. NULL values are kept, so they reach the
        // evaluator.
        list.Add(new ScalarFunction("JSON_OBJECT", 0, int.MaxValue, JsonObjectType, JsonObjectOf) { PropagatesNull = false });
        list.Add(new ScalarFunction("JSON_SET", 3, int.MaxValue, JsonEditType, static (a, _, p) => Edit(a, p, "JSON_SET", JsonSupport.SetMode.Set)) { PropagatesNull = false });
        list.Add(new ScalarFunction("JSON_INSERT", 3, int.MaxValue, JsonEditType, static (a, _, p) => Edit(a, p, "JSON_INSERT", JsonSupport.SetMode.Insert)) { PropagatesNull = false });
        list.Add(new ScalarFunction("JSON_REPLACE", 3, int.MaxValue, JsonEditType, static (a, _, p) => Edit(a, p, "JSON_REPLACE", JsonSupport.SetMode.Replace)) { PropagatesNull = false });
        // JSON_REMOVE accepts a document alone; with no paths, it only re-serializes the document.
        list.Add(new ScalarFunction("JSON_REMOVE", 1, int.MaxValue, JsonPathType, static (a, _, p) => JsonRemove(a, p)));
    }

    private static DravonixType JsonText(string name, IReadOnlyList<BoundExpression> args, SourcePosition position)
    {
        RequireText(name, args, 0);
        return DravonixType.Text;
    }

    private static DravonixType JsonPathType(string name, IReadOnlyList<BoundExpression> args, SourcePosition position)
    {
        // The document must be text. Each path argument may be text or an integer, although the
        // error message asks for text.
        RequireText(name, args, 0);
        for (int index = 1; index < args.Count; index++)
        {
            Require(name, args, index, args[index].Type is DravonixType.Integer or DravonixType.Text, EngineMessages.SqlExpectedText);
        }
        return DravonixType.Text;
    }

    private static DravonixType JsonObjectType(string name, IReadOnlyList<BoundExpression> args, SourcePosition position)
    {
        // Keys and values must come in pairs. For example, JSON_OBJECT('a', 1, 'b') has three
        // arguments and fails at planning time.
        if (args.Count % 2 != 0)
        {
            throw SqlErrors.At(position, SqlErrorCode.WrongArgumentCount, EngineMessages.SqlJsonObjectPairs, name);
        }
        // Only the keys at even positions are checked; the values may be of any type.
        for (int index = 0; index < args.Count; index += 2)
        {
            RequireText(name, args, index);
        }
        return DravonixType.Text;
    }

    private static DravonixType JsonEditType(string name, IReadOnlyList<BoundExpression> args, SourcePosition position)
    {
        // One document plus path/value pairs always gives an odd count. For example, JSON_SET(doc,
        // '$.a', 1) has three arguments, and a fourth argument without its value fails here.
        if (args.Count % 2 == 0)
        {
            throw SqlErrors.At(position, SqlErrorCode.WrongArgumentCount, EngineMessages.SqlJsonEditPairs, name);
        }
        RequireText(name, args, 0);
        // Only the path positions 1, 3, 5 and so on are checked; the value positions accept any
        // type.
        for (int index = 1; index < args.Count; index += 2)
        {
            Require(name, args, index, args[index].Type is DravonixType.Integer or DravonixType.Text, EngineMessages.SqlExpectedText);
        }
        return DravonixType.Text;
    }

    private static DravonixValue JsonType(ReadOnlySpan<DravonixValue> a, SourcePosition position)
    {
        JsonSupport.Document document = JsonSupport.Parse(a[0], "JSON_TYPE", position);
        bool found = true;
        // Without a path, the root is reported. With a path, found is set by Find, and a missing
        // path returns SQL NULL instead of a type name.
        JsonNode? node = a.Length > 1 ? JsonSupport.Find(document, JsonSupport.ParsePath(a[1], "JSON_TYPE", position), out found) : document.Root;
        return a.Length > 1 && !found ? DravonixValue.Null : DravonixValue.FromText(JsonSupport.TypeOf(node));
    }

    /// <summary>
    /// One path returns that node directly, either as a scalar through ToText or as JSON text when
    /// asJson is true, and a missing path returns NULL. Two or more paths return a JSON array with
    /// one slot per path, where a missing path becomes JSON null.
    /// </summary>
    private static DravonixValue Extract(ReadOnlySpan<DravonixValue> a, SourcePosition position, string name, bool asJson)
    {
        JsonSupport.Document document = JsonSupport.Parse(a[0], name, position);
        if (a.Length == 2)
        {
            JsonNode? node = JsonSupport.Find(document, JsonSupport.ParsePath(a[1], name, position), out bool exists);
            if (!exists)
            {
                return DravonixValue.Null;
            }
            return asJson ? DravonixValue.FromText(JsonSupport.Write(node, false)) : JsonSupport.ToText(node);
        }
        JsonArray values = [];
        for (int index = 1; index < a.Length; index++)
        {
            JsonNode? node = JsonSupport.Find(document, JsonSupport.ParsePath(a[index], name, position), out bool exists);
            // A JsonNode can belong to only one parent, so each found node is deep-cloned before
            // it is added to the result array.
            values.Add(exists ? node?.DeepClone() : null);
        }
        return DravonixValue.FromText(JsonSupport.Write(values, false));
    }

    private static DravonixValue ArrayLength(ReadOnlySpan<DravonixValue> a, SourcePosition position)
    {
        JsonSupport.Document document = JsonSupport.Parse(a[0], "JSON_ARRAY_LENGTH", position);
        bool found = true;
        JsonNode? node = a.Length > 1 ? JsonSupport.Find(document, JsonSupport.ParsePath(a[1], "JSON_ARRAY_LENGTH", position), out found) : document.Root;
        // A value that exists but is not an array counts as length 0; only a missing path gives
        // NULL.
        return a.Length > 1 && !found ? DravonixValue.Null : DravonixValue.FromInt64(node is JsonArray array ? array.Count : 0);
    }

    private static DravonixValue JsonArrayOf(ReadOnlySpan<DravonixValue> a, SourcePosition position)
    {
        JsonArray array = [];
        foreach (DravonixValue value in a)
        {
            // NULL arguments reach this loop because JSON_ARRAY opts out of null propagation;
            // ToNode converts each value to its JSON form.
            array.Add(JsonSupport.ToNode(value));
        }
        return DravonixValue.FromText(JsonSupport.Write(array, false));
    }

    private static DravonixValue JsonRemove(ReadOnlySpan<DravonixValue> a, SourcePosition position)
    {
        JsonSupport.Document document = JsonSupport.Parse(a[0], "JSON_REMOVE", position);
        for (int index = 1; index < a.Length; index++)
        {
            // Each path is removed from the same document in order, so every later path sees the
            // document left by the earlier removals.
            JsonSupport.Remove(document, JsonSupport.ParsePath(a[index], "JSON_REMOVE", position));
        }
        return DravonixValue.FromText(JsonSupport.Write(document.Root, false));
    }

    #endregion
}
