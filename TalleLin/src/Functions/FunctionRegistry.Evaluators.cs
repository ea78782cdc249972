/*
 * The evaluators the scalar table in FunctionRegistry.cs points at: numbers, text, regular
 * expressions, dates, RAISE, full-text highlighting and JSON building. Each receives the runtime
 * argument values after null propagation (unless the entry opts out), converts them as its type
 * checker promised, and reports bad input as an SQL error at the call's position. Text is sliced
 * by runes, so a character outside the Basic Multilingual Plane counts once.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TalleLin.Collations;
using TalleLin.Engine;
using TalleLin.Execution;
using TalleLin.Records;
using TalleLin.Resources;
using TalleLin.Sql;
using static TalleLin.Functions.FunctionTypes;

namespace TalleLin.Functions;

internal static partial class FunctionRegistry
{
    /// <summary>Whether the parser may take a bare word as DATEADD's or DATEDIFF's part.</summary>
    public static bool IsDatePartName(string text) => TryParsePart(text) is not null;

    #region Numbers

    private static DravonixValue Round(ReadOnlySpan<DravonixValue> a, ExecutionContext context, SourcePosition position)
        => Scale(a, MidpointRounding.AwayFromZero, "ROUND", position);

    private static DravonixValue Truncate(ReadOnlySpan<DravonixValue> a, ExecutionContext context, SourcePosition position)
        => Scale(a, MidpointRounding.ToZero, "TRUNC", position);

    /// <summary>
    /// Rounds (or truncates) to the given decimal places, negative places rounding left of the
    /// point, and keeps the value's type: ROUND(2.345, 2) is 2.35 and ROUND(1250, -2) is 1300.
    /// </summary>
    private static DravonixValue Scale(ReadOnlySpan<DravonixValue> a, MidpointRounding mode, string name, SourcePosition position)
    {
        long places = a.Length > 1 ? a[1].AsInt64() : 0;
        DravonixValue value = a[0];
        switch (value.Type)
        {
            case DravonixType.Integer when places >= 0:
                return value;
            case DravonixType.Integer:
                decimal whole = ScaleDecimal(value.AsInt64(), places, mode);
                return whole is >= long.MinValue and <= long.MaxValue ? DravonixValue.FromInt64((long)whole)
                    : throw SqlErrors.At(position, SqlErrorCode.ArithmeticError, EngineMessages.SqlIntegerOverflow, name);
            case DravonixType.Decimal:
                return DravonixValue.FromDecimal(ScaleDecimal(value.AsDecimal(), places, mode));
            case DravonixType.Real:
                // Below 1e15 a double goes through decimal, which keeps the digits the double shows,
                // so 2.345 rounds to 2.35 rather than to the 2.34 its binary form would give.
                double real = value.AsDouble();
                if (Math.Abs(real) < 1e15)
                    return DravonixValue.FromDouble((double)ScaleDecimal((decimal)real, places, mode));
                double factor = Math.Pow(10, -places);
                return places >= 0 ? value : Real(Math.Round(real / factor, mode) * factor);
            default:
                throw TypeError(name, value, position);
        }
    }

    private static decimal ScaleDecimal(decimal value, long places, MidpointRounding mode)
    {
        if (places >= 0)
            return Math.Round(value, (int)Math.Min(places, 28), mode);
        if (places < -28)
            return 0;
        decimal factor = (decimal)Math.Pow(10, -places);
        return Math.Round(value / factor, 0, mode) * factor;
    }

    private static DravonixValue Power(ReadOnlySpan<DravonixValue> a, SourcePosition position)
        => Real(Math.Pow(ValueOps.ToDouble(a[0]), ValueOps.ToDouble(a[1])));

    private static DravonixValue ApplyReal(ReadOnlySpan<DravonixValue> a, SourcePosition position, Func<double, double> function)
        => Real(function(ValueOps.ToDouble(a[0])));

    /// <summary>
    /// LOG(x) is the base-10 logarithm; LOG(b, x) takes the base first, as a ratio of base-2
    /// logarithms, which keeps LOG(10, 1000) at exactly 3.
    /// </summary>
    private static DravonixValue Log(ReadOnlySpan<DravonixValue> a, ExecutionContext context, SourcePosition position)
        => Real(a.Length == 1 ? Math.Log10(ValueOps.ToDouble(a[0])) : Math.Log2(ValueOps.ToDouble(a[1])) / Math.Log2(ValueOps.ToDouble(a[0])));

    /// <summary>ATAN2(y, x)</summary>
    private static DravonixValue Atan2(ReadOnlySpan<DravonixValue> a, SourcePosition position)
        => Real(Math.Atan2(ValueOps.ToDouble(a[0]), ValueOps.ToDouble(a[1])));

    /// <summary>MOD is the % operator: same common type, same division-by-zero error.</summary>
    private static DravonixValue Mod(ReadOnlySpan<DravonixValue> a, ExecutionContext context, SourcePosition position)
        => ValueOps.Arithmetic('%', a[0], a[1], position);

    /// <summary>MIN/MAX over two or more values, compared in their common type.</summary>
    private static DravonixValue Extreme(ReadOnlySpan<DravonixValue> a, SourcePosition position, bool max)
    {
        DravonixType type = DravonixType.Null;
        foreach (DravonixValue value in a)
            type = Common(max ? "MAX" : "MIN", type, value.Type, position);
        DravonixValue best = ToCommon(a[0], type, position);
        for (int index = 1; index < a.Length; index++)
        {
            DravonixValue value = ToCommon(a[index], type, position);
            int order = ValueOps.Compare(value, best, CollationKind.Binary, position);
            if (max ? order > 0 : order < 0)
                best = value;
        }
        return best;
    }

    #endregion

    #region Text

    private static DravonixValue Length(ReadOnlySpan<DravonixValue> a, ExecutionContext context, SourcePosition position)
        => DravonixValue.FromInt64(a[0].Type == DravonixType.Blob ? a[0].AsBlob().Length : a[0].TextLength);

    private static DravonixValue Transform(ReadOnlySpan<DravonixValue> a, Func<string, string> change)
        => DravonixValue.FromText(change(a[0].AsString()));

    /// <summary>
    /// SUBSTR(text, start [, length]) counts from 1; a negative start counts back from the end, 0
    /// stands one before the first character, and a negative length takes the characters before
    /// the start.
    /// </summary>
    private static DravonixValue Substr(ReadOnlySpan<DravonixValue> a, ExecutionContext context, SourcePosition position)
    {
        List<Rune> runes = Runes(a[0].AsString());
        long start = a[1].AsInt64();
        // Int128 keeps start + length exact for any pair of Int64 arguments.
        Int128 from = start > 0 ? start - 1 : start < 0 ? runes.Count + (Int128)start : -1;
        Int128 to = a.Length > 2 ? from + a[2].AsInt64() : runes.Count;
        if (to < from)
            (from, to) = (to, from);
        from = Int128.Clamp(from, 0, runes.Count);
        to = Int128.Clamp(to, 0, runes.Count);
        return DravonixValue.FromText(Join(runes, (int)from, (int)(to - from)));
    }

    /// <summary>TRIM(text [, characters]) removes spaces, or any of the given characters.</summary>
    private static DravonixValue Trim(ReadOnlySpan<DravonixValue> a, bool start, bool end)
    {
        string text = a[0].AsString();
        char[] set = a.Length > 1 ? a[1].AsString().ToCharArray() : [' '];
        // string.Trim with no characters would trim white space, so an empty set trims nothing.
        if (set.Length == 0)
            return a[0];
        return DravonixValue.FromText(start && end ? text.Trim(set) : start ? text.TrimStart(set) : text.TrimEnd(set));
    }

    /// <summary>REPLACE(text, find, replacement), ordinal; an empty find changes nothing.</summary>
    private static DravonixValue Replace(ReadOnlySpan<DravonixValue> a, ExecutionContext context, SourcePosition position)
    {
        string text = a[0].AsString(), find = a[1].AsString(), replacement = a[2].AsString();
        if (find.Length == 0)
            return a[0];
        if (replacement.Length > find.Length)
        {
            long count = 0;
            for (int at = text.IndexOf(find, StringComparison.Ordinal); at >= 0; at = text.IndexOf(find, at + find.Length, StringComparison.Ordinal))
                count++;
            if (text.Length + count * (replacement.Length - find.Length) > MaxBuiltText)
                throw TooLong("REPLACE", position);
        }
        return DravonixValue.FromText(text.Replace(find, replacement, StringComparison.Ordinal));
    }

    /// <summary>INSTR(text, find): the 1-based character position of the first match, or 0.</summary>
    private static DravonixValue Instr(ReadOnlySpan<DravonixValue> a, ExecutionContext context, SourcePosition position)
    {
        string text = a[0].AsString();
        int at = text.IndexOf(a[1].AsString(), StringComparison.Ordinal);
        return DravonixValue.FromInt64(at < 0 ? 0 : Runes(text[..at]).Count + 1);
    }

    /// <summary>HEX: a blob's bytes, or the UTF-8 of any other value's text, as uppercase hex.</summary>
    private static DravonixValue Hex(ReadOnlySpan<DravonixValue> a, ExecutionContext context, SourcePosition position)
        => DravonixValue.FromText(Convert.ToHexString(a[0].Type == DravonixType.Blob ? a[0].AsBlob() : Encoding.UTF8.GetBytes(ValueOps.ToText(a[0]))));

    /// <summary>LPAD/RPAD(text, length [, fill]): pads with fill (a space by default) or cuts to length.</summary>
    private static DravonixValue Pad(ReadOnlySpan<DravonixValue> a, bool left, SourcePosition position)
    {
        long length = a[1].AsInt64();
        if (length > MaxBuiltText)
            throw TooLong(left ? "LPAD" : "RPAD", position);
        List<Rune> runes = Runes(a[0].AsString());
        if (length <= runes.Count)
            return DravonixValue.FromText(Join(runes, 0, (int)Math.Max(length, 0)));
        List<Rune> fill = Runes(a.Length > 2 ? a[2].AsString() : " ");
        if (fill.Count == 0)
            return a[0];
        var padding = new StringBuilder();
        for (int index = 0; index < length - runes.Count; index++)
            padding.Append(fill[index % fill.Count].ToString());
        return DravonixValue.FromText(left ? padding.Append(a[0].AsString()).ToString() : a[0].AsString() + padding);
    }

    private static DravonixValue Repeat(ReadOnlySpan<DravonixValue> a, ExecutionContext context, SourcePosition position)
    {
        string text = a[0].AsString();
        long count = Math.Max(a[1].AsInt64(), 0);
        if ((decimal)text.Length * count > MaxBuiltText)
            throw TooLong("REPEAT", position);
        return DravonixValue.FromText(string.Concat(Enumerable.Repeat(text, (int)count)));
    }

    /// <summary>Joins the text of the non-NULL values from start on, with the separator between them.</summary>
    private static DravonixValue ConcatValues(ReadOnlySpan<DravonixValue> a, int start, string? separator)
    {
        var parts = new List<string>();
        for (int index = start; index < a.Length; index++)
        {
            if (!a[index].IsNull)
                parts.Add(ValueOps.ToText(a[index]));
        }
        return DravonixValue.FromText(string.Join(separator, parts));
    }

    /// <summary>CONCAT_WS(separator, ...): a NULL separator gives NULL; NULL values are skipped.</summary>
    private static DravonixValue ConcatWs(ReadOnlySpan<DravonixValue> a, ExecutionContext context, SourcePosition position)
        => a[0].IsNull ? DravonixValue.Null : ConcatValues(a, 1, a[0].AsString());

    /// <summary>SPLIT_PART(text, delimiter, n): field n from 1, or from the end when negative; '' when absent.</summary>
    private static DravonixValue SplitPart(ReadOnlySpan<DravonixValue> a, ExecutionContext context, SourcePosition position)
    {
        string text = a[0].AsString(), delimiter = a[1].AsString();
        string[] parts = delimiter.Length == 0 ? [text] : text.Split(delimiter);
        long n = a[2].AsInt64();
        long index = n > 0 ? n - 1 : parts.Length + n;
        return DravonixValue.FromText(n != 0 && index >= 0 && index < parts.Length ? parts[index] : string.Empty);
    }

    private static EngineException TooLong(string name, SourcePosition position) =>
        SqlErrors.At(position, SqlErrorCode.InvalidArgument, EngineMessages.SqlResultTooLong, name);

    #endregion

    #region Regular expressions

    private static DravonixValue RegexLike(ReadOnlySpan<DravonixValue> a, ExecutionContext context, SourcePosition position)
        => RunRegex("REGEXP_LIKE", a, 2, position, static (regex, text) => DravonixValue.FromBoolean(regex.IsMatch(text)));

    /// <summary>The first match, or NULL when there is none.</summary>
    private static DravonixValue RegexSubstr(ReadOnlySpan<DravonixValue> a, ExecutionContext context, SourcePosition position)
        => RunRegex("REGEXP_SUBSTR", a, 2, position, static (regex, text) => regex.Match(text) is { Success: true } match ? DravonixValue.FromText(match.Value) : DravonixValue.Null);

    private static DravonixValue RegexCount(ReadOnlySpan<DravonixValue> a, ExecutionContext context, SourcePosition position)
        => RunRegex("REGEXP_COUNT", a, 2, position, static (regex, text) => DravonixValue.FromInt64(regex.Count(text)));

    /// <summary>REGEXP_REPLACE(text, pattern, replacement [, flags]) replaces every match; $1 names a group.</summary>
    private static DravonixValue RegexReplace(ReadOnlySpan<DravonixValue> a, ExecutionContext context, SourcePosition position)
    {
        string replacement = a[2].AsString();
        return RunRegex("REGEXP_REPLACE", a, 3, position, (regex, text) => DravonixValue.FromText(regex.Replace(text, replacement)));
    }

    /// <summary>Applies a regex function to (text, pattern), with its flags at flagsAt, turning a timeout into an SQL error.</summary>
    private static DravonixValue RunRegex(string name, ReadOnlySpan<DravonixValue> a, int flagsAt, SourcePosition position,
        Func<Regex, string, DravonixValue> run)
    {
        Regex regex = GetRegex(name, a[1].AsString(), RegexFlags(name, a, flagsAt, position), position);
        try
        {
            return run(regex, a[0].AsString());
        }
        catch (RegexMatchTimeoutException)
        {
            throw RegexTimedOut(name, position);
        }
    }

    /// <summary>Flags: i ignores case, c restores it, m is multi-line, s or n lets . match a newline, x ignores pattern spaces.</summary>
    private static RegexOptions RegexFlags(string name, ReadOnlySpan<DravonixValue> a, int index, SourcePosition position)
    {
        RegexOptions options = RegexOptions.CultureInvariant;
        if (a.Length <= index)
            return options;
        foreach (char flag in a[index].AsString())
        {
            options = flag switch
            {
                'i' => options | RegexOptions.IgnoreCase,
                'c' => options & ~RegexOptions.IgnoreCase,
                'm' => options | RegexOptions.Multiline,
                's' or 'n' => options | RegexOptions.Singleline,
                'x' => options | RegexOptions.IgnorePatternWhitespace,
                _ => throw SqlErrors.At(position, SqlErrorCode.InvalidArgument, EngineMessages.SqlRegexFlags, name, a[index].AsString()),
            };
        }
        return options;
    }

    #endregion

    #region Conditions and RAISE

    /// <summary>NULLIF(a, b): NULL when the two are equal, otherwise a.</summary>
    private static DravonixValue NullIf(ReadOnlySpan<DravonixValue> a, ExecutionContext context, SourcePosition position)
        => !a[0].IsNull && !a[1].IsNull && ValueOps.AreEqual(a[0], a[1], CollationKind.Binary, position) ? DravonixValue.Null : a[0];

    /// <summary>IIF(condition, then, else): a NULL condition takes else; the result has the branches' common type.</summary>
    private static DravonixValue Iif(ReadOnlySpan<DravonixValue> a, ExecutionContext context, SourcePosition position)
        => ToCommon(!a[0].IsNull && a[0].AsBoolean() ? a[1] : a[2], Common("IIF", a[1].Type, a[2].Type, position), position);

    /// <summary>
    /// RAISE(IGNORE) skips the row change the trigger fired for; ABORT, FAIL and ROLLBACK fail the
    /// statement with the given message as a constraint error.
    /// </summary>
    private static DravonixValue Raise(ReadOnlySpan<DravonixValue> a, ExecutionContext context, SourcePosition position)
    {
        if (context.TriggerDepth == 0)
            throw SqlErrors.At(position, SqlErrorCode.NotAllowedHere, EngineMessages.SqlRaiseOutsideTrigger);
        if (a[0].AsString() == "IGNORE")
            throw new TriggerIgnoreException();
        throw EngineException.Constraint(a.Length > 1 ? ValueOps.ToText(a[1]) : a[0].AsString());
    }

    #endregion

    #region Dates

    private static DravonixValue PartOf(ReadOnlySpan<DravonixValue> a, SourcePosition position, DatePart part)
    {
        DateTime value = ToDateTime(part.ToString().ToUpperInvariant(), a[0], position);
        return DravonixValue.FromInt64(part switch
        {
            DatePart.Year => value.Year,
            DatePart.Month => value.Month,
            DatePart.Day => value.Day,
            DatePart.Hour => value.Hour,
            DatePart.Minute => value.Minute,
            _ => value.Second,
        });
    }

    /// <summary>DATEADD(part, amount, date): a date stays a date, so it takes no time part.</summary>
    private static DravonixValue DateAdd(ReadOnlySpan<DravonixValue> a, ExecutionContext context, SourcePosition position)
    {
        DatePart part = ParsePart("DATEADD", a[0].AsString(), position);
        bool date = a[2].Type == DravonixType.Date;
        if (date && part >= DatePart.Hour)
            throw SqlErrors.At(position, SqlErrorCode.InvalidArgument, EngineMessages.SqlDatePartNeedsTime, "DATEADD", a[0].AsString());
        DateTime value = ToDateTime("DATEADD", a[2], position);
        long amount = a[1].AsInt64();
        try
        {
            DateTime moved = part <= DatePart.Month
                ? value.AddMonths(checked((int)(amount * (part == DatePart.Year ? 12 : part == DatePart.Quarter ? 3 : 1))))
                : value.AddTicks(checked(amount * UnitTicks(part)));
            return date ? DravonixValue.FromDate(DateOnly.FromDateTime(moved)) : DravonixValue.FromDateTime(moved);
        }
        catch (Exception exception) when (exception is OverflowException or ArgumentOutOfRangeException)
        {
            throw SqlErrors.At(position, SqlErrorCode.ArithmeticError, EngineMessages.SqlIntegerOverflow, "DATEADD");
        }
    }

    /// <summary>DATEDIFF(part, from, to): the number of part boundaries crossed going from one to the other.</summary>
    private static DravonixValue DateDiff(ReadOnlySpan<DravonixValue> a, ExecutionContext context, SourcePosition position)
    {
        DatePart part = ParsePart("DATEDIFF", a[0].AsString(), position);
        DateTime from = ToDateTime("DATEDIFF", a[1], position), to = ToDateTime("DATEDIFF", a[2], position);
        return DravonixValue.FromInt64(part switch
        {
            DatePart.Year => to.Year - from.Year,
            DatePart.Quarter => (to.Year * 4L + (to.Month - 1) / 3) - (from.Year * 4L + (from.Month - 1) / 3),
            DatePart.Month => (to.Year - from.Year) * 12L + to.Month - from.Month,
            // Ticks count from a Monday, so weeks run Monday to Sunday.
            _ => WholeUnits(to, UnitTicks(part)) - WholeUnits(from, UnitTicks(part)),
        });
    }

    private static long UnitTicks(DatePart part) => part switch
    {
        DatePart.Week => 7 * TimeSpan.TicksPerDay,
        DatePart.Day => TimeSpan.TicksPerDay,
        DatePart.Hour => TimeSpan.TicksPerHour,
        DatePart.Minute => TimeSpan.TicksPerMinute,
        DatePart.Second => TimeSpan.TicksPerSecond,
        _ => TimeSpan.TicksPerMillisecond,
    };

    /// <summary>EOMONTH(date): the last day of the date's month.</summary>
    private static DravonixValue EndOfMonth(ReadOnlySpan<DravonixValue> a, ExecutionContext context, SourcePosition position)
    {
        DateTime value = ToDateTime("EOMONTH", a[0], position);
        return DravonixValue.FromDate(new DateOnly(value.Year, value.Month, DateTime.DaysInMonth(value.Year, value.Month)));
    }

    /// <summary>UNIXEPOCH([date]): whole seconds since 1970-01-01, of the date or of now.</summary>
    private static DravonixValue UnixEpoch(ReadOnlySpan<DravonixValue> a, ExecutionContext context, SourcePosition position)
        => DravonixValue.FromInt64(EpochSeconds(a.Length > 0 ? ToDateTime("UNIXEPOCH", a[0], position) : context.Now));

    private static long EpochSeconds(DateTime value)
        => WholeUnits(value, TimeSpan.TicksPerSecond) - WholeUnits(DateTime.UnixEpoch, TimeSpan.TicksPerSecond);

    /// <summary>
    /// STRFTIME(format, date) with %d %f %H %j %J %m %M %s %S %w %W %Y and %%; any other directive
    /// is an error.
    /// </summary>
    private static DravonixValue Strftime(ReadOnlySpan<DravonixValue> a, ExecutionContext context, SourcePosition position)
    {
        string format = a[0].AsString();
        DateTime value = ToDateTime("STRFTIME", a[1], position);
        CultureInfo invariant = CultureInfo.InvariantCulture;
        var text = new StringBuilder();
        for (int index = 0; index < format.Length; index++)
        {
            if (format[index] != '%')
            {
                text.Append(format[index]);
                continue;
            }
            char directive = ++index < format.Length ? format[index] : '\0';
            text.Append(directive switch
            {
                'd' => value.ToString("dd", invariant),
                'f' => value.ToString("ss.fff", invariant),
                'H' => value.ToString("HH", invariant),
                'j' => value.DayOfYear.ToString("000", invariant),
                'J' => (value.Ticks / (double)TimeSpan.TicksPerDay + 1721425.5).ToString(invariant),
                'm' => value.ToString("MM", invariant),
                'M' => value.ToString("mm", invariant),
                's' => EpochSeconds(value).ToString(invariant),
                'S' => value.ToString("ss", invariant),
                'w' => ((int)value.DayOfWeek).ToString(invariant),
                // Week of the year, 00 to 53, where week 01 starts on the year's first Monday.
                'W' => ((value.DayOfYear + 6 - ((int)value.DayOfWeek + 6) % 7) / 7).ToString("00", invariant),
                'Y' => value.ToString("yyyy", invariant),
                '%' => "%",
                _ => throw SqlErrors.At(position, SqlErrorCode.InvalidArgument, EngineMessages.SqlStrftimeFormat, format),
            });
        }
        return DravonixValue.FromText(text.ToString());
    }

    #endregion

    #region Identifiers, full text and JSON

    private static DravonixValue FromBase64(ReadOnlySpan<DravonixValue> a, ExecutionContext context, SourcePosition position)
    {
        string text = a[0].AsString();
        try
        {
            return DravonixValue.FromBlob(Convert.FromBase64String(text));
        }
        catch (FormatException)
        {
            throw SqlErrors.At(position, SqlErrorCode.ConversionFailed, EngineMessages.SqlCastFailed, text, "BLOB");
        }
    }

    /// <summary>FTS_HIGHLIGHT(document, query [, open [, close]]): open defaults to &lt;b&gt;, close to &lt;/b&gt; or to open.</summary>
    private static DravonixValue Highlight(ReadOnlySpan<DravonixValue> a, ExecutionContext context, SourcePosition position)
    {
        string open = a.Length > 2 ? a[2].AsString() : "<b>";
        string close = a.Length > 3 ? a[3].AsString() : a.Length > 2 ? open : "</b>";
        return DravonixValue.FromText(FullTextQuery.Get(a[1].AsString(), position).Highlight(a[0].AsString(), open, close));
    }

    /// <summary>JSON_OBJECT(key, value, ...): a NULL key is an error, a NULL value is JSON null, a repeated key keeps its last value.</summary>
    private static DravonixValue JsonObjectOf(ReadOnlySpan<DravonixValue> a, ExecutionContext context, SourcePosition position)
    {
        var result = new JsonObject();
        for (int index = 0; index < a.Length; index += 2)
        {
            if (a[index].IsNull)
                throw SqlErrors.At(position, SqlErrorCode.InvalidArgument, EngineMessages.SqlJsonNullKey, "JSON_OBJECT");
            result[a[index].AsString()] = JsonSupport.ToNode(a[index + 1]);
        }
        return DravonixValue.FromText(JsonSupport.Write(result));
    }

    /// <summary>JSON_SET/INSERT/REPLACE(document, path, value, ...): a NULL document or path gives NULL.</summary>
    private static DravonixValue Edit(ReadOnlySpan<DravonixValue> a, SourcePosition position, string name, JsonSupport.SetMode mode)
    {
        if (a[0].IsNull)
            return DravonixValue.Null;
        JsonSupport.Document document = JsonSupport.Parse(a[0], name, position);
        for (int index = 1; index < a.Length; index += 2)
        {
            if (a[index].IsNull)
                return DravonixValue.Null;
            JsonSupport.Set(document, JsonSupport.ParsePath(a[index], name, position), JsonSupport.ToNode(a[index + 1]), mode);
        }
        return DravonixValue.FromText(JsonSupport.Write(document.Root));
    }

    #endregion
}
