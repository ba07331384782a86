/*
 * Exercises how a paired PC's SyncEngine handles failures against an in-process relay. The four
 * cases are an item it cannot decrypt, a change whose save fails, its own device being revoked,
 * and a relay that is gone when it starts. Each test pairs a Phone with a fresh Pc and causes the
 * failure from the phone, the file system or the relay's lifetime. It then polls engine state
 * through Wait.Until, which gives up after 20 seconds by default. The set-aside list is read from
 * retry-later.json in the data folder, so the checks concern what was saved to disk.
 */
namespace BelraTix.Core.Tests;

public class ErrorTests
{
    [Fact]
    public async Task An_item_that_wont_open_is_skipped_and_the_rest_arrive()
    {
        await using var relay = await RelayHost.Start();
        using var pc = new Pc(relay.Url);
        var phone = await Phone.PairWith(pc);
        // Sealed with a key this PC doesn't hold.
        var stranger = new PhotoCipher(PhotoCipher.GenerateKey());
        var bad = Guid.NewGuid();
        var jpeg = Sample.Jpeg(8);
        // The phone's own device token is used, so the relay accepts the upload; only opening it
        // on the PC fails.
        await phone.Api.Upload(bad, Envelope.Encode(stranger.Seal(jpeg, bad, PhotoKind.Thumb),
            stranger.Seal(jpeg, bad, PhotoKind.Photo)), DateTimeOffset.UtcNow);
        // This photo is sent after the bad item, so waiting for it shows that the bad item did not
        // block the ones after it.
        var good = await phone.SendPhoto(Sample.Jpeg(9));

        await Wait.Until(() => pc.Engine.Photos.Any(p => p.Id == good), "the good photo to arrive");
        Assert.DoesNotContain(pc.Engine.Photos, p => p.Id == bad);
        Assert.False(pc.Engine.Library.Contains(bad));
        // The unreadable item is not put in retry-later.json either: it is skipped for good, not
        // kept to retry.
        Assert.DoesNotContain(bad.ToString(), SetAside(pc));
    }

    [Fact]
    public async Task A_change_that_fails_to_apply_is_set_aside_and_applied_later()
    {
        await using var relay = await RelayHost.Start();
        using var pc = new Pc(relay.Url);
        var phone = await Phone.PairWith(pc);
        await Wait.Until(() => pc.Engine.IsOnline, "the PC to connect");
        // A file where the library's photo folder goes makes saving fail.
        var folder = Path.Combine(pc.Engine.Library.PhotosDirectory, "Photos");
        // Any existing folder is removed first, because File.WriteAllText on a path that is a
        // directory throws.
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        File.WriteAllText(folder, "in the way");

        var id = await phone.SendPhoto(Sample.Jpeg(10));
        await Wait.Until(() => SetAside(pc).Contains(id.ToString()), "the change to be set aside");
        // ChangeSeq reaching 1 shows the catch-up position moved past the failed change instead of
        // stalling on it.
        await Wait.Until(() => pc.Engine.Settings.ChangeSeq == 1, "the catch-up to go past it");
        Assert.Empty(pc.Engine.Photos);

        // With the blocking file gone, the retry of the set-aside change can save the photo.
        File.Delete(folder);
        // Coming back online (as after sleep) tries what was set aside again.
        pc.Engine.Reconnect();
        await Wait.Until(() => pc.Engine.Photos.Any(p => p.Id == id), "the photo on the retry");
        await Wait.Until(() => !SetAside(pc).Contains(id.ToString()), "the retry to be done");
    }

    [Fact]
    public async Task A_PC_removed_by_the_phone_stops_syncing_and_says_so()
    {
        await using var relay = await RelayHost.Start();
        using var pc = new Pc(relay.Url);
        var phone = await Phone.PairWith(pc);
        await Wait.Until(() => pc.Engine.IsOnline, "the PC to connect");

        // The device id comes from the credentials the PC saved when it paired.
        await phone.Api.RevokeDevice(pc.Engine.PairedCredentials!.DeviceId);
        await Wait.Until(() => pc.Engine.ErrorMessage is not null, "the PC to notice");
        Assert.Equal("This computer was unpaired from the server.", pc.Engine.ErrorMessage);
        Assert.False(pc.Engine.IsOnline);
    }

    [Fact]
    public async Task A_PC_that_cant_reach_the_relay_from_its_start_shows_offline_after_the_grace()
    {
        // There are no using declarations here: the first PC and the relay are disposed by hand
        // before the second PC starts, so the relay is down for that PC's whole run.
        var relay = await RelayHost.Start();
        var pc = new Pc(relay.Url);
        await Phone.PairWith(pc);
        pc.Dispose();
        await relay.DisposeAsync();

        // relay.Url still names the stopped port, so nothing answers there; pc.Data is only a path
        // and stays usable after Dispose.
        using var again = new Pc(relay.Url, data: pc.Data);
        await again.Spaces.StartAll();
        // Ready comes from the pairing saved in the data folder, without the relay answering.
        Assert.Equal(Phase.Ready, again.Engine.Phase);
        // LooksOnline stays true through a grace period and only then turns false, so this is
        // polled rather than checked once.
        await Wait.Until(() => !again.Engine.LooksOnline, "the PC to show offline");
        Assert.False(again.Engine.IsOnline);
    }

    /// <summary>What the engine keeps set aside for later, as saved.</summary>
    private static string SetAside(Pc pc)
    {
        var path = Path.Combine(pc.Data, "retry-later.json");
        // An empty string when the file does not exist makes the Contains checks false instead of
        // throwing.
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }
}
