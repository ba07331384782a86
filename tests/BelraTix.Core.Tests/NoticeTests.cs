/*
 * Checks how arrival notices are grouped and worded. NoticeGrouper gives each arrival a group per
 * space and sender. NoticeBurst collects arrivals per space until Take turns them into one banner
 * and clears them; a further Take with nothing new returns null. The second test gives both
 * classes a clock read from a local variable, so it can move past NoticeGrouper.Window without
 * waiting.
 */
namespace BelraTix.Core.Tests;

public class NoticeTests
{
    [Fact]
    public async Task Arrivals_from_the_phone_make_one_notice_naming_it_and_what_came()
    {
        await using var relay = await RelayHost.Start();
        using var pc = new Pc(relay.Url);
        var phone = await Phone.PairWith(pc, "Pixel");

        // As App.OnItemReceived joins them: one grouper and one burst, the personal space under "personal".
        var notices = new NoticeGrouper();
        var bursts = new NoticeBurst();
        var told = 0;
        var last = Guid.Empty;
        // The handler may run off the test's thread, so its work and counters are kept under a
        // lock on notices. When notify is false, the arrival is not announced.
        pc.Engine.ItemReceived += (item, from, notify) =>
        {
            if (!notify) return;
            lock (notices)
            {
                // The sender's name is looked up by device id, giving "Pixel".
                var sender = pc.Engine.Devices.Single(d => d.Id == from).Name;
                var group = notices.Add("personal", sender, ReceivedNotice.KindOf(item), item.Id);
                bursts.Add("personal", group, ReceivedNotice.KindOf(item), item.Id);
                last = item.Id;
                told++;
            }
        };
        await phone.SendPhoto(Sample.Jpeg(1));
        await phone.SendPhoto(Sample.Jpeg(2));
        await phone.SendFile("Groceries.txt", "milk"u8.ToArray());
        // Volatile.Read lets this poll see increments made under the lock on another thread.
        await Wait.Until(() => Volatile.Read(ref told) == 3, "three arrivals to tell of");

        lock (notices)
        {
            var banner = bursts.Take("personal", ReceivedNotice.PersonalSpace, spanish: false)!;
            Assert.Equal("Pixel sent 3 items on Personal", banner.Body);
            Assert.True(banner.OneSender);
            Assert.Equal(3, banner.Count);
            Assert.Equal(last, banner.Latest);
            // The previous Take cleared the burst, so nothing is left to announce.
            Assert.Null(bursts.Take("personal", ReceivedNotice.PersonalSpace, false));
        }
    }

    [Fact]
    public void Notices_are_kept_per_space_summed_over_senders_and_grouped_within_the_window()
    {
        var now = DateTimeOffset.UtcNow;
        // Both classes read now through the closure, so changing the variable moves their clock.
        var notices = new NoticeGrouper(() => now);
        var bursts = new NoticeBurst(() => now);
        void Arrive(string space, string sender, NoticeKind kind)
        {
            var item = Guid.NewGuid();
            bursts.Add(space, notices.Add(space, sender, kind, item), kind, item);
        }

        Arrive("family", "Ana", NoticeKind.Photo);
        Arrive("family", "Luis", NoticeKind.Photo);
        Arrive("work", "Ana", NoticeKind.Video);
        var family = bursts.Take("family", "Family", spanish: false)!;
        // Two senders in one space give "2 people". Ana's video is in the separate work space and
        // is counted there.
        Assert.Equal("2 people sent 2 Photos on Family", family.Body);
        Assert.False(family.OneSender);
        Assert.Equal("Ana sent a Video on Work", bursts.Take("work", "Work", false)!.Body);

        // Within the window a sender's next arrival joins their group and the notice counts both;
        // after it a new group starts.
        Arrive("family", "Ana", NoticeKind.Photo);
        // The earlier family banner was taken, but Ana's group is still within the window. Her new
        // photo joins it, so the notice counts 2.
        Assert.Equal("Ana sent 2 Photos on Family", bursts.Take("family", "Family", false)!.Body);
        // Moving one second past the window makes Ana's next arrival start a new group, so only
        // the file is counted. It is worded in Spanish here.
        now += NoticeGrouper.Window + TimeSpan.FromSeconds(1);
        Arrive("family", "Ana", NoticeKind.File);
        Assert.Equal("Ana envió un archivo en Familia", bursts.Take("family", "Familia", spanish: true)!.Body);
    }
}
