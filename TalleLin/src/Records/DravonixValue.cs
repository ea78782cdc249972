/*
 * Holds one scalar of any engine type in a fixed-size struct: fixed-width types are packed into
 * two longs, and text or blobs sit behind one reference. The static From methods build a value and
 * set Type, and the As accessors check Type through Expect before unpacking the same fields, so
 * each pair round-trips exactly. Equality, hashing and ToString all dispatch on Type, and the
 * record encoder reads sizes through RawInt64 and Utf8Length.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using TalleLin.Engine;
using TalleLin.Resources;

namespace TalleLin.Records;

// Valor escalar del motor.
// Los tipos de tamaño fijo viven en dos `long` (_a, _b); el texto y los blobs, en `_ref`.
//
// DECIMAL viaja como `decimal` de 16 bytes, con sus cuatro enteros tal cual, para que
// la escala se conserve: `100.00m` y `100m` valen lo mismo pero no son el mismo valor
// guardado.
//
// EL DOBLE
//   `Unsafe.BitCast` guarda los 8 bytes del double como un `long`.
internal readonly struct DravonixValue : IEquatable<DravonixValue>
{
    // El texto puede llegar como `string` o ya en UTF-8 como `byte[]`.
    private readonly object? _ref;     // byte[] para Text y Blob, string (para Text)
    /// <summary>
    /// By type: Integer, Boolean (0 or 1), DateTime ticks and the Date day number use _a alone,
    /// Real keeps the double's bits in _a, Decimal and Guid fill both longs, and Text and Blob
    /// leave both at zero.
    /// </summary>
    private readonly long _a, _b;

    private DravonixValue(DravonixType type, long a, long b, object? reference)
    {
        Type = type; _a = a; _b = b; _ref = reference;
    }

    public DravonixType Type { get; }

    public static DravonixValue Null => default;

    public bool IsNull => Type == DravonixType.Null;

    public static DravonixValue FromInt64(long value) => new(DravonixType.Integer, value, 0, null);
    public static DravonixValue FromDouble(double value) => new DravonixValue(DravonixType.Real, Unsafe.BitCast<double, long>(value), 0, null);

    // Se guardan los cuatro enteros de `decimal.GetBits`, con el signo y la escala,
    // en el orden del propio struct.
    public static DravonixValue FromDecimal(decimal value)
    {
        // For 100.00m the four ints are 10000, 0, 0 and a flags word carrying scale 2; for 100m
        // they are 100, 0, 0, 0, so the two stored values differ.
        Span<int> bits = stackalloc int[4];
        decimal.GetBits(value, bits);
        // Each low int is cast to uint first so that its sign bit is not extended over the high
        // half it is ORed with.
        return new(DravonixType.Decimal,
            (uint)bits[0] | ((long)bits[1] << 32),
            (uint)bits[2] | ((long)bits[3] << 32),
            null);
    }

    public static DravonixValue FromBoolean(bool value)
        => new(DravonixType.Boolean, value ? 1 : 0, 0, null);

    public static DravonixValue FromDateTime(DateTime value)
    {
        // Una hora local se pasa a UTC; las demás se guardan con sus ticks tal cual
        // y se leen de vuelta como UTC.
        var utc = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value;
        return new(DravonixType.DateTime, utc.Ticks, 0, null);
    }

    // Los ticks ya leídos de un registro, sin pasar por la conversión de huso.
    public static DravonixValue FromDateTimeTicks(long ticks) => new(DravonixType.DateTime, ticks, 0, null);

    public static DravonixValue FromDate(DateOnly value) => new(DravonixType.Date, value.DayNumber, 0, null);

    public static DravonixValue FromGuid(Guid value)
    {
        Span<byte> bytes = stackalloc byte[16];
        // Exactly 16 bytes are written and split into two little-endian halves; AsGuid reassembles
        // them in the same order, so the Guid round-trips.
        value.TryWriteBytes(bytes);
        return new(DravonixType.Guid,
            BinaryPrimitives.ReadInt64LittleEndian(bytes),
            BinaryPrimitives.ReadInt64LittleEndian(bytes[8..]),
            null);
    }
    public static DravonixValue FromText(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new(DravonixType.Text, 0, 0, value);
    }

    public static DravonixValue FromUtf8(byte[] utf8)
    {
        ArgumentNullException.ThrowIfNull(utf8);
        return new(DravonixType.Text, 0, 0, utf8);
    }

    public static DravonixValue FromBlob(byte[] value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new(DravonixType.Blob, 0, 0, value);
    }

    public long AsInt64()
    {
        Expect(DravonixType.Integer);
        return _a;
    }

    public double AsDouble()
    {
        Expect(DravonixType.Real);
        return Unsafe.BitCast<long, double>(_a);
    }

    // Recompone los cuatro int32 en el mismo orden con el que se empaquetaron.
    public decimal AsDecimal()
    {
        Expect(DravonixType.Decimal);
        return new([(int)_a, (int)(_a >> 32), (int)_b, (int)(_b >> 32)]);
    }

    public bool AsBoolean()
    {
        Expect(DravonixType.Boolean);
        return _a != 0;
    }

    public DateTime AsDateTime()
    {
        Expect(DravonixType.DateTime);
        return new(_a, DateTimeKind.Utc);
    }

    public DateOnly AsDate()
    {
        Expect(DravonixType.Date);
        // The day number came from DateOnly.DayNumber, which is an int, so the narrowing cast
        // restores it unchanged.
        return DateOnly.FromDayNumber((int)_a);
    }

    public Guid AsGuid()
    {
        Expect(DravonixType.Guid);
        Span<byte> bytes = stackalloc byte[16];
        BinaryPrimitives.WriteInt64LittleEndian(bytes, _a);
        BinaryPrimitives.WriteInt64LittleEndian(bytes[8..], _b);
        return new(bytes);
    }

    public string AsString()
    {
        Expect(DravonixType.Text);
        // Text may hold either a string or UTF-8 bytes; the bytes are decoded again on every call.
        return _ref as string ?? Encoding.UTF8.GetString((byte[])_ref!);
    }

    public byte[] AsBlob()
    {
        Expect(DravonixType.Blob);
        return (byte[])_ref!;
    }
    // Los bytes del propio valor: el `byte[]` tal como está en `_ref`, sin copiarlo.
    // Vacío cuando el valor no guarda un `byte[]`.
    //
    // `ReadOnlySpan`, no `byte[]`: quien sólo va a leer recibe el espacio y no puede
    // escribir en un valor ajeno.
    internal ReadOnlySpan<byte> RawBytes => _ref as byte[];

    // La longitud del texto en bytes UTF-8.
    public int Utf8Length
    {
        get
        {
            Expect(DravonixType.Text);
            // Must agree with what CopyUtf8To writes, because PayloadLength sizes a Text payload
            // with this value; a destination shorter than this makes CopyUtf8To throw.
            return _ref is string s ? Encoding.UTF8.GetByteCount(s) : ((byte[])_ref!).Length;
        }
    }

    // Copia el texto en UTF-8: los bytes que ya lo están se copian tal cual y una
    // `string` se codifica directamente en el destino.
    public int CopyUtf8To(Span<byte> destination)
    {
        Expect(DravonixType.Text);
        if (_ref is string s) return Encoding.UTF8.GetBytes(s.AsSpan(), destination);

        var utf8 = (byte[])_ref!;
        utf8.CopyTo(destination);
        return utf8.Length;
    }

    // La longitud del texto en puntos de código.
    public int TextLength
    {
        get
        {
            Expect(DravonixType.Text);
            if (_ref is string value)
            {
                int count = 0;
                // Counts runes rather than chars, so a surrogate pair counts once; "é" has a
                // TextLength of 1 but a Utf8Length of 2.
                foreach (var _ in value.EnumerateRunes()) count++;
                return count;
            }
            return Utf8Text.CountCodePoints((byte[])_ref!);
        }
    }
    // El `long` guardado, sin comprobar el tipo.
    internal long RawInt64 => _a;

    public bool Equals(DravonixValue other)
    {
        // Values of different types are never equal, even when their numbers match, such as
        // Integer 1 and Boolean true.
        if (Type != other.Type) return false;

        // Text compares decoded strings, so a string-backed value and a byte-backed value with the
        // same characters are equal. Real falls to the bit comparison, so 0.0 and -0.0 differ, and
        // NaNs with identical bits are equal.
        return Type switch
        {
            DravonixType.Null => true,
            DravonixType.Text => string.Equals(AsString(), other.AsString(), StringComparison.Ordinal),
            DravonixType.Blob => AsBlob().AsSpan().SequenceEqual(other.AsBlob()),
            // Mismo valor Y misma escala. `100.00m == 100m` es true en .NET,
            // pero se guardan distinto.
            DravonixType.Decimal => AsDecimal() == other.AsDecimal() && AsDecimal().Scale == other.AsDecimal().Scale,
            _ => _a == other._a && _b == other._b,
        };
    }

    public override bool Equals(object? obj) => obj is DravonixValue v && Equals(v);

    /// <summary>
    /// Kept consistent with Equals: Text hashes the decoded string, and Blob hashes only its
    /// length, which equal blobs share. A decimal's scale lives in _b, so 100m and 100.00m hash
    /// apart just as they compare apart.
    /// </summary>
    public override int GetHashCode() => Type switch
    {
        DravonixType.Text => HashCode.Combine(Type, AsString()),
        DravonixType.Blob => HashCode.Combine(Type, AsBlob().Length),
        _ => HashCode.Combine(Type, _a, _b),
    };

    public static bool operator ==(DravonixValue left, DravonixValue right) => left.Equals(right);
    public static bool operator !=(DravonixValue left, DravonixValue right) => !left.Equals(right);

    public override string ToString()
    {
        // Uses round-trip formats where the type has one: R for doubles, O for timestamps, and hex
        // inside x'…' for blobs.
        return Type switch
        {
            DravonixType.Null => "NULL",
            DravonixType.Integer => _a.ToString(CultureInfo.InvariantCulture),
            DravonixType.Real => AsDouble().ToString("R", CultureInfo.InvariantCulture),
            DravonixType.Decimal => AsDecimal().ToString(CultureInfo.InvariantCulture),
            DravonixType.Text => AsString(),
            DravonixType.Blob => "x'" + Convert.ToHexString(AsBlob()) + "'",
            DravonixType.Boolean => AsBoolean() ? "TRUE" : "FALSE",
            DravonixType.DateTime => AsDateTime().ToString("O", CultureInfo.InvariantCulture),
            DravonixType.Date => AsDate().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            DravonixType.Guid => AsGuid().ToString(),
            _ => Type.ToString(),
        };
    }

    private void Expect(DravonixType type)
    {
        // Every typed accessor passes through here, so asking a Text value for AsBlob throws even
        // though both types keep their data in _ref.
        if (Type != type) throw new InvalidOperationException($"El valor es de tipo {Type}, no {type}.");
    }
}
