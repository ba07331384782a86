using System;
using System.Security.Cryptography;
using System.Text;

namespace BelraTix.Core;

/// <summary>
/// Seals a workspace's raw 32-byte key under the account's personal key: AES-GCM, 12-byte nonce,
/// 16-byte tag, additional data <c>"belratix.v1|workspace-key|" + spaceId</c>.
/// <para>
/// The space id in the additional data means a sealed key copied onto another workspace cannot be
/// opened there.
/// </para>
/// </summary>
public static class SealedWorkspaceKey
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>Seals <paramref name="workspaceKey"/> to open under <paramref name="personalKey"/>
    /// in <paramref name="spaceId"/>, returned as base64url.</summary>
    public static string Seal(byte[] workspaceKey, Guid spaceId, byte[] personalKey)
    {
        if (personalKey.Length != 32)
            throw new SyncException("The pairing key is invalid.");
        // The envelope is laid out as nonce, then ciphertext, then tag. GCM ciphertext is as long
        // as its input, so a 32-byte key seals to 12 + 32 + 16 = 60 bytes.
        var sealed_ = new byte[NonceSize + workspaceKey.Length + TagSize];
        var nonce = sealed_.AsSpan(0, NonceSize);
        // A nonce must never repeat under one personal key, so every seal draws a fresh random
        // one.
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(personalKey, TagSize);
        aes.Encrypt(nonce, workspaceKey,
            sealed_.AsSpan(NonceSize, workspaceKey.Length),
            sealed_.AsSpan(NonceSize + workspaceKey.Length), Context(spaceId));
        return PairingPayload.Base64Url(sealed_);
    }

    /// <summary>Opens a sealed key under <paramref name="personalKey"/>. A wrong key, a different
    /// space or a malformed envelope is <see cref="CryptoFailure"/>.</summary>
    public static byte[] Open(string sealedKey, Guid spaceId, byte[] personalKey)
    {
        try
        {
            if (personalKey.Length != 32)
                throw new CryptoFailure();
            var sealed_ = PairingPayload.FromBase64Url(sealedKey);
            // Anything under 28 bytes cannot hold a nonce and a tag. Exactly 28 bytes opens to an
            // empty key, which the 32-byte check below rejects.
            if (sealed_.Length < NonceSize + TagSize)
                throw new CryptoFailure();
            var cipherLength = sealed_.Length - NonceSize - TagSize;
            var plain = new byte[cipherLength];
            using var aes = new AesGcm(personalKey, TagSize);
            aes.Decrypt(sealed_.AsSpan(0, NonceSize),
                sealed_.AsSpan(NonceSize, cipherLength),
                sealed_.AsSpan(NonceSize + cipherLength), plain, Context(spaceId));
            if (plain.Length != 32)
                throw new CryptoFailure();
            return plain;
        }
        catch (Exception e) when (e is System.Security.Cryptography.CryptographicException or FormatException)
        {
            // Decode and authentication errors all become one CryptoFailure, which
            // Backoff.IsTransient never retries.
            throw new CryptoFailure();
        }
    }

    /// <summary>
    /// Seal and Open must build byte-identical additional data. Any change to this string leaves
    /// every existing sealed key unopenable.
    /// </summary>
    private static byte[] Context(Guid id) =>
        Encoding.UTF8.GetBytes($"belratix.v1|workspace-key|{id.ToString().ToLowerInvariant()}");
}
