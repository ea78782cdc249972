/*
 * Reads one stored row in place and validates each column's descriptor before any value is handed
 * out. The constructor checks the two header lengths and sets a descriptor cursor and a data
 * cursor. Column parses descriptors one at a time into the caller's scratch span until it reaches
 * the requested index, and the typed getters cut each value out through Payload. Callers first use
 * ReadColumnCount to size the scratch span, then build the reader and ask for columns in any
 * order.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using TalleLin.Engine;
using TalleLin.Resources;

namespace TalleLin.Records;

// Inicializa el encabezado y fija en qué byte empiezan los valores.
// No decodifica nada todavia: un acceso a la columna 3 no paga por la 0, la 1 y la 2.
internal ref struct RecordReader
{
    private readonly ReadOnlySpan<byte> _record;
    private readonly Span<RecordColumn> _columns;
    private readonly int _headerEnd;

    /// <summary>
    /// _parsed counts the descriptors already cached in _columns; the two positions mark where the
    /// next descriptor and its value begin.
    /// </summary>
    private int _parsed;
    private int _headerPosition;
    private int _dataPosition;

    public RecordReader(ReadOnlySpan<byte> record, Span<RecordColumn> scratch)
    {
        _record = record;

        int headerLength = Varint.ReadInt32(record, out var columns);
        // The second varint is read right after the first: for a row starting with bytes 3, 3 and
        // three one-byte descriptors, headerLength becomes 2 and values start at offset 5. Each
        // descriptor varint takes at least one byte, which is why a column count above the
        // descriptor byte count is rejected.
        headerLength += Varint.ReadInt32(record[headerLength..], out int descriptorLength);

        // Dos comprobaciones con la misma frase: más columnas que bytes de descriptores,
        // o descriptores que se salen del registro.
        if (columns > descriptorLength)
            throw Corrupt("descriptores fuera del registro");
        if (descriptorLength > record.Length - headerLength)
            throw Corrupt("descriptores fuera del registro");
        // The caller owns the scratch span, which becomes the descriptor cache, so it needs at
        // least one slot per column.
        if (scratch.Length < columns)
            throw new ArgumentException($"Se necesitan {columns} posiciones de columna.", nameof(scratch));

        ColumnCount = columns;
        _columns = scratch;
        _headerPosition = headerLength;
        _headerEnd = headerLength + descriptorLength;
        _dataPosition = _headerEnd;
        _parsed = 0;
    }

    public int ColumnCount { get; }

    // Se lee antes del struct porque el tamaño del segmento depende del número de columnas.
    public static int ReadColumnCount(ReadOnlySpan<byte> record)
    {
        Varint.ReadInt32(record, out int columns);
        // The unsigned comparison also rejects a negative count. A count larger than the record's
        // length cannot be valid, because every column needs at least one descriptor byte.
        if ((uint)columns > (uint)record.Length)
            throw Corrupt(EngineMessages.DetailRecordColumns);
        return columns;
    }

    // Las columnas más allá de las del registro son NULL.
    public DravonixType GetColumnType(int index) => index < ColumnCount ? Column(index).Type : DravonixType.Null;

    public bool IsNull(int index) => GetColumnType(index) == DravonixType.Null;

    public long GetInt64(int index)
    {
        var payload = Payload(index, DravonixType.Integer);
        // The varint must use exactly the declared payload length, so a descriptor claiming more
        // or fewer bytes than the integer occupies is treated as corrupt.
        if (Varint.Read(payload, out var serial) != payload.Length)
            throw Corrupt(EngineMessages.DetailIntegerLength);
        return RecordEncoder.UnZigZag(serial);
    }

    public double GetDouble(int index) => Unsafe.BitCast<long, double>(
        BinaryPrimitives.ReadInt64LittleEndian(Payload(index, DravonixType.Real)));

    public decimal GetDecimal(int index)
    {
        var payload = Payload(index, DravonixType.Decimal);
        Span<int> bits = stackalloc int[4];
        for (int i = 0; i < 4; i++)
            bits[i] = BinaryPrimitives.ReadInt32LittleEndian(payload[(i * 4)..]);

        // Rechaza las banderas que `decimal` no admite: bits reservados o una escala mayor que 28.
        if ((bits[3] & 0x7F00FFFF) != 0 || ((bits[3] >> 16) & 0xFF) > 28)
            throw Corrupt(EngineMessages.DetailDecimal);

        return new(bits);
    }

    /// <summary>
    /// Only bytes 0 and 1 are valid; any other byte is corruption, not true.
    /// </summary>
    public bool GetBoolean(int index) => Payload(index, DravonixType.Boolean)[0] switch
    {
        0 => false,
        1 => true,
        _ => throw Corrupt(EngineMessages.DetailBoolean),
    };

    public DateTime GetDateTime(int index)
    {
        // Casting to ulong turns a negative tick count into a huge number, so a single comparison
        // rejects both ends of the range.
        long ticks = BinaryPrimitives.ReadInt64LittleEndian(Payload(index, DravonixType.DateTime));
        // Rechaza los ticks fuera del rango de DateTime.
        if ((ulong)ticks > (ulong)DateTime.MaxValue.Ticks)
            throw Corrupt(EngineMessages.DetailDateTime);
        return new(ticks, DateTimeKind.Utc);
    }

    public DateOnly GetDate(int index)
    {
        int day = BinaryPrimitives.ReadInt32LittleEndian(Payload(index, DravonixType.Date));
        // The same unsigned comparison rejects both a negative day number and one past
        // DateOnly.MaxValue.
        if ((uint)day > (uint)DateOnly.MaxValue.DayNumber)
            throw Corrupt(EngineMessages.DetailDate);
        return DateOnly.FromDayNumber(day);
    }

    public Guid GetGuid(int index) => new(Payload(index, DravonixType.Guid));

    public ReadOnlySpan<byte> GetUtf8(int index) => Payload(index, DravonixType.Text);

    public ReadOnlySpan<byte> GetBlob(int index) => Payload(index, DravonixType.Blob);

    // El valor de la columna como DravonixValue. Texto y blob se copian, para que el valor
    // no dependa del búfer del registro.
    public DravonixValue GetValue(int index) => GetColumnType(index) switch
    {
        DravonixType.Null => DravonixValue.Null,
        DravonixType.Integer => DravonixValue.FromInt64(GetInt64(index)),
        DravonixType.Real => DravonixValue.FromDouble(GetDouble(index)),
        DravonixType.Decimal => DravonixValue.FromDecimal(GetDecimal(index)),
        DravonixType.Text => DravonixValue.FromUtf8(GetUtf8(index).ToArray()),
        DravonixType.Blob => DravonixValue.FromBlob(GetBlob(index).ToArray()),
        DravonixType.Boolean => DravonixValue.FromBoolean(GetBoolean(index)),
        DravonixType.DateTime => DravonixValue.FromDateTimeTicks(GetDateTime(index).Ticks),
        DravonixType.Date => DravonixValue.FromDate(GetDate(index)),
        DravonixType.Guid => DravonixValue.FromGuid(GetGuid(index)),
        var type => throw new InvalidOperationException(type.ToString()),
    };

    /// <summary>
    /// A missing column reads as NULL through GetColumnType and GetValue, but the typed getters
    /// throw on it, just as they do when the stored type differs from the one requested.
    /// </summary>
    private ReadOnlySpan<byte> Payload(int index, DravonixType expected)
    {
        if ((uint)index >= (uint)ColumnCount)
            throw new InvalidOperationException($"La columna {index} es NULL en este registro.");

        var column = Column(index);
        if (column.Type != expected)
            throw new InvalidOperationException($"La columna {index} es de tipo {column.Type}, no {expected}.");

        return _record.Slice(column.Offset, column.Length);
    }


    // Lee descriptores hasta llegar a la columna pedida. El encabezado y los datos avanzan
    // cada uno con su propio cursor.
    private RecordColumn Column(int index)
    {
        while (_parsed <= index) ParseNext();
        // Descriptors are only parsed forward and then cached, so asking for column 3 and then
        // column 1 parses four descriptors once and serves column 1 from the cache.
        return _columns[index];
    }

    // El registro viene de fuera y puede estar corrupto: cada descriptor se comprueba
    // contra los límites del registro y contra el tamaño que su tipo admite.
    private void ParseNext()
    {
        if (_headerPosition >= _headerEnd)
            throw Corrupt(EngineMessages.DetailMissingDescriptors);

        int length = Varint.Read(_record[_headerPosition.._headerEnd], out var serial);
        _headerPosition += length;

        // Los bits bajos son el tipo; el resto, la longitud del valor.
        var type = (DravonixType)(byte)(serial & RecordEncoder.TypeMask);
        // For serial 83, the type code is 83 & 15 = 3 and the size is 83 >> 4 = 5.
        ulong size = serial >> RecordEncoder.TypeBits;

        // Checked before the type rules and before the cast to int, so an oversized length cannot
        // overflow the data cursor.
        if (size > (ulong)(_record.Length - _dataPosition))
            throw Corrupt("valor fuera del registro");

        // Fixed-size types must declare exactly their width. Integer allows 1 to 10 bytes, Text
        // and Blob allow any length, and an unknown type code is corrupt.
        bool fits = type switch
        {
            DravonixType.Null => size == 0,
            DravonixType.Integer => size is >= 1 and <= 10,   // un varint de 64 bits ocupa hasta 10 bytes
            DravonixType.Real or DravonixType.DateTime => size == sizeof(double),
            DravonixType.Decimal or DravonixType.Guid => size == sizeof(decimal),
            DravonixType.Boolean => size == sizeof(byte),
            DravonixType.Date => size == sizeof(int),
            DravonixType.Text or DravonixType.Blob => true,
            _ => false,
        };

        if (!fits)
            throw Corrupt(EngineMessages.DetailDescriptor);

        // Values sit back to back in descriptor order, so each offset is the previous offset plus
        // the previous value's size.
        _columns[_parsed++] = new RecordColumn
        {
            Offset = _dataPosition,
            Length = (int)size,
            Type = type,
        };
        _dataPosition += (int)size;

        // After the last descriptor, both cursors must land exactly on the end of the descriptor
        // area and the end of the record, so trailing bytes in either place are rejected.
        if (_parsed == ColumnCount &&
            (_headerPosition != _headerEnd || _dataPosition != _record.Length))
            throw Corrupt("largo del registro inconsistente");
    }

    private static EngineException Corrupt(string detail)
        => EngineException.Corrupt(EngineMessages.RecordCorrupt, detail);
}
