using System.Net;
using System.Net.Sockets;

namespace BelraTix.Core.Tests;

public class LocalNetworkTests
{
    // The phone's side of the LAN hand-over: one request, then the receiver's whole answer.
    static async Task<byte[]> HandOver(int port, Guid id, byte[] envelope)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        var stream = client.GetStream();
        await stream.WriteAsync(LocalLink.Request(id, envelope));
        var answer = new MemoryStream();
        await stream.CopyToAsync(answer);
        return answer.ToArray();
    }

    [Fact]
    public async Task A_photo_handed_over_the_LAN_is_acknowledged_kept_and_forwarded_to_the_relay()
    {
        await using var relay = await RelayHost.Start();
        using var pc = new Pc(relay.Url);
        await pc.Spaces.StartAll();
        var key = PairingPayload.Parse(pc.Engine.PairingCode!).Key;
        var phone = await Phone.PairWith(pc, "Pixel");

        // Joined as LocalNetwork joins it.
        using var receiver = LocalReceiver.Start(loopbackOnly: true);
        receiver.Handler = pc.Engine.ReceiveLocal;
        receiver.Acknowledgment = pc.Engine.LocalAcknowledgment;

        // An envelope sealed under another key is refused with one zero byte and kept nowhere.
        var stranger = new PhotoCipher(PhotoCipher.GenerateKey());
        var bad = Guid.NewGuid();
        var refused = await HandOver(receiver.Port, bad, Envelope.Encode(
            stranger.Seal(Sample.Jpeg(1), bad, PhotoKind.Thumb), stranger.Seal(Sample.Jpeg(1), bad, PhotoKind.Photo)));
        Assert.Equal(new byte[1], refused);
        Assert.False(pc.Engine.Library.Contains(bad));

        var jpeg = Sample.Jpeg(7);
        var id = Guid.NewGuid();
        var envelope = Envelope.Encode(phone.Cipher.Seal(jpeg, id, PhotoKind.Thumb), phone.Cipher.Seal(jpeg, id, PhotoKind.Photo));
        var ack = await HandOver(receiver.Port, id, envelope);

        Assert.Equal(LocalLink.Ack(key, id), ack);
        var kept = Assert.Single(pc.Engine.Photos, p => p.Id == id);
        Assert.True(File.Exists(kept.PhotoPath));

        // Sent on to the relay: the phone's copy of the change log holds it, and it opens there.
        await Wait.Until(() => pc.Engine.UploadCount == 0, "the upload");
        var changes = await phone.Api.Changes(0);
        Assert.Contains(changes, c => c.PhotoId == id && c.Kind == ChangeKind.Add && c.DeviceId != phone.DeviceId);
        Assert.Equal(jpeg, phone.Cipher.Open(await phone.Api.Photo(id), id, PhotoKind.Photo));
    }
}
