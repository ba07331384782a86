/*
 * Checks first pairing: after StartAll, an unpaired engine waits in Phase.Pairing with a code.
 * Once a phone claims the space with that code, the engine reaches Ready and lists the phone under
 * the Phone role.
 */
namespace BelraTix.Core.Tests;

public class PairingTests
{
    [Fact]
    public async Task A_phone_pairs_by_the_code_and_is_listed()
    {
        await using var relay = await RelayHost.Start();
        using var pc = new Pc(relay.Url);
        await pc.Spaces.StartAll();
        Assert.Equal(Phase.Pairing, pc.Engine.Phase);
        Assert.NotNull(pc.Engine.PairingCode);

        await Phone.Pair(pc.Engine.PairingCode!, "Pixel");

        await Wait.Until(() => pc.Engine.Phase == Phase.Ready, "the engine to see the phone");
        Assert.Contains(pc.Engine.Phones, d => d.Name == "Pixel" && d.Role == DeviceRole.Phone);
    }
}
