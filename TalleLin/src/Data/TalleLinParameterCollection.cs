/*
 * The parameters of a TalleLinCommand, kept in order. Names are matched without their @, $ or :
 * prefix and ignoring case, so "@id", ":id" and "ID" find the same parameter. Fill hands the values
 * to the engine, keyed the same way and converted by ParameterValues.FromObject.
 */
using System.Collections;
using System.Data.Common;
using TalleLin.Engine;
using TalleLin.Records;
using TalleLin.Resources;

namespace TalleLin.Data;

/// <summary>The named parameters of a <see cref="TalleLinCommand"/>.</summary>
public sealed class TalleLinParameterCollection : DbParameterCollection
{
    /// <summary>
    /// Parameters stay in insertion order, and two may share a name: IndexOf finds the earliest of
    /// them, while Fill lets the latest set the value.
    /// </summary>
    private readonly List<TalleLinParameter> _items = new();

    internal TalleLinParameterCollection()
    {
    }

    public override int Count => _items.Count;

    public override object SyncRoot => ((ICollection)_items).SyncRoot;

    public TalleLinParameter Add(TalleLinParameter parameter)
    {
        _items.Add(parameter);
        return parameter;
    }

    public TalleLinParameter AddWithValue(string parameterName, object? value) => Add(new TalleLinParameter(parameterName, value));

    /// <summary>
    /// The cast throws InvalidCastException for anything but a TalleLinParameter; the returned
    /// index is the last slot, where the parameter was appended.
    /// </summary>
    public override int Add(object value)
    {
        Add((TalleLinParameter)value);
        return _items.Count - 1;
    }

    public override void AddRange(Array values)
    {
        // Each element is cast and added in turn, so elements before one that fails the cast stay
        // in the collection.
        foreach (var value in values) Add((TalleLinParameter)value);
    }

    public override void Clear() => _items.Clear();

    public override bool Contains(object value) => value is TalleLinParameter parameter && _items.Contains(parameter);

    public override bool Contains(string value) => IndexOf(value) >= 0;

    public override void CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);

    public override IEnumerator GetEnumerator() => _items.GetEnumerator();

    public override int IndexOf(object value) => value is TalleLinParameter parameter ? _items.IndexOf(parameter) : -1;

    public override int IndexOf(string parameterName)
    {
        // The lookup name loses its prefix and is then compared with each BareName ignoring case,
        // so "@ID" finds a parameter named ":id".
        var name = TalleLinParameter.TrimPrefix(parameterName);
        for (var i = 0; i < _items.Count; i++)
            if (string.Equals(_items[i].BareName, name, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    public override void Insert(int index, object value) => _items.Insert(index, (TalleLinParameter)value);

    public override void Remove(object value) => _items.Remove((TalleLinParameter)value);

    public override void RemoveAt(int index) => _items.RemoveAt(index);

    /// <summary>
    /// Like the name-based GetParameter and SetParameter, this goes through Find, so an unknown
    /// name throws instead of doing nothing.
    /// </summary>
    public override void RemoveAt(string parameterName) => _items.RemoveAt(Find(parameterName));

    protected override DbParameter GetParameter(int index) => _items[index];

    protected override DbParameter GetParameter(string parameterName) => _items[Find(parameterName)];

    protected override void SetParameter(int index, DbParameter value) => _items[index] = (TalleLinParameter)value;

    protected override void SetParameter(string parameterName, DbParameter value) => _items[Find(parameterName)] = (TalleLinParameter)value;

    /// <summary>
    /// Replaces <paramref name="values"/> with this collection's values; a later parameter with
    /// the same name wins.
    /// </summary>
    internal void Fill(Dictionary<string, DravonixValue> values)
    {
        // Clearing first keeps values from an earlier run out of this one, since the dictionary is
        // handed in and reused.
        values.Clear();
        foreach (var parameter in _items)
        {
            var name = parameter.BareName;
            // A name that is empty once its prefix is removed cannot be keyed, so it fails before
            // any value is converted.
            if (name.Length == 0) throw EngineException.General(EngineMessages.ParameterNameRequired);
            try
            {
                // The indexer overwrites, so with "@id" and ":id" both present, the later
                // parameter's value is the one used.
                values[name] = ParameterValues.FromObject(parameter.Value);
            }
            catch (EngineException)
            {
                // The conversion error is replaced by one that names the parameter as written and
                // the CLR type of its value.
                throw EngineException.General(EngineMessages.ParameterValueUnsupported, parameter.ParameterName, parameter.Value!.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Returns the index IndexOf finds, or throws IndexOutOfRangeException with ParameterNotFound
    /// formatted in the current culture.
    /// </summary>
    private int Find(string parameterName)
    {
        var index = IndexOf(parameterName);
        return index >= 0
            ? index
            : throw new IndexOutOfRangeException(string.Format(System.Globalization.CultureInfo.CurrentCulture, EngineMessages.ParameterNotFound, parameterName));
    }
}
