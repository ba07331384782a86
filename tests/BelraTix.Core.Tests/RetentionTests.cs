namespace BelraTix.Core.Tests;

public class RetentionTests
{
    [Fact]
    public async Task Keep_days_go_up_to_the_account_and_come_back_down_purging_what_is_past_them()
    {
        await using var relay = await RelayHost.Start();
        using var pc = new Pc(relay.Url);
        var phone = await Phone.PairWith(pc, "Pixel");

        // An account with no value takes this PC's own (auto-delete on, 30 days).
        await Wait.Until(async () => (await phone.Api.Account())!.KeepDays == 30, "the PC's keep-days on the account");

        var old = await Send(phone, DateTimeOffset.UtcNow.AddDays(-10), 1);
        var recent = await Send(phone, DateTimeOffset.UtcNow, 2);
        await Wait.Until(() => pc.Engine.Photos.Count == 2, "both photos");

        // Another device of the account shortens it: this PC takes the value and purges at once.
        await phone.Api.SetKeepDays(7);
        await Wait.Until(() => pc.Engine.KeepDays == 7 && pc.Engine.Photos.All(p => p.Id != old), "the account's 7 days");
        Assert.False(pc.Engine.Library.Contains(old));

        // Turning auto-delete off here pushes zero to the account.
        await pc.Spaces.SetAutoDelete(false);
        Assert.Equal(0, (await phone.Api.Account())!.KeepDays);
        Assert.Null(pc.Engine.DaysLeft(pc.Engine.Photos.Single(p => p.Id == recent)));
    }

    static async Task<Guid> Send(Phone phone, DateTimeOffset takenAt, byte seed)
    {
        var id = Guid.NewGuid();
        var jpeg = Sample.Jpeg(seed);
        await phone.Api.Upload(id, Envelope.Encode(phone.Cipher.Seal(jpeg, id, PhotoKind.Thumb), phone.Cipher.Seal(jpeg, id, PhotoKind.Photo)), takenAt);
        return id;
    }
}
