using System.Buffers.Binary;
using System.Text;
using System.Security.Cryptography;

namespace BelraTix.Core;

/// <summary>
/// The format that goes between two copies of the app on the same network, so an item reaches the other device
/// without the internet. A device announces itself under <see cref="ServiceType"/> with a name derived from the
/// space's id; the sender connects over TCP, sends a header and the item's encrypted envelope, and the receiver
/// answers with an acknowledgement authenticated with the space's key.
/// </summary>
public static class LocalLink
{
    /// <summary>The DNS-SD service type the apps announce on the local network.</summary>
    public const string ServiceType = "_belratix._tcp";

    /// <summary>
    /// Same space id gives the same name on every device. The first 8 hash bytes become 16 hex
    /// characters, so the id itself isn't announced.
    /// </summary>
    public static string ServiceName(Guid spaceId) =>
        "belratix-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("belratix.local|" + spaceId.ToString().ToLowerInvariant())), 0, 8).ToLowerInvariant();

    /// <summary><c>SSY1</c>, then the item's id in 16 big-endian bytes, then the envelope's size in 4 big-endian bytes.</summary>
    private static readonly byte[] Magic = "SSY1"u8.ToArray();

    /// <summary>
    /// 4 magic + 16 id + 4 length = 24 bytes.
    /// </summary>
    public const int HeaderSize = 24;
    /// <summary>
    /// 41,943,040 = 40 × 1024 × 1024 bytes; ParseHeader rejects anything larger.
    /// </summary>
    public const int MaxEnvelope = 41_943_040;

    // After a transfer the receiver answers with SavedMarker followed by a 32-byte HMAC of the item's id,
    // under a key derived from the space key.
    public const byte SavedMarker = 0x02;
    /// <summary>
    /// 1 marker byte + 32-byte HMAC-SHA256 tag.
    /// </summary>
    public const int AckSize = 33;

    /// <summary>
    /// A separate key derived per purpose, so the space key isn't used directly for
    /// acknowledgements.
    /// </summary>
    public static byte[] AckKey(byte[] spaceKey) => HMACSHA256.HashData(spaceKey, "belratix.v1|lan-ack-key"u8);

    /// <summary>
    /// Both sides must format the id identically (lowercase "D") or the tags won't match.
    /// </summary>
    public static byte[] AckTag(byte[] spaceKey, Guid id) =>
        HMACSHA256.HashData(AckKey(spaceKey), Encoding.UTF8.GetBytes("belratix.v1|lan-ack|" + id.ToString("D").ToLowerInvariant()));

    public static byte[] Ack(byte[] spaceKey, Guid id)
    {
        var ack = new byte[AckSize];
        ack[0] = SavedMarker;
        AckTag(spaceKey, id).CopyTo(ack, 1);
        return ack;
    }

    public static byte[] Request(Guid id, byte[] envelope)
    {
        var packet = new byte[HeaderSize + envelope.Length];
        Magic.CopyTo(packet, 0);
        // Big-endian, matching ParseHeader; the 16-byte span always fits.
        id.TryWriteBytes(packet.AsSpan(4, 16), bigEndian: true, out _);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(20, 4), (uint)envelope.Length);
        envelope.CopyTo(packet, HeaderSize);
        return packet;
    }

    // Null for a header that isn't this format or announces an envelope that is too small or too large.
    public static (Guid Id, int Length)? ParseHeader(ReadOnlySpan<byte> header)
    {
        // Exactly 24 bytes, starting with the magic.
        if (header.Length != HeaderSize || !header[..4].SequenceEqual(Magic))
        {
            return null;
        }
        var id = new Guid(header.Slice(4, 16), bigEndian: true);
        var length = BinaryPrimitives.ReadUInt32BigEndian(header.Slice(20, 4));
        // Lengths 0 to 4 are refused. Since MaxEnvelope is below int.MaxValue, the cast to int
        // cannot overflow.
        return length is <= 4 or > MaxEnvelope ? null : ((Guid, int))(id, (int)length);
    }
}
