/*
 * Checks receiving from a phone. A photo and a file sent through the relay must land in the
 * library in the right form, and a PC that was off must catch up on a backlog longer than one page
 * of changes. Arrivals are watched through both the PhotoArrived and ItemReceived events. The
 * results go into concurrent bags because the handlers may fire on other threads.
 */
using System.Collections.Concurrent;
using System.Globalization;
using ImageMagick;

namespace BelraTix.Core.Tests;

public class ReceiveTests
{
    [Fact]
    public async Task A_photo_and_a_file_from_the_phone_land_in_the_library()
    {
        await using var relay = await RelayHost.Start();
        using var pc = new Pc(relay.Url);
        var phone = await Phone.PairWith(pc);
        var arrived = new ConcurrentBag<Guid>();
        var received = new ConcurrentBag<(Guid Id, Guid? Sender)>();
        pc.Engine.PhotoArrived += (item, _, _) => arrived.Add(item.Id);
        pc.Engine.ItemReceived += (item, sender, _) => received.Add((item.Id, sender));

        // Phones send what the camera made; the library keeps photos as JPEGs. The time it was taken
        // goes out in one form whatever the sender's calendar.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        // A second is taken off so the engine's stamp can fall inside the range checked below.
        var sentAt = DateTimeOffset.UtcNow.AddSeconds(-1);
        // The phone sends a PNG, so the library has to convert it to JPEG.
        using var picture = new MagickImage(new MagickColor(10, 200, 30), 40, 30) { Format = MagickFormat.Png };
        var photoId = await phone.SendPhoto(picture.ToByteArray());
        var pdf = "%PDF-1.4 report"u8.ToArray();
        var fileId = await phone.SendFile("Report.pdf", pdf);

        await Wait.Until(() => received.Count == 2, "both items to arrive");
        var photo = pc.Engine.Photos.Single(p => p.Id == photoId);
        var file = pc.Engine.Photos.Single(p => p.Id == fileId);
        using (var saved = new MagickImage(photo.PhotoPath))
        {
            Assert.Equal(MagickFormat.Jpeg, saved.Format);
            // The pixel size survives the conversion; Width and Height are unsigned, hence 40u and
            // 30u.
            Assert.Equal((40u, 30u), (saved.Width, saved.Height));
        }
        // The Thai culture set above is still in force when the time is read back here.
        Assert.InRange(photo.CreatedAt, sentAt, DateTimeOffset.UtcNow);
        Assert.True(file.IsFile);
        Assert.Equal("Report.pdf", file.DisplayName);
        Assert.Equal(pdf, File.ReadAllBytes(file.PhotoPath));
        // Both items raised PhotoArrived, the file too; ordering makes the check independent of
        // arrival order.
        Assert.Equal(new[] { photoId, fileId }.Order(), arrived.Order());
        Assert.All(received, r => Assert.Equal(phone.DeviceId, r.Sender));
    }

    [Fact]
    public async Task A_restarted_PC_catches_up_on_every_page_it_missed()
    {
        await using var relay = await RelayHost.Start();
        var pc = new Pc(relay.Url);
        var phone = await Phone.PairWith(pc);
        await Wait.Until(() => pc.Engine.IsOnline, "the PC to connect");
        // Dispose shuts down the engines, but the relay stays up to take the phone's changes.
        pc.Dispose();

        // While the PC is off, the phone archives more than a page of items, then sends a photo.
        await phone.Api.Post([.. Enumerable.Range(0, 250).Select(_ => new OutgoingChange(Guid.NewGuid(), ChangeKind.Archive))]);
        var id = await phone.SendPhoto(Sample.Jpeg(11));

        using var again = new Pc(relay.Url, data: pc.Data);
        await again.Spaces.StartAll();
        // Ready comes from the pairing saved in the reused data folder.
        Assert.Equal(Phase.Ready, again.Engine.Phase);
        await Wait.Until(() => again.Engine.Photos.Any(p => p.Id == id), "the photo after the backlog");
    }
}
