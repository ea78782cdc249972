/*
 * Serializes and parses the 128-byte file header: an 8-byte magic, little-endian fields at fixed
 * offsets, and a CRC32C of bytes 0 to 123 stored in the last four bytes. Read checks the length,
 * the magic and the checksum before decoding anything, then Validate enforces cross-field rules,
 * so any header it returns satisfies them. Write produces the exact layout Read expects and zeroes
 * unused bytes so the checksum is reproducible. CreateNew builds the header of a one-page
 * database, and Clone gives an independent copy, including both byte arrays.
 */
using System;
using System.Buffers.Binary;
using System.Numerics;
using TalleLin.Engine;
using TalleLin.Resources;

namespace TalleLin.Storage;

/// <summary>
/// Cabecera persistente del archivo (128 bytes al inicio de la página 1):
/// magia, versión de formato con versión mínima de lectura, tamaño de
/// página, y los punteros básicos del árbol de objetos.
/// </summary>
internal sealed class FileHeader
{
    /// <summary>Tamaño en bytes de la cabecera serializada.</summary>
    public const int Size = 128;

    /// <summary>Versión actual del formato escrito por este motor.</summary>
    public const ushort CurrentFormatVersion = 1;

    /// <summary>Mayor versión de formato que este motor sabe leer.</summary>
    public const ushort MaxReadableFormatVersion = 1;

    /// <summary>Bytes de cola en cada página sin cifrar.</summary>
    public const ushort PlainTrailerSize = 4;

    /// <summary>Bytes de cola en cada página cifrada.</summary>
    public const ushort EncryptedTrailerSize = 32;

    /// <summary>Página por defecto de la raíz del esquema.</summary>
    public const uint DefaultSchemaRootPage = 1;

    /// <summary>
    /// These are the bounds used by IsValidPageSize; a size must also be a power of two.
    /// </summary>
    public const int MinPageSize = 1024;
    public const int MaxPageSize = 65536;

    /// <summary>
    /// The checksum occupies bytes 124 to 127 and covers every byte before it.
    /// </summary>
    private const int ChecksumOffset = 124;

    private static ReadOnlySpan<byte> Magic => "TALLELIN"u8;

    public ushort FormatVersion { get; set; } = CurrentFormatVersion;
    /// <summary>
    /// Validate requires both versions to be non-zero and MinReadVersion to be no greater than
    /// FormatVersion.
    /// </summary>
    public ushort MinReadVersion { get; set; } = CurrentFormatVersion;

    /// <summary>
    /// Tamaño de página fijado al crear la base. Debe ser potencia de dos.
    /// </summary>
    public int PageSize { get; set; }

    /// <summary>Tamaño de la base en páginas.</summary>
    public uint TotalPages { get; set; }

    /// <summary>Primera página del trunk de la lista de libres (0 = ninguna).</summary>
    public uint FirstFreeTrunkPage { get; set; }

    /// <summary>Número total de páginas libres.</summary>
    public uint FreePageCount { get; set; }

    public uint SchemaRootPage { get; set; } = DefaultSchemaRootPage;

    public ulong ChangeCounter { get; set; }

    public uint SchemaVersion { get; set; }

    public uint TextEncoding { get; set; } = 1; // 1 = UTF-8

    /// <summary>Momento de creación de la base (informativo).</summary>
    public long CreatedUtcTicks { get; set; }

    public HeaderFlags Flags { get; set; }

    /// <summary>Colación por defecto de campos TEXT sin colación explícita.</summary>
    public ushort DefaultCollation { get; set; }

    /// <summary>
    /// Stored as 16 bytes at offsets 68 to 83. Read copies into this array rather than replacing
    /// it, and only Clone assigns a new one.
    /// </summary>
    public byte[] KdfSalt { get; private set; } = new byte[16];

    /// <summary>
    /// Iteraciones de la derivación de clave. Viaja en el archivo; no es secreto.
    /// </summary>
    public uint KdfIterations { get; set; }

    /// <summary>
    /// Stored as 16 bytes at offsets 84 to 99 and handled like KdfSalt.
    /// </summary>
    public byte[] KeyCheck { get; private set; } = new byte[16];

    /// <summary>Cuenta los nonces usados con la clave.</summary>
    public ulong NonceCounter { get; set; }

    /// <summary>Versión de la tabla de colación.</summary>
    public uint CollationVersion { get; set; } = 1;

    /// <summary>Bytes de cola de página reservados.</summary>
    public ushort TrailerSize { get; set; } = PlainTrailerSize;

    public bool IsEncrypted => (Flags & HeaderFlags.Encrypted) != 0;

    /// <summary>Espacio útil de cada página, descontados los bytes reservados al final.</summary>
    public int UsableSize => PageSize - TrailerSize;

    /// <summary>
    /// Example: 4096 passes, 3000 is in range but not a power of two, and 512 is below the minimum.
    /// </summary>
    public static bool IsValidPageSize(int pageSize)
        => pageSize >= MinPageSize && pageSize <= MaxPageSize && BitOperations.IsPow2(pageSize);

    /// <summary>
    /// Cabecera de una base recién creada, con la lista de libres vacía y el
    /// esquema en la página 1.
    /// </summary>
    public static FileHeader CreateNew(int pageSize, DateTime createdUtc, bool encrypted = false)
    {
        // Checked here because CreateNew never runs Validate.
        if (!IsValidPageSize(pageSize))
        {
            throw EngineException.General(EngineMessages.InvalidPageSize, pageSize);
        }

        // AutoVacuum is always set. An encrypted database also gets the Encrypted flag and the
        // 32-byte trailer that Validate requires for encrypted files. ToUniversalTime treats a
        // DateTime of unspecified kind as local time.
        return new FileHeader
        {
            PageSize = pageSize,
            TotalPages = 1,
            CreatedUtcTicks = createdUtc.ToUniversalTime().Ticks,
            Flags = HeaderFlags.AutoVacuum | (encrypted ? HeaderFlags.Encrypted : HeaderFlags.None),
            TrailerSize = encrypted ? EncryptedTrailerSize : PlainTrailerSize,
        };
    }

    public static FileHeader Read(ReadOnlySpan<byte> source)
    {
        // Checked before slicing, since source[..Size] would throw on a shorter span.
        if (source.Length < Size)
        {
            throw EngineException.Corrupt(EngineMessages.FileTooSmall);
        }

        // Only the first 128 bytes are examined, so a whole page-1 buffer can be passed in.
        source = source[..Size];
        if (!source[..8].SequenceEqual(Magic))
        {
            throw EngineException.Corrupt(EngineMessages.NotAnDravonixDatabase);
        }

        // Verified before any field is decoded, so a damaged header fails here rather than in
        // Validate.
        var expected = BinaryPrimitives.ReadUInt32LittleEndian(source[ChecksumOffset..]);
        if (expected != Crc32C.Compute(source[..ChecksumOffset]))
        {
            throw EngineException.Corrupt(EngineMessages.HeaderChecksumMismatch);
        }

        var h = new FileHeader
        {
            FormatVersion = BinaryPrimitives.ReadUInt16LittleEndian(source[8..]),
            MinReadVersion = BinaryPrimitives.ReadUInt16LittleEndian(source[10..]),
            PageSize = BinaryPrimitives.ReadInt32LittleEndian(source[12..]),
            TotalPages = BinaryPrimitives.ReadUInt32LittleEndian(source[16..]),
            FirstFreeTrunkPage = BinaryPrimitives.ReadUInt32LittleEndian(source[20..]),
            FreePageCount = BinaryPrimitives.ReadUInt32LittleEndian(source[24..]),
            SchemaRootPage = BinaryPrimitives.ReadUInt32LittleEndian(source[28..]),
            ChangeCounter = BinaryPrimitives.ReadUInt64LittleEndian(source[32..]),
            SchemaVersion = BinaryPrimitives.ReadUInt32LittleEndian(source[40..]),
            TextEncoding = BinaryPrimitives.ReadUInt32LittleEndian(source[44..]),
            CreatedUtcTicks = BinaryPrimitives.ReadInt64LittleEndian(source[48..]),
            Flags = (HeaderFlags)BinaryPrimitives.ReadUInt32LittleEndian(source[56..]),
            TrailerSize = BinaryPrimitives.ReadUInt16LittleEndian(source[60..]),
            DefaultCollation = BinaryPrimitives.ReadUInt16LittleEndian(source[62..]),
            KdfIterations = BinaryPrimitives.ReadUInt32LittleEndian(source[64..]),
            CollationVersion = BinaryPrimitives.ReadUInt32LittleEndian(source[100..]),
            NonceCounter = BinaryPrimitives.ReadUInt64LittleEndian(source[104..]),
        };

        // The salt and key-check bytes sit between KdfIterations at 64 and CollationVersion at
        // 100.
        source[68..84].CopyTo(h.KdfSalt);
        source[84..100].CopyTo(h.KeyCheck);

        // Runs only after the checksum matched, so any error from it concerns values that break
        // format rules, not damaged bytes.
        h.Validate();
        return h;
    }

    public void Write(Span<byte> destination)
    {
        // Slicing throws if destination is shorter than 128 bytes. Clearing zeroes the unused
        // bytes 112 to 123, so they enter the checksum as zeros.
        destination = destination[..Size];
        destination.Clear();

        Magic.CopyTo(destination);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[8..], FormatVersion);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[10..], MinReadVersion);
        BinaryPrimitives.WriteInt32LittleEndian(destination[12..], PageSize);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[16..], TotalPages);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[20..], FirstFreeTrunkPage);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[24..], FreePageCount);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[28..], SchemaRootPage);
        BinaryPrimitives.WriteUInt64LittleEndian(destination[32..], ChangeCounter);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[40..], SchemaVersion);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[44..], TextEncoding);
        BinaryPrimitives.WriteInt64LittleEndian(destination[48..], CreatedUtcTicks);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[56..], (uint)Flags);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[60..], TrailerSize);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[62..], DefaultCollation);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[64..], KdfIterations);

        // Each array is 16 bytes, filling offsets 68 to 83 and 84 to 99.
        KdfSalt.AsSpan().CopyTo(destination[68..]);
        KeyCheck.AsSpan().CopyTo(destination[84..]);

        BinaryPrimitives.WriteUInt32LittleEndian(destination[100..], CollationVersion);
        BinaryPrimitives.WriteUInt64LittleEndian(destination[104..], NonceCounter);

        // Computed last, once every field is in place, over bytes 0 to 123.
        BinaryPrimitives.WriteUInt32LittleEndian(
            destination[ChecksumOffset..],
            Crc32C.Compute(destination[..ChecksumOffset]));
    }

    public FileHeader Clone()
    {
        // MemberwiseClone would share the two arrays, so each one is cloned to keep edits to the
        // copy from reaching the original.
        var copy = (FileHeader)MemberwiseClone();
        copy.KdfSalt = (byte[])KdfSalt.Clone();
        copy.KeyCheck = (byte[])KeyCheck.Clone();
        return copy;
    }

    private void Validate()
    {
        // A file that demands a newer reader than the format this engine writes is reported as
        // unsupported rather than corrupt.
        if (MinReadVersion > CurrentFormatVersion)
        {
            throw EngineException.General(
                EngineMessages.UnsupportedFormatVersion,
                MinReadVersion,
                CurrentFormatVersion);
        }

        if (FormatVersion == 0 || MinReadVersion == 0 || MinReadVersion > FormatVersion)
        {
            throw EngineException.Corrupt(EngineMessages.InvalidHeaderField, EngineMessages.FieldFormatVersion, FormatVersion);
        }

        if (!IsValidPageSize(PageSize))
        {
            throw EngineException.Corrupt(EngineMessages.InvalidPageSize, PageSize);
        }

        if (TextEncoding != 1)
        {
            throw EngineException.Corrupt(EngineMessages.UnsupportedTextEncoding, TextEncoding);
        }

        // An encrypted file must reserve 32 trailer bytes; an unencrypted one may reserve either 4
        // or 32.
        if (!(IsEncrypted ? TrailerSize == EncryptedTrailerSize : TrailerSize is PlainTrailerSize or EncryptedTrailerSize))
        {
            throw EngineException.Corrupt(EngineMessages.InvalidHeaderField, EngineMessages.FieldTrailerSize, TrailerSize);
        }

        if (TotalPages == 0)
        {
            throw EngineException.Corrupt(EngineMessages.InvalidHeaderField, EngineMessages.FieldTotalPages, TotalPages);
        }

        // A value of 0 means there is no free list. Page 1 holds this header and cannot be a
        // trunk.
        if (FirstFreeTrunkPage == 1 || FirstFreeTrunkPage > TotalPages)
        {
            throw EngineException.Corrupt(EngineMessages.InvalidHeaderField, EngineMessages.FieldFirstFreePage, FirstFreeTrunkPage);
        }

        // Trunk and count must be both zero or both non-zero, and free pages cannot make up the
        // whole file: with TotalPages 10, a count of 10 is rejected and 9 passes.
        if (FreePageCount >= TotalPages || (FirstFreeTrunkPage == 0) != (FreePageCount == 0))
        {
            throw EngineException.Corrupt(EngineMessages.InvalidHeaderField, EngineMessages.FieldFreePages, FreePageCount);
        }

        // The schema root must be a real page between 1 and TotalPages.
        if (SchemaRootPage == 0 || SchemaRootPage > TotalPages)
        {
            throw EngineException.Corrupt(EngineMessages.InvalidHeaderField, EngineMessages.FieldSchemaRoot, SchemaRootPage);
        }
    }
}
