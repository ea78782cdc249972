/*
 * Key derivation and decryption half of PageCipher. Derive runs PBKDF2-SHA256 over the password,
 * salt and iteration count, then expands the result with HKDF into the page key and the 16-byte
 * check value, one per info label. Decrypt undoes Encrypt in place, reading the nonce and tag from
 * the start of the trailer and binding the same associated data.
 */
using System.Security.Cryptography;
using TalleLin.Engine;
using TalleLin.Resources;

namespace TalleLin.Storage;

internal sealed partial class PageCipher
{
    private static PageCipher Derive(string password, ReadOnlySpan<byte> salt, int iterations, Span<byte> check)
    {
        byte[] master = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, KeySize);
        byte[] key = new byte[KeySize];
        HKDF.Expand(HashAlgorithmName.SHA256, master, key, PageKeyInfo);
        HKDF.Expand(HashAlgorithmName.SHA256, master, check, KeyCheckInfo);
        CryptographicOperations.ZeroMemory(master);
        return new PageCipher(key);
    }

    /// <summary>
    /// Decrypts a page written by <see cref="Encrypt"/> in place; a page whose tag does not verify
    /// throws PageAuthenticationFailed.
    /// </summary>
    public void Decrypt(uint pageNumber, Span<byte> raw, int trailerSize)
    {
        int usable = raw.Length - trailerSize;
        Span<byte> aad = stackalloc byte[4 + 128];
        ReadOnlySpan<byte> associatedData = AssociatedData(pageNumber, raw, aad);
        Span<byte> payload = raw[(pageNumber == 1 ? 128 : 0)..usable];

        AesGcm aes = Rent();
        try
        {
            aes.Decrypt(raw.Slice(usable, NonceSize), payload, raw.Slice(usable + NonceSize, TagSize), payload, associatedData);
        }
        catch (AuthenticationTagMismatchException)
        {
            throw EngineException.Corrupt(EngineMessages.PageAuthenticationFailed, pageNumber);
        }
        finally
        {
            Return(aes);
        }
    }
}
