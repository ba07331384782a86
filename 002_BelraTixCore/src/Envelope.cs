using System.Buffers.Binary;

namespace BelraTix.Core;

/// <summary>
/// What a share actually carries: a preview and a photo in one sealed box. Every UI seals
/// and opens it through here, so both sides agree byte for byte.
/// </summary>
public static class Envelope
{
    public static byte[] Encode(byte[] thumb, byte[] photo)
    {
        var box = new byte[4 + thumb.Length + photo.Length];
        // A four-byte big-endian preview length prefixes the box. A 10-byte preview and 90-byte
        // photo give 104 bytes.
        BinaryPrimitives.WriteUInt32BigEndian(box, (uint)thumb.Length);
        thumb.CopyTo(box, 4);
        photo.CopyTo(box, 4 + thumb.Length);
        return box;
    }

    public static (byte[] Thumb, byte[] Full) Decode(byte[] data)
    {
        // Decoding requires a non-empty preview and at least one byte left for the photo.
        if (data.Length <= 4) throw new SyncException("Malformed photo.");
        var thumbLength = (int)BinaryPrimitives.ReadUInt32BigEndian(data);
        if (thumbLength <= 0 || 4 + thumbLength >= data.Length) throw new SyncException("Malformed photo.");
        return (data[4..(4 + thumbLength)], data[(4 + thumbLength)..]);
    }
}
