/*
 * Type-checks built-in function arguments during binding and provides a shared JSON layer for the
 * collection functions. FunctionTypes rejects a bound argument whose static type does not fit, but
 * always lets a NULL-typed argument through. It also folds argument types into one common type,
 * which ToCommon then applies to each runtime value. JsonSupport turns text into a mutable
 * Document and parses a path string or integer into Steps; Find, Set and Remove walk those steps
 * through one shared child lookup. ToNode and ToText convert between engine values and JSON nodes,
 * Write renders the result back to text, and ScalarFunction pairs a binding-time typer with a
 * row-time invoker for each catalog entry.
 */
using System.Buffers;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TalleLin.Engine;
using TalleLin.Execution;
using TalleLin.Planning.Bound;
using TalleLin.Records;
using TalleLin.Resources;
using TalleLin.Sql;

namespace TalleLin.Functions;

// The type checks the function catalog performs while binding, and the JSON support the collection
// functions share. Arrays and JSON objects travel as JSON text, so one codec serves both.

/// <summary>
/// The checks the function catalog performs while binding: argument counts and types.
/// </summary>
internal static class FunctionTypes
{
    /// <summary>
    /// The Require wrappers each test one argument. The index is zero-based but the error reports
    /// it one-based, so index 0 appears as argument 1.
    /// </summary>
    public static void RequireNumeric(string name, IReadOnlyList<BoundExpression> args, int index) =>
        Require(name, args, index, ValueOps.IsNumeric(args[index].Type), EngineMessages.SqlExpectedNumber);

    public static void RequireText(string name, IReadOnlyList<BoundExpression> args, int index)
        => Require(name, args, index, args[index].Type == DravonixType.Text, EngineMessages.SqlExpectedText);

    public static void RequireInteger(string name, IReadOnlyList<BoundExpression> args, int index)
        => Require(name, args, index, args[index].Type == DravonixType.Integer, EngineMessages.SqlExpectedInteger);

    public static void RequireBoolean(string name, IReadOnlyList<BoundExpression> args, int index)
        => Require(name, args, index, args[index].Type == DravonixType.Boolean, EngineMessages.SqlExpectedBoolean);

    public static void Require(string name, IReadOnlyList<BoundExpression> args, int index, bool ok,
        string expected)
    {
        BoundExpression argument = args[index];
        // An argument whose static type is NULL satisfies every check, so a literal NULL can stand
        // in any position; only a typed argument that fails ok raises the mismatch.
        if (!ok && argument.Type != DravonixType.Null)
        {
            throw SqlErrors.At(argument.Position, SqlErrorCode.TypeMismatch,
                EngineMessages.SqlArgumentType, index + 1, name, ColumnType.SqlName(argument.Type), expected);
        }
    }

    // The common numeric type of a range of arguments, or the common time type, or any one type when
    // the rest are NULL; mixing text with numbers is a type error rather than a coercion.
    public static DravonixType Common(string what, IReadOnlyList<BoundExpression> values, int start = 0)
    {
        // Folding starts from NULL, so all-NULL arguments, or a start past the end, give NULL.
        // Arguments before start are ignored. For Integer, NULL, Decimal the fold goes Integer,
        // Integer, then NumericResult(Integer, Decimal).
        DravonixType found = DravonixType.Null;
        for (var i = start; i < values.Count; i++)
        {
            found = Common(what, found, values[i].Type, values[i].Position);
        }

        return found;
    }

    public static DravonixType Common(string what, DravonixType a, DravonixType b, SourcePosition position)
    {
        // Equal types and a NULL left side both return b, which is how the fold adopts the first
        // non-NULL type it meets.
        if (a == DravonixType.Null || a == b)
        {
            return b;
        }

        if (b == DravonixType.Null)
        {
            return a;
        }

        // Two different numeric types meet at ValueOps.NumericResult; a numeric type paired with a
        // time type passes neither this test nor the next and reaches the error.
        if (ValueOps.IsNumeric(a) && ValueOps.IsNumeric(b))
        {
            return ValueOps.NumericResult(a, b);
        }

        // Date with DateTime widens to DateTime, which pairs with the date-to-midnight conversion
        // in ToCommon.
        if ((a is DravonixType.Date or DravonixType.DateTime) && (b is DravonixType.Date or DravonixType.DateTime))
        {
            return DravonixType.DateTime;
        }

        // Text with a number, or any other unlike pair, is a TypeMismatch naming the what
        // context and both SQL types, reported at the position of the value that brought in b.
        throw SqlErrors.At(position, SqlErrorCode.TypeMismatch,
            EngineMessages.SqlIncompatibleTypes, what, ColumnType.SqlName(a), ColumnType.SqlName(b));
    }

    // Brings a value to the common type: integers joining a decimal or a real become that type, and a
    // date joins a time as a time. Anything else is already of the common type.
    public static DravonixValue ToCommon(in DravonixValue value, DravonixType type, SourcePosition position)
    {
        // NULL values and a NULL target pass unchanged, so ToCommon can run on every argument
        // after Common even when all of them were NULL.
        if (value.IsNull || value.Type == type || type == DravonixType.Null)
        {
            return value;
        }

        // Only widening cases convert; any other combination falls to the default arm and is
        // returned as is, so this never narrows. A date becomes midnight of that day with UTC
        // kind.
        return type switch
        {
            DravonixType.Real when ValueOps.IsNumeric(value.Type) => DravonixValue.FromDouble(ValueOps.ToDouble(in value)),
            DravonixType.Decimal when ValueOps.IsNumeric(value.Type) =>
                DravonixValue.FromDecimal(ValueOps.ToDecimal(in value, position)),
            DravonixType.DateTime when value.Type == DravonixType.Date =>
                DravonixValue.FromDateTime(value.AsDate().ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc)),
            _ => value
        };
    }
}

/// <summary>
/// Reading and building the JSON the functions share. A JSON value or a collection is text, so a path
/// into one is a path into text, and so is every result.
/// </summary>
internal static class JsonSupport
{
    // The two output forms: the compact form is the one values travel in, the indented one is the
    // four-space layout that makes a document readable.
    private static readonly JsonSerializerOptions Compact = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = false
    };

    private static readonly JsonSerializerOptions Pretty = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        WriteIndented = true,
        IndentSize = 4
    };

    /// <summary>
    /// Property lookups in TryChild, Set and Remove are case-sensitive, so a path step must match a
    /// key exactly.
    /// </summary>
    private static readonly JsonNodeOptions NodeOptions = new() { PropertyNameCaseInsensitive = false };

    // Depth-limited, which is also what keeps a hostile document from exhausting the stack during
    // parsing; comments and trailing commas are errors rather than silently ignored, matching the
    // strictness of the rest of the engine.
    private static readonly JsonDocumentOptions DocumentOptions = new()
    {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
        MaxDepth = 256
    };

    // A step of a parsed path: a property name, or an array index that may count from the end.
    internal readonly record struct Step(string? Key, int Index, bool FromEnd);

    // A parsed document whose root the editing operations may replace.
    internal sealed class Document
    {
        public Document(JsonNode? root)
        {
            Root = root;
        }

        /// <summary>
        /// Root is settable because Set with an empty path replaces it and Remove with an empty
        /// path clears it; null stands for JSON null and is written as null.
        /// </summary>
        public JsonNode? Root { get; set; }
    }

    // Parses a document, naming the function in the error when the text is not JSON.
    public static Document Parse(DravonixValue value, string function, SourcePosition position)
    {
        string text = value.AsString();
        // JsonNode.Parse yields a null root for the text null, which the Document holds like any
        // other root; only a JsonException is turned into an InvalidArgument error naming the
        // function.
        try
        {
            return new Document(JsonNode.Parse(text, NodeOptions, DocumentOptions));
        }
        catch (JsonException)
        {
            throw SqlErrors.At(position, SqlErrorCode.InvalidArgument, EngineMessages.SqlJsonMalformed, function);
        }
    }

    // Whether a text value is JSON at all; IS JSON is a predicate, so a failure is "no", not an error.
    public static bool Valid(string text)
    {
        // Uses the same DocumentOptions as Parse, so IS JSON accepts exactly the documents the
        // other functions can open; the JsonDocument is disposed at once because only success
        // matters.
        try
        {
            using JsonDocument _ = JsonDocument.Parse(text, DocumentOptions);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// A null node is JSON null, so it is written as the text null rather than becoming a SQL NULL.
    /// </summary>
    public static string Write(JsonNode? node, bool indented = false)
        => node?.ToJsonString(indented ? Pretty : Compact) ?? "null";

    // A text as a JSON string literal, quoted and escaped the way Write escapes strings.
    public static string Quote(string text) => Write(JsonValue.Create(text));

    // A path is the portable subset of the standard path language -- `$`, dotted names, quoted names
    // and bracketed indexes, with `$#` the end of an array. An integer is an array index (negative
    // counts from the end), and text not starting with `$` is taken literally as one property name.
    public static List<Step> ParsePath(DravonixValue path, string function, SourcePosition position)
    {
        // An integer path is a single array step: 2 reads index 2, and -1 becomes Step(null, 1,
        // true), which resolves to Count - 1, the last element. Magnitudes beyond int are clamped
        // to int.MaxValue, which is then out of range.
        if (path.Type == DravonixType.Integer)
        {
            long index = path.AsInt64();
            return [index >= 0 ? new Step(null, (int)Math.Min(index, int.MaxValue), false)
                               : new Step(null, (int)Math.Min(-index, int.MaxValue), true)];
        }

        string text = path.AsString();
        // Without a leading $ the whole text, dots and brackets included, is one key, so a.b names
        // a property literally called a.b.
        if (text.Length == 0 || text[0] != '$')
        {
            return [new Step(text, 0, false)];
        }

        // A lone $ leaves the list empty, which Find, Set and Remove treat as the root itself.
        var steps = new List<Step>();
        var at = 1;
        // Each pass consumes one .name, ."name" or [..] step; any other character at a step
        // boundary is a bad path.
        while (at < text.Length)
        {
            if (text[at] == '.')
            {
                at++;
                string key;
                if (at < text.Length && text[at] == '"')
                {
                    // A quoted name runs to the next double quote with no escapes, so $."a.b" is
                    // the single key a.b; the character after the closing quote must start a new
                    // step.
                    int close = text.IndexOf('"', at + 1);
                    if (close < 0)
                    {
                        throw BadPath(text, function, position);
                    }

                    key = text[(at + 1)..close];
                    at = close + 1;
                }
                else
                {
                    int start = at;
                    // An unquoted name runs to the next dot or bracket, so $.a[0] gives key a,
                    // then index 0; $. or $.. has an empty name and is rejected.
                    while (at < text.Length && text[at] != '.' && text[at] != '[')
                    {
                        at++;
                    }

                    if (at == start)
                    {
                        throw BadPath(text, function, position);
                    }

                    key = text[start..at];
                }

                steps.Add(new Step(key, 0, false));
            }
            else if (text[at] == '[')
            {
                // The bracket closes at the first ], and its content is trimmed, so [ 2 ] reads as
                // 2.
                int close = text.IndexOf(']', at);
                if (close < 0)
                {
                    throw BadPath(text, function, position);
                }

                ReadOnlySpan<char> inside = text.AsSpan(at + 1, close - at - 1).Trim();
                if (inside.Length > 0 && inside[0] == '#')
                {
                    // `$#` is the end; `$#-1` counts back from there.
                    ReadOnlySpan<char> back = inside[1..].Trim();
                    var reach = 0;
                    // After # only nothing, or a minus sign and digits, may follow. [#] gives
                    // reach 0, whose index Count - 0 is one past the end; [#-1] gives reach 1, the
                    // last element. NumberStyles.None rejects a second sign or inner spaces.
                    if (back.Length > 0 && (back[0] != '-'
                        || !int.TryParse(back[1..].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out reach)))
                    {
                        throw BadPath(text, function, position);
                    }

                    steps.Add(new Step(null, reach, true));
                }
                else if (int.TryParse(inside, NumberStyles.None, CultureInfo.InvariantCulture, out int index))
                {
                    // Reached only for unsigned digits; [-1] fails NumberStyles.None and is a bad
                    // path, so counting from the end inside text needs #.
                    steps.Add(new Step(null, index, false));
                }
                else
                {
                    throw BadPath(text, function, position);
                }

                // Scanning resumes after the bracket, where another step or the end of the text
                // must follow.
                at = close + 1;
            }
            else
            {
                throw BadPath(text, function, position);
            }
        }

        return steps;
    }

    private static EngineException BadPath(string path, string function, SourcePosition position)
        => SqlErrors.At(position, SqlErrorCode.InvalidArgument, EngineMessages.SqlJsonBadPath, path, function);

    // Follows a path of property names and array indexes into the document; missing is an answer, not
    // an error, so the caller can choose the default or the PATH_NOT_FOUND response.
    public static JsonNode? Find(Document document, List<Step> steps, out bool found)
    {
        // Every step must resolve, including the last. found separates a present JSON null, which
        // returns null with found true, from a missing path.
        JsonNode? node = document.Root;
        foreach (Step step in steps)
        {
            if (!TryChild(node, step, out node))
            {
                found = false;
                return null;
            }
        }

        found = true;
        return node;
    }

    // The child a step names, or false when the parent has no such child -- the property is absent or
    // the index is out of range.
    private static bool TryChild(JsonNode? node, Step step, out JsonNode? child)
    {
        child = null;
        if (step.Key is not null)
        {
            // A key step only matches an object and an index step only an array, so $.a on an
            // array or [0] on an object is simply absent.
            return node is JsonObject o && o.TryGetPropertyValue(step.Key, out child);
        }

        if (node is not JsonArray array)
        {
            return false;
        }

        // From-end steps subtract from Count: with three elements Index 1 gives 2, while Index 0
        // gives 3, which is out of range for reading.
        int index = step.FromEnd ? array.Count - step.Index : step.Index;
        if (index < 0 || index >= array.Count)
        {
            return false;
        }

        child = array[index];
        return true;
    }

    public enum SetMode { Set, Insert, Replace }

    // Writes a value at a path: a property under a name, an element at an index, and one past the end
    // of an array appends. Insert and replace are the non-destructive forms -- only-if-absent and
    // only-if-present. A path whose parent does not exist changes nothing.
    public static void Set(Document document, List<Step> steps, JsonNode? value, SetMode mode)
    {
        // An empty path targets the root. Set and Replace swap it, while Insert leaves it, since a
        // root always counts as present.
        if (steps.Count == 0)
        {
            if (mode != SetMode.Insert)
            {
                document.Root = value;
            }

            return;
        }

        JsonNode? parent = document.Root;
        // Every step but the last must already exist; intermediate objects and arrays are never
        // created, so a missing parent ends the call silently.
        for (var i = 0; i < steps.Count - 1; i++)
        {
            if (!TryChild(parent, steps[i], out parent))
            {
                return;
            }
        }

        Step last = steps[^1];
        if (last.Key is not null)
        {
            if (parent is not JsonObject o)
            {
                return;
            }

            bool present = o.ContainsKey(last.Key);
            // && binds tighter than ||, so this reads as (Insert and present) or (Replace and
            // absent); Set writes either way, overwriting or adding the key.
            if (mode == SetMode.Insert && present || mode == SetMode.Replace && !present)
            {
                return;
            }

            o[last.Key] = value;
        }
        else if (parent is JsonArray array)
        {
            // With a three-element array, indexes 0 to 2 are overwritten by Set and Replace and
            // left alone by Insert. Index 3, written [3] or [#], appends for Set and Insert. Any
            // other index, or a parent that is neither object nor array, changes nothing.
            int index = last.FromEnd ? array.Count - last.Index : last.Index;
            if (index >= 0 && index < array.Count)
            {
                if (mode != SetMode.Insert)
                {
                    array[index] = value;
                }
            }
            else if (index == array.Count && mode != SetMode.Replace)
            {
                // One past the end appends, the way `$#` points at the slot after the last element.
                array.Add(value);
            }
        }
    }

    // Removes what a path names; a path that names nothing removes nothing.
    public static void Remove(Document document, List<Step> steps)
    {
        // An empty path clears the root to null, which Write then renders as null.
        if (steps.Count == 0)
        {
            document.Root = null;
            return;
        }

        JsonNode? parent = document.Root;
        for (var i = 0; i < steps.Count - 1; i++)
        {
            if (!TryChild(parent, steps[i], out parent))
            {
                return;
            }
        }

        // As in Set, a missing parent or a step of the wrong kind for its parent is ignored; an
        // absent key or out-of-range index removes nothing, and removing an element shifts later
        // ones down.
        Step last = steps[^1];
        if (last.Key is not null)
        {
            (parent as JsonObject)?.Remove(last.Key);
        }
        else if (parent is JsonArray array)
        {
            int index = last.FromEnd ? array.Count - last.Index : last.Index;
            if (index >= 0 && index < array.Count)
            {
                array.RemoveAt(index);
            }
        }
    }

    // Converts a SQL value to a JSON value: scalars map to JSON scalars, a collection is parsed when
    // it is a container and taken as text otherwise.
    public static JsonNode? ToNode(DravonixValue value)
    {
        // Each engine type maps to one JSON shape, and every node returned here is freshly created
        // rather than taken from another document.
        switch (value.Type)
        {
            case DravonixType.Null:
                return null;
            case DravonixType.Integer:
                return JsonValue.Create(value.AsInt64());
            case DravonixType.Real:
            {
                var real = value.AsDouble();
                // A non-finite number has no JSON spelling; JSON's null is the closest value.
                return double.IsFinite(real) ? JsonValue.Create(real) : null;
            }
            case DravonixType.Decimal:
                return JsonValue.Create(value.AsDecimal());
            case DravonixType.Boolean:
                return JsonValue.Create(value.AsBoolean());
            case DravonixType.Text:
            {
                // A text value holding a container is the text of a collection (or of JSON), and takes
                // shape as one; any other text is a JSON string.
                string text = value.AsString();
                // Only text whose first non-blank character is [ or { is tried as JSON, so text 42
                // or true stays a JSON string. A failed parse such as [oops falls through and
                // keeps the text as a string.
                if (LooksLikeContainer(text))
                {
                    try
                    {
                        return JsonNode.Parse(text, NodeOptions, DocumentOptions);
                    }
                    catch (JsonException)
                    {
                    }
                }

                return JsonValue.Create(text);
            }
            default:
                // A time value inside the document reads as its datetime text, the form that travels.
                return JsonValue.Create(ValueOps.ToText(in value));
        }
    }

    private static bool LooksLikeContainer(string text)
    {
        // Only leading whitespace is skipped, so empty or all-blank text is not a container.
        foreach (char c in text)
        {
            if (char.IsWhiteSpace(c))
            {
                continue;
            }

            return c is '[' or '{';
        }

        return false;
    }

    // Converts a JSON value back to a SQL value: a string is its text, true and false their words,
    // JSON null is NULL, and anything else travels as its JSON text.
    public static DravonixValue ToText(JsonNode? node)
    {
        // A null node, the JSON null, becomes SQL NULL.
        if (node is null)
        {
            return DravonixValue.Null;
        }

        if (node is JsonValue leaf)
        {
            // Strings lose their quotes and booleans become the words true and false as text, not
            // Boolean values; numbers fall out of the switch to the JSON text below.
            switch (leaf.GetValueKind())
            {
                case JsonValueKind.String:
                    return DravonixValue.FromText(leaf.GetValue<string>());
                case JsonValueKind.True:
                    return DravonixValue.FromText("true");
                case JsonValueKind.False:
                    return DravonixValue.FromText("false");
                case JsonValueKind.Null:
                    return DravonixValue.Null;
            }
        }

        // A number or a container comes back as its JSON text, which is how a collection travels.
        return DravonixValue.FromText(Write(node));
    }

    // The name of a JSON value's kind, numbers split into integers and reals the way their written
    // form says.
    public static string TypeOf(JsonNode? node)
    {
        // A null node, such as a parsed JSON null, names as null; the default arm names any other
        // unlisted kind the same way.
        if (node is null)
        {
            return "null";
        }

        switch (node.GetValueKind())
        {
            case JsonValueKind.Object:
                return "object";
            case JsonValueKind.Array:
                return "array";
            case JsonValueKind.String:
                return "text";
            case JsonValueKind.True:
                return "true";
            case JsonValueKind.False:
                return "false";
            case JsonValueKind.Number:
            {
                // A number with a fraction or an exponent is a real; without either it is an integer.
                string spelled = node.ToJsonString();
                // The test reads the written spelling: 10 is integer, while 10.0, 1e3 and 2E-1 are
                // real.
                return spelled.Contains('.', StringComparison.Ordinal) ||
                    spelled.Contains('e', StringComparison.OrdinalIgnoreCase)
                        ? "real"
                        : "integer";
            }
            default:
                return "null";
        }
    }

    // Renders a value for the comparison text of a collection; the decimal point is the invariant one
    // regardless of the writing session's culture, which leaks nowhere here.
    public static void Append(StringBuilder text, in DravonixValue value)
        => text.Append(Write(ToNode(value)));
}

/// <summary>
/// One entry of the scalar catalog. The typer validates arguments and fixes the result type during
/// binding; the invoker evaluates rows. A NULL argument yields NULL without calling the invoker unless
/// a function such as COALESCE sets <see cref="PropagatesNull"/> to false.
/// </summary>
internal sealed class ScalarFunction
{
    /// <summary>
    /// Every property is fixed at construction except PropagatesNull and Deterministic, which keep
    /// their true defaults unless an object initializer sets them.
    /// </summary>
    public ScalarFunction(string name, int minArguments, int maxArguments, ScalarTyper typer,
        ScalarInvoker invoke)
    {
        Name = name;
        MinArguments = minArguments;
        MaxArguments = maxArguments;
        Typer = typer;
        Invoke = invoke;
    }

    public string Name { get; }
    public int MinArguments { get; }
    public int MaxArguments { get; }
    public ScalarTyper Typer { get; }
    public ScalarInvoker Invoke { get; }

    // When true, a NULL argument forces a NULL result without calling the invoker.
    public bool PropagatesNull { get; init; } = true;

    // Deterministic functions are folded over constant arguments during binding.
    public bool Deterministic { get; init; } = true;
}
