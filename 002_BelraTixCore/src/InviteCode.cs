using System.Security.Cryptography;
using System.Text;

namespace BelraTix.Core;

// The six-digit code that arrives with a fresh instance (ide.md): the whole connection inside six
// digits. Split so the relay only ever sees something it can't read: the SHA-256 of a tagged
// string as a lookup key (never the code itself), and an HKDF-derived AES-GCM key that sealed the
// invite blob.
public static class InviteCode
{
    // Changes when the derivation does.
    private static readonly byte[] Salt = Encoding.UTF8.GetBytes("belratix-invite-code");

    public static string Code(string secret)
    {
        // Eight bytes from the secret under the "code" label; Key uses the same salt with the
        // "key" label.
        var bytes = HKDF.DeriveKey(HashAlgorithmName.SHA256,
            Encoding.UTF8.GetBytes(secret), 8, Salt, Encoding.UTF8.GetBytes("code"));
        ulong value = 0;
        // Big-endian fold: the eight bytes fill all 64 bits, so nothing shifts out.
        foreach (var b in bytes) value = (value << 8) | b;
        // D6 keeps leading zeros, so a remainder of 42 becomes "000042", which Normalized still
        // accepts.
        return (value % 1_000_000).ToString("D6");
    }

    // What the code vocabulary can be: six digits, with tolerance for the writer's own formatting
    // ("123 456") only — never for being right in any other sense. null when it can't be a code at
    // all.
    public static string? Normalized(string text)
    {
        // Only whitespace and hyphens are dropped: "123-456" and "123 456" both give "123456".
        var digits = new string(text.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());
        // An explicit ASCII range, since char.IsDigit would also pass other scripts' digits.
        return digits.Length == 6 && digits.All(c => c is >= '0' and <= '9') ? digits : null;
    }

    /// <summary>
    /// The tagged prefix gives the lookup its own input, apart from the key derivation; the output
    /// is lowercase hex.
    /// </summary>
    public static string Lookup(string code) =>
        Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes($"belratix-invite-code-lookup:{code}")))
            .ToLowerInvariant();

    // The invite, sealed for the code's holder: nonce + ciphertext + tag, base64 — the small text a
    // fresh instance's code turns into.
    public static string Seal(string link, string code)
    {
        var plain = Encoding.UTF8.GetBytes(link);
        // A new random nonce on every call, so sealing twice under one code doesn't reuse a nonce
        // deliberately.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using (var gcm = new AesGcm(Key(code), 16)) gcm.Encrypt(nonce, plain, cipher, tag);
        var blob = new byte[nonce.Length + cipher.Length + tag.Length];
        Buffer.BlockCopy(nonce, 0, blob, 0, nonce.Length);
        Buffer.BlockCopy(cipher, 0, blob, nonce.Length, cipher.Length);
        Buffer.BlockCopy(tag, 0, blob, nonce.Length + cipher.Length, tag.Length);
        return Convert.ToBase64String(blob);
    }

    // The blob back into the invite text. A wrong code fails the GCM check.
    public static string Open(string blob, string code)
    {
        var data = Convert.FromBase64String(blob);
        // 28 is the 12-byte nonce plus the 16-byte tag, so an empty link seals to exactly 28.
        if (data.Length < 28) throw new SyncException("That code's invite couldn't be read.");
        var plain = new byte[data.Length - 28];
        // The offsets mirror Seal's layout. A wrong code or an altered blob makes Decrypt throw
        // instead of returning text.
        using (var gcm = new AesGcm(Key(code), 16))
            gcm.Decrypt(data.AsSpan(0, 12), data.AsSpan(12, plain.Length),
                data.AsSpan(data.Length - 16), plain);
        return Encoding.UTF8.GetString(plain);
    }

    private static byte[] Key(string code) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256,
            Encoding.UTF8.GetBytes(code), 32, Salt, Encoding.UTF8.GetBytes("key"));
}
