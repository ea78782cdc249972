/*
 * Wraps a source reader and exposes a chosen set of its columns, renamed, retyped and converted,
 * so a bulk writer can consume it like any DbDataReader. Each output ordinal i reads source column
 * _ordinals[i], reports _names[i] and _types[i], and passes non-null values through
 * _converters[i]. Read and ReadAsync advance the source and count rows, checking cancellation and
 * reporting progress every thousand rows. The typed getters all go through GetValue, so they see
 * converted values.
 */
using System.Collections;
using System.Data.Common;
using System.Globalization;

namespace TalleLin.Studio.Interop;

/// <summary>
/// Vista de un lector cuyas columnas ya vienen convertidas al motor de destino. Es lo que le da a
/// cada motor un lector listo para su bulk copy, sin importar en que tipo nativo guarda cada cosa.
/// </summary>
/// <remarks>
/// Solo se expone lo que un bulk copy necesita (FieldCount, nombres, tipos y lectura). El resto de
/// los miembros heredan de <see cref="DbDataReader"/> y lanzan <c>NotSupportedException</c>.
/// </remarks>
public sealed class MappedDataReader : DbDataReader
{
    private const int ProgressEvery = 1_000;

    private readonly DbDataReader _source;
    private readonly int[] _ordinals;      // Columna en el origen de cada columna de la salida.
    private readonly string[] _names;
    private readonly Type[] _types;
    /// <summary>
    /// A null entry passes the source value through unchanged.
    /// </summary>
    private readonly Func<object, object>?[] _converters;
    private readonly Action<long>? _progress;
    private readonly CancellationToken _cancellationToken;

    public MappedDataReader(DbDataReader source, int[] ordinals, string[] names, Type[] types, Func<object, object>?[] converters,
        Action<long>? progress = null, CancellationToken cancellationToken = default)
    {
        // All four arrays are indexed by output ordinal, so they must have the same length.
        if (ordinals.Length != names.Length || ordinals.Length != types.Length || ordinals.Length != converters.Length)
        {
            throw new ArgumentException("Las listas de columnas deben tener el mismo largo.", nameof(names));
        }

        _source = source;
        _ordinals = ordinals;
        _names = names;
        _types = types;
        _converters = converters;
        _progress = progress;
        _cancellationToken = cancellationToken;
    }

    /// <summary>
    /// Counts the rows read so far through Read or ReadAsync; a caller such as
    /// MySqlDialect.BulkInsertAsync returns it as the number of copied rows.
    /// </summary>
    public long Rows { get; private set; }

    public override int FieldCount => _ordinals.Length;

    public override int Depth => 0;

    public override bool HasRows => _source.HasRows;

    public override bool IsClosed => _source.IsClosed;

    public override int RecordsAffected => -1;

    public override object this[int ordinal] => GetValue(ordinal);

    public override object this[string name] => GetValue(GetOrdinal(name));

    public override bool Read()
    {
        if (!_source.Read())
        {
            return false;
        }

        Advance();
        return true;
    }

    public override async Task<bool> ReadAsync(CancellationToken cancellationToken)
    {
        if (!await _source.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        Advance();
        return true;
    }

    /// <summary>
    /// Only one result set is exposed, even if the source has more.
    /// </summary>
    public override bool NextResult() => false;

    public override object GetValue(int ordinal)
    {
        // Example: with ordinals [2, 0], output column 0 reads source column 2.
        object value = _source.GetValue(_ordinals[ordinal]);
        // Null and DBNull both become DBNull.Value before conversion, so a converter never
        // receives a null.
        if (value is null or DBNull)
        {
            return DBNull.Value;
        }

        Func<object, object>? converter = _converters[ordinal];
        return converter is null ? value : converter(value);
    }

    public override int GetValues(object[] values)
    {
        int count = Math.Min(values.Length, FieldCount);
        for (int i = 0; i < count; i++)
        {
            values[i] = GetValue(i);
        }

        return count;
    }

    /// <summary>
    /// Checks the source value before conversion and never calls the converter.
    /// </summary>
    public override bool IsDBNull(int ordinal) => _source.IsDBNull(_ordinals[ordinal]);

    public override string GetName(int ordinal) => _names[ordinal];

    public override int GetOrdinal(string name)
    {
        for (int i = 0; i < _names.Length; i++)
        {
            // The comparison ignores case, the first match wins when names repeat, and a missing
            // name throws IndexOutOfRangeException.
            if (string.Equals(_names[i], name, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        throw new IndexOutOfRangeException(name);
    }

    public override Type GetFieldType(int ordinal) => _types[ordinal];

    /// <summary>
    /// Reports the CLR type name, such as Int64, and not a server type name.
    /// </summary>
    public override string GetDataTypeName(int ordinal) => _types[ordinal].Name;

    public override T GetFieldValue<T>(int ordinal) => (T)GetValue(ordinal);

    public override bool GetBoolean(int ordinal) => Convert.ToBoolean(GetValue(ordinal), CultureInfo.InvariantCulture);

    public override byte GetByte(int ordinal) => Convert.ToByte(GetValue(ordinal), CultureInfo.InvariantCulture);

    public override char GetChar(int ordinal) => Convert.ToChar(GetValue(ordinal), CultureInfo.InvariantCulture);

    /// <summary>
    /// DateOnly is handled first because it does not implement IConvertible, so Convert.ToDateTime
    /// cannot take it; GetValue runs twice here, and so does the converter.
    /// </summary>
    public override DateTime GetDateTime(int ordinal)
        => GetValue(ordinal) is DateOnly d ? d.ToDateTime(TimeOnly.MinValue) : Convert.ToDateTime(GetValue(ordinal), CultureInfo.InvariantCulture);

    public override decimal GetDecimal(int ordinal) => Convert.ToDecimal(GetValue(ordinal), CultureInfo.InvariantCulture);

    public override double GetDouble(int ordinal) => Convert.ToDouble(GetValue(ordinal), CultureInfo.InvariantCulture);

    public override float GetFloat(int ordinal) => Convert.ToSingle(GetValue(ordinal), CultureInfo.InvariantCulture);

    public override Guid GetGuid(int ordinal) => GetValue(ordinal) is Guid g ? g : Guid.Parse(DravonixValues.Text(GetValue(ordinal))!);

    public override short GetInt16(int ordinal) => Convert.ToInt16(GetValue(ordinal), CultureInfo.InvariantCulture);

    public override int GetInt32(int ordinal) => Convert.ToInt32(GetValue(ordinal), CultureInfo.InvariantCulture);

    public override long GetInt64(int ordinal) => Convert.ToInt64(GetValue(ordinal), CultureInfo.InvariantCulture);

    public override string GetString(int ordinal) => DravonixValues.Text(GetValue(ordinal))!;

    public override long GetBytes(int ordinal, long dataOffset, byte[]? buffer, int bufferOffset, int length)
    {
        // The whole value is fetched and converted on every call, and a value that is not a byte[]
        // throws InvalidCastException.
        var data = (byte[])GetValue(ordinal);
        // A null buffer asks for the total length.
        if (buffer is null)
        {
            return data.Length;
        }

        // Clamps the count to the bytes that remain: with 10 bytes, offset 8 and length 5, the
        // count is 2, and an offset past the end gives 0.
        int count = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
        Array.Copy(data, dataOffset, buffer, bufferOffset, count);
        return count;
    }

    public override long GetChars(int ordinal, long dataOffset, char[]? buffer, int bufferOffset, int length)
    {
        // Applies the same clamping as GetBytes to the converted text.
        string text = GetString(ordinal);

        if (buffer is null)
        {
            return text.Length;
        }

        int count = (int)Math.Max(0, Math.Min(length, text.Length - dataOffset));
        text.CopyTo((int)dataOffset, buffer, bufferOffset, count);
        return count;
    }

    /// <summary>
    /// Passing closeReader false keeps enumeration from closing this reader.
    /// </summary>
    public override IEnumerator GetEnumerator() => new DbEnumerator(this, closeReader: false);

    private void Advance()
    {
        Rows++;

        // Cancellation and progress happen only on every thousandth row. A cancel request made
        // between multiples takes effect at the next multiple, and the rows after the last
        // multiple are never reported.
        if (Rows % ProgressEvery == 0)
        {
            _cancellationToken.ThrowIfCancellationRequested();
            _progress?.Invoke(Rows);
        }
    }
}
