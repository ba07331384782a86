/*
 * Checks that deletes, archives and age-based purges travel between a paired phone and PC through
 * a relay started for each test. Each test sends photos from the phone and waits until the PC's
 * engine holds them all. It then acts on one side and polls until the other side reflects the
 * change. The phone learns of the PC's actions by reading its change log through PcDeleted.
 */
namespace BelraTix.Core.Tests;

public class ChangeTests
{
    [Fact]
    public async Task Deletes_travel_both_ways()
    {
        await using var relay = await RelayHost.Start();
        using var pc = new Pc(relay.Url);
        var phone = await Phone.PairWith(pc);
        var (first, second) = (await phone.SendPhoto(Sample.Jpeg(1)), await phone.SendPhoto(Sample.Jpeg(2)));
        await Wait.Until(() => pc.Engine.Photos.Count == 2, "both photos to arrive");
        // The path is read now because once the delete applies, the photo is no longer in Photos
        // to look up.
        var path = pc.Engine.Photos.Single(p => p.Id == first).PhotoPath;

        await phone.Api.Post([new OutgoingChange(first, ChangeKind.Delete)]);
        await Wait.Until(() => pc.Engine.Photos.All(p => p.Id != first), "the phone's delete to apply");
        Assert.False(File.Exists(path));
        Assert.True(pc.Engine.WasDeleted(first));

        pc.Engine.Delete(pc.Engine.Photos.Single(p => p.Id == second));
        // Matching on the PC's device id keeps the phone's own earlier delete of the first photo
        // from counting.
        await Wait.Until(() => PcDeleted(pc, phone, second), "the phone to see the PC's delete");
    }

    [Fact]
    public async Task An_archive_from_the_phone_applies_and_clear_all_keeps_archived_items()
    {
        await using var relay = await RelayHost.Start();
        using var pc = new Pc(relay.Url);
        var phone = await Phone.PairWith(pc);
        var (kept, cleared) = (await phone.SendPhoto(Sample.Jpeg(3)), await phone.SendPhoto(Sample.Jpeg(4)));
        await Wait.Until(() => pc.Engine.Photos.Count == 2, "both photos to arrive");

        await phone.Api.Post([new OutgoingChange(kept, ChangeKind.Archive)]);
        await Wait.Until(() => pc.Engine.Photos.Single(p => p.Id == kept).Archived, "the archive to apply");

        pc.Engine.ClearAll();
        // Clearing all removes only the unarchived photo, so the archived one is left alone.
        Assert.Equal([kept], pc.Engine.Photos.Select(p => p.Id));
        await Wait.Until(() => PcDeleted(pc, phone, cleared), "the phone to see the cleared item deleted");
        // The archived photo must not appear as a PC delete in the phone's log.
        Assert.False(await PcDeleted(pc, phone, kept));
    }

    [Fact]
    public async Task Auto_delete_purges_items_past_the_retention_and_shares_the_delete()
    {
        await using var relay = await RelayHost.Start();
        using var pc = new Pc(relay.Url);
        var phone = await Phone.PairWith(pc);
        var old = Guid.NewGuid();
        var jpeg = Sample.Jpeg(5);
        // This upload is dated ten days back, with both the thumbnail and the full photo sealed
        // for the same id.
        await phone.Api.Upload(old, Envelope.Encode(phone.Cipher.Seal(jpeg, old, PhotoKind.Thumb),
            phone.Cipher.Seal(jpeg, old, PhotoKind.Photo)), DateTimeOffset.UtcNow.AddDays(-10));
        var recent = await phone.SendPhoto(Sample.Jpeg(6));
        await Wait.Until(() => pc.Engine.Photos.Count == 2, "both photos to arrive");

        // Ten days old is within the default 30 days.
        pc.Engine.PurgeExpired();
        Assert.Equal(2, pc.Engine.Photos.Count);

        pc.Engine.ApplyKeepDays(7);
        // A seven-day limit drops the ten-day-old photo and keeps the one just sent.
        Assert.Equal([recent], pc.Engine.Photos.Select(p => p.Id));
        await Wait.Until(() => PcDeleted(pc, phone, old), "the phone to see the purge");
    }

    /// <summary>Whether the phone's log holds a delete of the item sent by the PC.</summary>
    private static async Task<bool> PcDeleted(Pc pc, Phone phone, Guid id) =>
        (await phone.Api.Changes(0)).Any(c =>
            c.PhotoId == id && c.Kind == ChangeKind.Delete && c.DeviceId == pc.Engine.PairedCredentials!.DeviceId);
}
