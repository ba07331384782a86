/*
 * Checks adding and removing phones after the first pairing, and unpairing the PC itself, against
 * an in-process relay. Revoking a phone cuts off its token, and unpairing moves the PC to a new
 * space.
 */
namespace BelraTix.Core.Tests;

public class PhoneTests
{
    [Fact]
    public async Task Another_phone_pairs_with_a_fresh_code_is_listed_and_can_be_removed()
    {
        await using var relay = await RelayHost.Start();
        using var pc = new Pc(relay.Url);
        await Phone.PairWith(pc, "Pixel");
        var used = pc.Engine.PairingCode;

        await pc.Engine.PrepareAdditionalPairing();
        // The wait compares against the code already used, since the new code may appear after the
        // call returns.
        await Wait.Until(() => pc.Engine.PairingCode != used, "a fresh code");
        var second = await Phone.Pair(pc.Engine.PairingCode!, "iPhone");
        // The second phone appears only after the list is fetched again.
        await pc.Engine.RefreshPhones();
        Assert.Equal(["iPhone", "Pixel"], pc.Engine.Phones.Select(p => p.Name).Order());

        await pc.Engine.Revoke(pc.Engine.Phones.Single(p => p.Name == "iPhone"));
        Assert.Equal(["Pixel"], pc.Engine.Phones.Select(p => p.Name));
        // The revoked phone's token is refused with 401.
        var refused = await Assert.ThrowsAsync<HttpFailure>(() => second.Api.Devices());
        Assert.Equal(401, refused.Status);

        // A fresh code the relay never took is not shown.
        var shown = pc.Engine.PairingCode;
        await relay.DisposeAsync();
        // With the relay stopped, the new code cannot be registered, so the earlier code stays
        // shown.
        await pc.Engine.PrepareAdditionalPairing();
        Assert.Equal(shown, pc.Engine.PairingCode);
    }

    [Fact]
    public async Task Unpairing_leaves_the_space_and_shows_a_new_code()
    {
        await using var relay = await RelayHost.Start();
        using var pc = new Pc(relay.Url);
        var phone = await Phone.PairWith(pc);
        var space = pc.Engine.SpaceId;

        pc.Engine.Unpair();
        // Unpair is not awaited, so this polls for the new code.
        await Wait.Until(() => pc.Engine.Phase == Phase.Pairing && pc.Engine.PairingCode is not null, "a new code");
        Assert.Empty(pc.Engine.Phones);
        // The new code names a different space from the one the phone is in.
        Assert.NotEqual(space, PairingPayload.Parse(pc.Engine.PairingCode!).SpaceId);
        // This polls the relay from the phone until no device with the Mac role is left; the PC is
        // listed under that role.
        await Wait.Until(async () => (await phone.Api.Devices()).All(d => d.Role != DeviceRole.Mac),
            "the PC to leave the phone's space");
    }
}
