/*
 * Encrypts page content in place with AES-GCM, using a key that Derive produces from the password
 * and the salt and iteration count kept in the FileHeader. Open derives again and compares the
 * resulting check value with the header before returning. CreateFor writes a fresh random salt,
 * the iteration count and the check value into a new header. Encrypt puts a 12-byte nonce and a
 * 16-byte tag at the start of the trailer and binds the page number, plus page 1's 128-byte
 * header, as associated data. AesGcm instances are pooled, and the key is zeroed on Dispose.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using TalleLin.Engine;
using TalleLin.Resources;

namespace TalleLin.Storage;

/// <summary>
/// Authenticated encryption of page contents with AES-256-GCM.
/// </summary>
/// <remarks>
/// <para>
/// Key material is derived from the password and a random salt stored in the
/// header, so the password itself never reaches the disk. Two keys come out of
/// a single derivation: one for pages and one that is only published as a
/// check value.
/// </para>
/// <para>
/// The GCM tag covers the page number in addition to the contents, which stops
/// a valid page from being copied to a different offset. Page 1 also covers
/// its own header, because the salt and iteration count it carries have to be
/// trusted to derive the key at all.
/// </para>
/// </remarks>
internal sealed partial class PageCipher : IDisposable
{
    /// <summary>Key derivation iteration count used for new databases.</summary>
    public const int DefaultIterations = 600_000;

    /// <summary>Bytes stored with every encrypted page.</summary>
    public const int NonceSize = 12;

    /// <summary>GCM authentication tag size.</summary>
    public const int TagSize = 16;

    /// <summary>Size of the key check value.</summary>
    public const int KeyCheckSize = 16;

    /// <summary>
    /// One past the largest distinct nonce counter.
    /// </summary>
    public const ulong MaxNonceCounter = 1UL << 62;

    /// <summary>
    /// How far apart two sessions' nonce counters' starting points are.
    /// </summary>
    public const ulong SessionNonceGap = 1UL << 32;

    /// <summary>
    /// 32 bytes is the AES-256 key size.
    /// </summary>
    private const int KeySize = 32;

    private readonly byte[] _key;
    /// <summary>
    /// Each Encrypt call takes its own AesGcm from the bag, so concurrent calls never share an
    /// instance.
    /// </summary>
    private readonly ConcurrentBag<AesGcm> _pool = [];
    private bool _disposed;

    private PageCipher(byte[] key) => _key = key;

    private static ReadOnlySpan<byte> PageKeyInfo => "TalleLin page key v1"u8;
    private static ReadOnlySpan<byte> KeyCheckInfo => "TalleLin key check v1"u8;

    /// <summary>
    /// Opens an existing database, checking the password before handing out a
    /// cipher that would fail on every page.
    /// </summary>
    public static PageCipher Open(string password, FileHeader header)
    {
        ThrowIfUnsupported();

        Span<byte> check = stackalloc byte[KeyCheckSize];
        PageCipher cipher = Derive(password, header.KdfSalt, (int)header.KdfIterations, check);

        // FixedTimeEquals compares all 16 bytes without stopping at the first difference.
        if (!CryptographicOperations.FixedTimeEquals(check, header.KeyCheck))
        {
            // The derived cipher is disposed before throwing, so its key bytes are zeroed.
            cipher.Dispose();
            throw EngineException.General(EngineMessages.WrongPassword);
        }

        return cipher;
    }

    /// <summary>
    /// Fills in the KDF fields and check value of a new database header.
    /// </summary>
    public static PageCipher CreateFor(string password, int iterations, FileHeader header)
    {
        ThrowIfUnsupported();

        if (iterations < 1) throw new ArgumentOutOfRangeException(nameof(iterations));

        // The salt is filled in place inside the header, so the bytes Derive sees are the ones
        // stored.
        RandomNumberGenerator.Fill(header.KdfSalt);
        header.KdfIterations = (uint)iterations;

        // header.KeyCheck is passed as the output span, as the stack buffer is in Open, so the
        // check value lands directly in the header.
        return Derive(password, header.KdfSalt, iterations, header.KeyCheck);
    }

    private static void ThrowIfUnsupported()
    {
        // Checked again rather than once at startup: the choice is made per
        // database, and a process can open both kinds.
        if (!AesGcm.IsSupported)
            throw EngineException.General(EngineMessages.EncryptionUnsupportedPlatform);
    }

    /// <remarks>
    /// For page 1 the whole 128-byte header (salt, iteration count, key check)
    /// is bound in too. An offline attacker can edit those fields, but the key
    /// derived from the edited salt then no longer authenticates the page, so
    /// the edit is detected on the next open instead of reading as valid.
    /// </remarks>
    private static ReadOnlySpan<byte> AssociatedData(uint pageNumber, ReadOnlySpan<byte> raw, Span<byte> buffer)
    {
        // The buffer must hold 132 bytes for page 1; other pages use only its first 4.
        BinaryPrimitives.WriteUInt32LittleEndian(buffer, pageNumber);
        if (pageNumber != 1)
            return buffer[..4];

        // The header is copied as plaintext. Encrypt leaves page 1's first 128 bytes unencrypted,
        // so the same bytes are bound at decryption.
        raw[..128].CopyTo(buffer[4..]);
        return buffer;
    }

    /// <summary>
    /// Encrypts a page's content in place and fills the nonce and tag slots at
    /// the start of its reserved bytes. Authenticates the page number and, for
    /// page 1, its header.
    /// </summary>
    /// <param name="pageNumber">Page number being stored; authenticated so a page cannot be moved to another offset.</param>
    /// <param name="raw">The whole raw page buffer, including the reserved bytes.</param>
    /// <param name="trailerSize">Bytes reserved at the end of the page.</param>
    /// <param name="counter">Nonce counter; each call must use a value never used with this key.</param>
    public void Encrypt(uint pageNumber, Span<byte> raw, int trailerSize, ulong counter)
    {
        // For a 4096-byte page with a 32-byte trailer, usable is 4064. Page 1 encrypts bytes 128
        // to 4063 and other pages 0 to 4063, with the nonce at 4064 to 4075 and the tag at 4076 to
        // 4091, so the trailer needs at least 28 bytes.
        int usable = raw.Length - trailerSize;
        int content = pageNumber == 1 ? 128 : 0;

        // The reserved bytes are cleared first; they then hold the nonce and the tag.
        Span<byte> encryption = raw[usable..];
        encryption.Clear();

        Span<byte> nonce = encryption[..NonceSize];
        // The nonce is the page number followed by the 64-bit counter, so a nonce repeats only if
        // both parts repeat.
        BinaryPrimitives.WriteUInt32LittleEndian(nonce, pageNumber);
        BinaryPrimitives.WriteUInt64LittleEndian(nonce[4..], counter);

        Span<byte> aad = stackalloc byte[4 + 128];
        ReadOnlySpan<byte> associatedData = AssociatedData(pageNumber, raw, aad);
        Span<byte> payload = raw[content..usable];
        Span<byte> tag = encryption.Slice(NonceSize, TagSize);

        AesGcm aes = Rent();
        try
        {
            // Plaintext and ciphertext are the same span. GCM output has the same length as its
            // input, so the content is replaced in place.
            aes.Encrypt(nonce, payload, payload, tag, associatedData);
        }
        finally
        {
            Return(aes);
        }
    }

    private AesGcm Rent()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A new instance is created whenever the bag is empty, so the pool grows to the peak
        // number of concurrent calls.
        return _pool.TryTake(out AesGcm? aes) ? aes : new AesGcm(_key, TagSize);
    }

    private void Return(AesGcm aes)
    {
        // An instance returned after Dispose has run is disposed instead of being pooled again.
        if (_disposed)
            aes.Dispose();
        else
            _pool.Add(aes);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before anything is cleared, so a later Rent throws instead of using a
        // zeroed key.
        _disposed = true;

        // A key is just bytes; clearing it bounds how long it lingers on the heap.
        CryptographicOperations.ZeroMemory(_key);
        // Drains the pool; instances still rented are disposed later by Return.
        while (_pool.TryTake(out AesGcm? aes))
            aes.Dispose();
    }

    public override string ToString() => "PageCipher";
}
