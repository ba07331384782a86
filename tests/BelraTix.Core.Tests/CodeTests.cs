/*
 * Checks that the codes and links shared between devices survive being turned into text and read
 * back, and that each kind of code is kept apart from the others. The kinds are pairing codes,
 * workspace device codes, invite links, six-digit short invites and launch arguments. Each case
 * builds a value and renders it with Code(), Link, ShareText or LinkFor. It then parses the text,
 * as it might arrive, and compares the fields. One Key made by PhotoCipher.GenerateKey is shared
 * by every case in the class.
 */
namespace BelraTix.Core.Tests;

public class CodeTests
{
    static readonly Uri Server = new("https://relay.example");
    static readonly byte[] Key = PhotoCipher.GenerateKey();

    [Fact]
    public void A_pairing_code_and_a_device_code_read_back_and_are_told_apart()
    {
        var pairing = new PairingPayload(Server, Guid.NewGuid(), PairingPayload.RandomSecret(), Key);
        var back = PairingPayload.Parse(pairing.Code());
        // Key is left out of the tuple because a byte array inside a tuple compares by reference.
        // The next line compares it on its own, element by element.
        Assert.Equal((pairing.Server, pairing.SpaceId, pairing.Secret), (back.Server, back.SpaceId, back.Secret));
        Assert.Equal(Key, back.Key);
        // Rendering the parsed payload again gives the same text, so reading a code back loses
        // nothing.
        Assert.Equal(pairing.Code(), back.Code());
        // A pairing code is not taken for a device code, and TryParse signals this with null
        // instead of throwing.
        Assert.Null(WorkspaceDeviceCode.TryParse(pairing.Code()));
        // A short key or plain http to another host is refused with the one message.
        Assert.Throws<SyncException>(() => PairingPayload.Parse((pairing with { Key = new byte[16] }).Code()));
        // `with` copies the record with only the server replaced. Here the host stays the same and
        // only the scheme drops to http.
        Assert.Throws<SyncException>(() => PairingPayload.Parse((pairing with { Server = new Uri("http://relay.example") }).Code()));

        // The name has accented and emoji characters, which must come through encoding and parsing
        // unchanged.
        var device = new WorkspaceDeviceCode(Server, Guid.NewGuid(), PairingPayload.RandomSecret(), Key, "Família 🏖");
        var read = WorkspaceDeviceCode.TryParse(device.Code())!;
        Assert.Equal((device.Server, device.SpaceId, device.Secret, device.Name), (read.Server, read.SpaceId, read.Secret, read.Name));
        Assert.Equal(Key, read.Key);
    }

    [Fact]
    public void Invite_links_and_six_digit_codes_read_back_however_they_arrive()
    {
        var invite = new WorkspaceInvite(Server, Guid.NewGuid(), PairingPayload.RandomSecret(), Key, "Família 🏖");
        var encoded = invite.Link[(invite.Link.IndexOf('#') + 1)..];
        // Pasted, forwarded with percent-encoding, or launched as belratix://join with --link.
        foreach (var text in new[] { $"  {invite.Link}\n", invite.Link.Replace("#" + encoded[0], $"#%{(int)encoded[0]:X2}"),
                     LaunchArguments.Parse(["--link", "belratix://join?d=" + encoded]).Link! })
        {
            // The second form swaps the first payload character for %XX, its code in two-digit
            // uppercase hex. For example, 'A' (65) becomes %41. Matches must accept all three
            // forms, including the one with surrounding spaces and a newline.
            Assert.True(WorkspaceInvite.Matches(text));
            var back = WorkspaceInvite.Parse(text);
            Assert.Equal((invite.Server, invite.SpaceId, invite.Secret, invite.Name), (back.Server, back.SpaceId, back.Secret, back.Name));
            Assert.Equal(Key, back.Key);
        }
        // Cutting the last four characters corrupts the payload, and Parse throws instead of
        // returning a partial invite.
        Assert.Throws<SyncException>(() => WorkspaceInvite.Parse(invite.Link[..^4]));

        // The six-digit code in shared text, with the server it names; the site stands for the
        // default server, as does a belratix link the OS passes at launch.
        var local = new Uri("http://127.0.0.1:5080");
        // ShareText writes the code as "#123456". Splitting it into "#123 456" checks that
        // TryParse still joins the digits.
        var shared = ShortInvite.TryParse(ShortInvite.ShareText("Family", "123456", local).Replace("#123456", "#123 456"))!;
        // Uri.ToString adds a trailing slash to a bare authority, so the expected server text ends
        // in "/".
        Assert.Equal(("123456", "http://127.0.0.1:5080/"), (shared.Code, shared.Server.ToString()));
        Assert.Equal(ShortInvite.DefaultServer, ShortInvite.TryParse(ShortInvite.LinkFor(ShortInvite.DefaultServer, "654321"))!.Server);
        var launch = LaunchArguments.Parse(["belratix://join#741852"]);
        Assert.True(launch.IsLinkLaunch);
        Assert.Equal(new ShortInvite("741852", ShortInvite.DefaultServer), launch.ShortInvite);
        // Seven digits are not a six-digit code, so TryParse returns null.
        Assert.Null(ShortInvite.TryParse("https://relay.example/join#1234567"));

        // The --portable flag in the middle does not end the --send list, so b.pdf is still sent.
        var send = LaunchArguments.Parse(["--send", "a.jpg", "--portable", "b.pdf"]);
        Assert.Equal(["a.jpg", "b.pdf"], send.Send);
        Assert.True(send.Has("--portable") && !send.IsLinkLaunch);
        // Without --send, bare file arguments are collected into Send as well.
        Assert.Equal(["c.png", "d.mov"], LaunchArguments.Parse(["c.png", "--portable", "d.mov"]).Send);
    }
}
