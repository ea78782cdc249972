/*
 * Running states for aggregate functions, each fed one value at a time through Step and read once
 * through Result. COUNT counts calls. SUM and AVG keep a total in the narrowest numeric type seen
 * and widen it when a wider type arrives. MIN and MAX keep the best value under a collation.
 * GROUP_CONCAT and the JSON array builder append text. DistinctState wraps any of these and passes
 * on only values whose encoded hash key is new.
 */
using System.Text;
using TalleLin.Collations;
using TalleLin.Functions;
using TalleLin.Records;
using TalleLin.Resources;
using TalleLin.Sql;

namespace TalleLin.Execution.Aggregates;

internal abstract class AggregateState
{
    public abstract void Step(in DravonixValue value, SourcePosition position);
    public abstract DravonixValue Result();
}

internal sealed class CountState : AggregateState
{
    private long _count;
    public override void Step(in DravonixValue value, SourcePosition position) => _count++;
    public override DravonixValue Result() => DravonixValue.FromInt64(_count);
}

internal sealed class SumState(bool average) : AggregateState
{
    private DravonixType _mode;
    private long _integer;
    private decimal _decimal;
    private double _double;
    private long _count;

    public override void Step(in DravonixValue value, SourcePosition position)
    {
        _count++;
        var type = value.Type;
        if (!ValueOps.IsNumeric(type))
            throw SqlErrors.At(position, SqlErrorCode.TypeMismatch, EngineMessages.SqlOperatorType, average ? "AVG" : "SUM", ColumnType.SqlName(type));
        // AVG accumulates integers as decimal so the final division keeps its fraction: 1 and 2
        // give 3 / 2 = 1.5 rather than 1.
        if (average && type == DravonixType.Integer) type = DravonixType.Decimal;
        // The default type value marks that no value has been seen yet, so the first value fixes
        // the mode. A later value of another type widens it through Upgrade.
        if (_mode == default) _mode = type;
        else if (_mode != type) Upgrade(ValueOps.NumericResult(_mode, type));

        try
        {
            switch (_mode)
            {
                // The checked addition turns integer overflow into an OverflowException, which the
                // catch below reports as a SQL overflow naming SUM or AVG.
                case DravonixType.Integer: _integer = checked(_integer + value.AsInt64()); break;
                case DravonixType.Decimal: _decimal += ValueOps.ToDecimal(value, position); break;
                default: _double += ValueOps.ToDouble(value); break;
            }
        }
        catch (OverflowException)
        {
            throw SqlErrors.At(position, SqlErrorCode.ArithmeticError,
                _mode == DravonixType.Integer ? EngineMessages.SqlIntegerOverflow : EngineMessages.SqlDecimalOverflow,
                average ? "AVG" : "SUM");
        }
    }

    /// <summary>Widen the running value to the higher of two types.</summary>
    private void Upgrade(DravonixType target)
    {
        if (target == _mode) return;
        // Integer-to-decimal copies the integer total. Any other widening converts the integer or
        // decimal total to double.
        if (target == DravonixType.Decimal) _decimal = _integer;
        else _double = _mode == DravonixType.Integer ? (double)_integer : (double)_decimal;
        _mode = target;
    }

    public override DravonixValue Result()
    {
        // With no values, SUM and AVG both return NULL.
        if (_count == 0) return DravonixValue.Null;
        // Integer input never reaches this point in Integer mode, because AVG turns it into
        // decimal. So only Real divides as double. For example, a decimal total of 10 over 4
        // values gives 2.5.
        if (average) return _mode == DravonixType.Real
            ? DravonixValue.FromDouble(_double / _count)
            : DravonixValue.FromDecimal(_decimal / _count);
        return _mode switch
        {
            DravonixType.Integer => DravonixValue.FromInt64(_integer),
            DravonixType.Decimal => DravonixValue.FromDecimal(_decimal),
            _ => DravonixValue.FromDouble(_double)
        };
    }
}

internal sealed class ExtremeState(bool max, CollationKind collation) : AggregateState
{
    private DravonixValue _best;

    public override void Step(in DravonixValue value, SourcePosition position)
    {
        if (_best.IsNull) _best = value;
        else
        {
            var compare = ValueOps.Compare(value, _best, collation, position);
            // Only a strictly better value replaces the current best, so among equal values the
            // first one seen is kept.
            if (max ? compare > 0 : compare < 0) _best = value;
        }
    }

    public override DravonixValue Result() => _best;
}

internal sealed class GroupConcatState : AggregateState
{
    private StringBuilder? _text;
    public string Separator { get; set; } = ",";

    public override void Step(in DravonixValue value, SourcePosition position)
    {
        // The separator is written only between values. With no values at all, the result is NULL
        // rather than empty text.
        if (_text is null) _text = new StringBuilder();
        else _text.Append(Separator);
        _text.Append(ValueOps.ToText(value));
    }

    public override DravonixValue Result() => _text is null ? DravonixValue.Null : DravonixValue.FromText(_text.ToString());
}

internal sealed class JsonArrayState : AggregateState
{
    private StringBuilder? _text;
    public override void Step(in DravonixValue value, SourcePosition position)
    {
        if (_text is null) _text = new StringBuilder("[");
        else _text.Append(',');
        JsonSupport.Append(_text, value);
    }

    /// <summary>
    /// With no values, the result is the empty array "[]".
    /// </summary>
    public override DravonixValue Result() => DravonixValue.FromText((_text?.ToString() ?? "[") + "]");
}

/// <summary>DISTINCT wraps another aggregate and only feeds it first occurrences.</summary>
internal sealed class DistinctState(AggregateState inner, HashKeyColumn key) : AggregateState
{
    public AggregateState Inner => inner;

    /// <summary>
    /// Values are duplicates when their encodings under the key column are byte-equal.
    /// </summary>
    private readonly HashSet<byte[]> _seen = new(ByteArrayComparer.Instance);

    public override void Step(in DravonixValue value, SourcePosition position)
    {
        if (_seen.Add(HashKey.Encode(value, key))) inner.Step(value, position);
    }

    public override DravonixValue Result() => inner.Result();
}
