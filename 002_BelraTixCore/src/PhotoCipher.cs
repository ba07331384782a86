using System.Security.Cryptography;
using System.Text;

namespace BelraTix.Core;

/// <summary>
/// End-to-end encryption for photos, bound to the exact photo id and its role.
///
/// The id and the kind (photo or preview) are sealed in as associated data, so bytes served
/// under another id or in the other role fail to open instead of being shown as this photo.
/// </summary>
public sealed class PhotoCipher
{
    const int NonceSize = 12;
    const int TagSize = 16;
    readonly byte[] _key;

    public PhotoCipher(byte[] key)
    {
        if (key.Length != 32) throw new SyncException("The pairing key is invalid.");
        _key = key;
    }

    public static byte[] GenerateKey() => RandomNumberGenerator.GetBytes(32);

    public byte[] Seal(byte[] plaintext, Guid photoId, PhotoKind kind)
    {
        // The layout is nonce (12) | ciphertext | tag (16). A 100-byte plaintext seals to 128
        // bytes.
        var sealedBox = new byte[NonceSize + plaintext.Length + TagSize];
        var nonce = sealedBox.AsSpan(0, NonceSize);
        // Every seal draws a fresh random nonce, so sealing the same bytes twice gives different
        // output.
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(_key, TagSize);
        aes.Encrypt(nonce, plaintext,
            sealedBox.AsSpan(NonceSize, plaintext.Length),
            sealedBox.AsSpan(NonceSize + plaintext.Length),
            Context(photoId, kind));
        return sealedBox;
    }

    public byte[] Open(byte[] sealedBox, Guid photoId, PhotoKind kind)
    {
        // Anything under 28 bytes is refused. Exactly 28 opens to an empty plaintext.
        if (sealedBox.Length < NonceSize + TagSize) throw new CryptoFailure();
        var length = sealedBox.Length - NonceSize - TagSize;
        var plaintext = new byte[length];
        try
        {
            using var aes = new AesGcm(_key, TagSize);
            aes.Decrypt(sealedBox.AsSpan(0, NonceSize), sealedBox.AsSpan(NonceSize, length),
                sealedBox.AsSpan(NonceSize + length), plaintext, Context(photoId, kind));
        }
        catch (CryptographicException) { throw new CryptoFailure(); }
        return plaintext;
    }

    /// <summary>
    /// Sealed data only opens with this exact string. Changing the prefix, the lowercase id or the
    /// "photo"/"thumb" words leaves existing photos unopenable.
    /// </summary>
    static byte[] Context(Guid id, PhotoKind kind) =>
        Encoding.UTF8.GetBytes("belratix.v1|" + id.ToString().ToLowerInvariant() + "|" +
                               (kind == PhotoKind.Photo ? "photo" : "thumb"));
}
