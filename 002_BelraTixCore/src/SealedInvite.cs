using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace BelraTix.Core;

// WorkspaceSealing.cs — sealing and opening an invite's secret with AES-GCM, bound to one space.

/// <summary>
/// The pure workspace crypto: no network, testable in isolation and usable from the
/// join/create path in one place instead of in each shell.
/// </summary>
public static class SealedInvite
{
    /// <summary>
    /// Size of the random nonce at the start of a sealed envelope.
    /// </summary>
    private const int NonceSize = 12;

    /// <summary>
    /// Size of the authentication tag at the end of a sealed envelope.
    /// </summary>
    private const int TagSize = 16;

    /// <summary>
    /// Encrypts the secret for the given space: nonce, ciphertext and tag, as base64url.
    /// </summary>
    public static string Seal(string secret, Guid spaceId, byte[] key)
    {
        // Only 32-byte keys are accepted, so 16- or 24-byte AES keys are refused too.
        if (key.Length != 32)
        {
            throw new SyncException("The pairing key is invalid.");
        }

        var plaintext = Encoding.UTF8.GetBytes(secret);
        // Layout is nonce, ciphertext and tag. A 5-byte secret gives 12 + 5 + 16 = 33 bytes.
        var envelope = new byte[NonceSize + plaintext.Length + TagSize];
        var nonce = envelope.AsSpan(0, NonceSize);
        // A fresh nonce per call means sealing one secret twice gives different envelopes.
        RandomNumberGenerator.Fill(nonce);

        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(
            nonce,
            plaintext,
            envelope.AsSpan(NonceSize, plaintext.Length),
            envelope.AsSpan(NonceSize + plaintext.Length),
            Context(spaceId));
        return PairingPayload.Base64Url(envelope);
    }

    /// <summary>
    /// Decrypts a sealed secret for the given space. Throws `CryptoFailure` when the key, the
    /// envelope or the space does not match.
    /// </summary>
    public static string Open(string sealedSecret, Guid spaceId, byte[] key)
    {
        // Cryptographic, format and argument errors all surface as CryptoFailure.
        try
        {
            if (key.Length != 32)
            {
                throw new CryptoFailure();
            }

            var envelope = PairingPayload.FromBase64Url(sealedSecret);
            // Anything under 28 bytes cannot be an envelope. Exactly 28 bytes opens to an empty
            // secret.
            if (envelope.Length < NonceSize + TagSize)
            {
                throw new CryptoFailure();
            }

            var length = envelope.Length - NonceSize - TagSize;
            var plaintext = new byte[length];
            using var aes = new AesGcm(key, TagSize);
            aes.Decrypt(
                envelope.AsSpan(0, NonceSize),
                envelope.AsSpan(NonceSize, length),
                envelope.AsSpan(NonceSize + length),
                plaintext,
                Context(spaceId));
            // Strict UTF-8 throws on invalid bytes, and the catch below turns that into
            // CryptoFailure.
            return new UTF8Encoding(false, true).GetString(plaintext);
        }
        catch (Exception e) when (e is CryptographicException or FormatException or ArgumentException)
        {
            throw new CryptoFailure();
        }
    }

    /// <summary>
    /// Like `Open`, but returns null for an empty input or one that does not open.
    /// </summary>
    public static string? TryOpen(string? sealedSecret, Guid spaceId, byte[] key)
    {
        if (string.IsNullOrEmpty(sealedSecret))
        {
            return null;
        }

        try
        {
            return Open(sealedSecret, spaceId, key);
        }
        catch (SyncException)
        {
            return null;
        }
    }

    /// <summary>
    /// This is associated data, so opening under another space id fails. Changing the text stops
    /// existing envelopes from opening.
    /// </summary>
    private static byte[] Context(Guid id)
        => Encoding.UTF8.GetBytes("belratix.v1|invite-secret|" + id.ToString().ToLowerInvariant());
}
