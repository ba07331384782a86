/*
 * Tests workspace creation, joining, membership, deletes and account linking across several Pc
 * instances sharing one test relay. Each test starts its PCs with StartAll and then drives them
 * through Spaces. Changes travel asynchronously through the relay, so after every action the test
 * polls with Wait.Until until the other engines reflect it. The helpers chain together: Started
 * builds a running PC, Create and JoinByCode return the Current engine once Online, and Shared
 * builds a two-member workspace. Stored reads the persisted workspaces.json, so checks see what
 * was saved to disk and not only the in-memory list.
 */
namespace BelraTix.Core.Tests;

// Workspaces through Spaces as App creates it: two or more PCs over their own data folders, one relay.
public class WorkspaceTests
{
    /// <summary>
    /// Appends the first eight characters of a new GUID, so name checks, rename waits and notice
    /// texts can tell each workspace apart.
    /// </summary>
    static string Unique(string name) => $"{name} {Guid.NewGuid().ToString()[..8]}";

    static async Task<Pc> Started(RelayHost relay, string device)
    {
        var pc = new Pc(relay.Url, device);
        await pc.Spaces.StartAll();
        return pc;
    }

    /// <summary>The engine once its live stream is up, as the panel shows it online.</summary>
    static async Task<SyncEngine> Online(SyncEngine engine)
    {
        await Wait.Until(() => engine.IsOnline, $"{engine.Name} to be online");
        return engine;
    }

    /// <summary>
    /// Relies on Create making the new workspace Current, then waits until its live stream is up.
    /// </summary>
    static async Task<SyncEngine> Create(Pc pc, string name, string member)
    {
        await pc.Spaces.Create(name, member);
        return await Online(pc.Spaces.Current);
    }

    /// <summary>Joins through a six-digit code, as the panel does with a typed code.</summary>
    static async Task<SyncEngine> JoinByCode(Pc pc, string code, string member)
    {
        await pc.Spaces.Join(await pc.Spaces.InviteFromCode(code), member);
        return await Online(pc.Spaces.Current);
    }

    /// <summary>
    /// Builds a fresh store over the PC's data folder on each call, so the result reflects what is
    /// on disk at that moment.
    /// </summary>
    static List<WorkspaceEntry> Stored(Pc pc) => new FileWorkspaceStore(Path.Combine(pc.Data, "workspaces.json")).Load();

    /// <summary>
    /// The match is order-insensitive but exact: an extra or missing person fails it, and a null
    /// Info gives false.
    /// </summary>
    static bool Sees(SyncEngine engine, params string[] people) =>
        engine.Info?.People.Select(p => p.Name).Order().SequenceEqual(people.Order()) ?? false;

    [Fact]
    public async Task A_workspace_is_created_and_joined_by_link_and_by_code()
    {
        await using var relay = await RelayHost.Start();
        using var ann = await Started(relay, "Ann's PC");
        using var bob = await Started(relay, "Bob's PC");
        using var cy = await Started(relay, "Cy's PC");
        var name = Unique("Team");

        // A freshly created workspace must already be Ready and saved in the creator's store under
        // its SpaceId and name.
        var owned = await Create(ann, name, "Ann");
        Assert.True(owned.IsWorkspace);
        Assert.Equal(name, owned.Name);
        Assert.Equal(Phase.Ready, owned.Phase);
        Assert.Contains(Stored(ann),
            e => e.SpaceId == owned.Workspace!.SpaceId && e.Name == name);
        await Wait.Until(() => owned.Info?.IsOwner == true, "the owner's workspace info");

        // Invite yields both a shareable link and a six-digit code for the same invitation.
        var (link, code) = await ann.Spaces.Invite(owned);
        Assert.Matches("^[0-9]{6}$", code);
        // The link the panel shares is read back as the code on its server, then as the full invite.
        var shortInvite = ShortInvite.TryParse(link)!;
        Assert.Equal(code, shortInvite.Code);
        var invite = await bob.Spaces.InviteFromCode(shortInvite.Code, shortInvite.Server);
        // The full invite's link is parsed back into a WorkspaceInvite before joining, as the
        // panel would do with a pasted link.
        await bob.Spaces.Join(WorkspaceInvite.Parse(invite.Link), "Bob");
        var joined = await Online(bob.Spaces.Current);
        Assert.Equal(owned.Workspace!.SpaceId, joined.Workspace!.SpaceId);
        Assert.Equal(name, joined.Name);
        await Wait.Until(() => Sees(owned, "Ann", "Bob"), "the owner to see Bob");

        // The same code serves a second joiner, so a code is not used up by one join.
        await JoinByCode(cy, code, "Cy");
        await Wait.Until(() => Sees(owned, "Ann", "Bob", "Cy") && Sees(joined, "Ann", "Bob", "Cy"),
            "everyone to see Cy");

        // A PC already in the workspace is turned away before any server call; an unknown code is a 404.
        await Assert.ThrowsAsync<SyncException>(() => bob.Spaces.Join(invite, "Bob"));
        // Picks a code guaranteed to differ from the issued one. If the issued code is "000000",
        // "000001" is used, so the lookup cannot hit the real invite.
        var unknown = code == "000000" ? "000001" : "000000";
        Assert.Equal(404, (await Assert.ThrowsAsync<HttpFailure>(() => cy.Spaces.InviteFromCode(unknown))).Status);
    }

    /// <summary>Ann creates a workspace and Bob joins it by its code.</summary>
    static async Task<(SyncEngine Ann, SyncEngine Bob)> Shared(Pc ann, Pc bob)
    {
        var owned = await Create(ann, Unique("Shared"), "Ann");
        var joined = await JoinByCode(bob, (await ann.Spaces.Invite(owned)).Code, "Bob");
        await Wait.Until(() => Sees(owned, "Ann", "Bob") && Sees(joined, "Ann", "Bob"), "both to see both");
        return (owned, joined);
    }

    [Fact]
    public async Task A_device_code_adds_this_device_to_the_same_member()
    {
        await using var relay = await RelayHost.Start();
        using var ann = await Started(relay, "Ann's PC");
        using var bob = await Started(relay, "Bob's PC");
        using var laptop = await Started(relay, "Laptop");
        var (owned, bobs) = await Shared(ann, bob);

        // Bob's device code is parsed and taken by the laptop, which joins as Bob rather than as a
        // new member.
        await laptop.Spaces.AddThisDevice(WorkspaceDeviceCode.TryParse(await bob.Spaces.DeviceCode(bobs))!);
        var added = laptop.Spaces.Current;
        Assert.Equal(owned.Workspace!.SpaceId, added.Workspace!.SpaceId);
        Assert.Equal("Bob", laptop.Spaces.MemberName);
        // Two devices under Bob and a shared MemberId show the laptop counted as Bob's device, not
        // as a third person.
        await Wait.Until(() => bobs.Info?.Me?.Devices.Count == 2 && added.Info?.MemberId == bobs.Info.MemberId,
            "the laptop to be Bob's second device");

        // A third device for one member is refused.
        var limit = await Assert.ThrowsAsync<HttpFailure>(() => bob.Spaces.DeviceCode(bobs));
        // Both the status and the server's error code are checked, telling this refusal apart from
        // other 409s.
        Assert.Equal((409, "device_limit"), (limit.Status, limit.Code));

        // A PC already in the workspace moves to the member whose code it takes.
        await laptop.Spaces.AddThisDevice(WorkspaceDeviceCode.TryParse(await ann.Spaces.DeviceCode(owned))!);
        Assert.Equal("Ann", laptop.Spaces.MemberName);
        await Wait.Until(() => owned.Info?.Me?.Devices.Count == 2 && added.Info?.MemberId == owned.Info.MemberId,
            "the laptop to be Ann's second device");
        // After the move the laptop's store still holds a single entry, now carrying Ann's member
        // id.
        Assert.Equal(owned.Info!.MemberId, Stored(laptop).Single().MemberId);
    }

    [Fact]
    public async Task Items_cross_with_their_sender_and_only_the_owner_deletes_anothers_for_everyone()
    {
        await using var relay = await RelayHost.Start();
        using var ann = await Started(relay, "Ann's PC");
        using var bob = await Started(relay, "Bob's PC");
        var (owned, bobs) = await Shared(ann, bob);

        // One item from Ann and two from Bob, so each side should end with three.
        await owned.Import([Sample.Jpeg(10)]);
        await bobs.Import([Sample.Jpeg(20), Sample.Jpeg(30)]);
        await Wait.Until(() => owned.Photos.Count == 3 && bobs.Photos.Count == 3, "the items to cross");
        // A non-null Sender marks an item received from another member, and on Bob's side only
        // Ann's item has one.
        var annsItem = bobs.Photos.Single(p => p.Sender is not null);
        Assert.Equal("Ann", bobs.SenderName(annsItem));
        Assert.All(owned.Photos.Where(p => p.Sender is not null), p => Assert.Equal("Bob", owned.SenderName(p)));
        // Items a member sent themself have no Sender, so SenderName is null for them.
        Assert.All(bobs.Photos.Where(p => p.Sender is null), p => Assert.Null(bobs.SenderName(p)));

        // Bob's delete of Ann's item stays on his PC; his own item's goes to everyone, after it.
        var bobsItems = bobs.Photos.Where(p => p.Sender is null).ToList();
        Assert.False(bobs.CanDeleteForEveryone(annsItem));
        bobs.Delete(annsItem);
        bobs.Delete(bobsItems[0]);
        // Bob's own item is waited out on Ann's side, while Ann's item must still be there,
        // because Bob's delete of it stayed local.
        await Wait.Until(() => owned.Photos.All(p => p.Id != bobsItems[0].Id), "Bob's delete to reach Ann");
        Assert.Contains(owned.Photos, p => p.Id == annsItem.Id);

        // The owner's delete of Bob's item goes to everyone.
        var other = owned.Photos.Single(p => p.Id == bobsItems[1].Id);
        // The owner may delete another member's item for everyone, unlike Bob before.
        Assert.True(owned.CanDeleteForEveryone(other));
        owned.Delete(other);
        await Wait.Until(() => bobs.Photos.All(p => p.Id != other.Id), "Ann's delete to reach Bob");

        // A file from another member asks before it opens, whatever its kind.
        await bobs.ImportFiles([("plan.pdf", "%PDF-1.4 plan"u8.ToArray())]);
        await Wait.Until(() => owned.Photos.Any(p => p.IsFile), "Bob's file to reach Ann");
        // The file's kind does not matter: anything from another member needs confirmation before
        // it opens.
        Assert.True(owned.Photos.Single(p => p.IsFile).NeedsOpenConfirmation);
    }

    [Fact]
    public async Task Members_invite_rename_remove_and_leave_and_the_other_side_sees_each()
    {
        await using var relay = await RelayHost.Start();
        using var ann = await Started(relay, "Ann's PC");
        using var bob = await Started(relay, "Bob's PC");
        using var cy = await Started(relay, "Cy's PC");
        var (owned, bobs) = await Shared(ann, bob);
        // Collects notices from both Bob and Cy into one list, so the counts below cover both PCs.
        var notices = new List<string>();
        bob.Spaces.Notice += notices.Add;
        cy.Spaces.Notice += notices.Add;

        // Only the owner says whether members may invite; a member then invites Cy.
        await ann.Spaces.SetMembersCanInvite(owned, false);
        await Wait.Until(() => bobs.Info?.MayInvite == false, "Bob to lose the invite");
        // With member invites off, Bob's invite attempt is refused by the server with 403.
        Assert.Equal(403, (await Assert.ThrowsAsync<HttpFailure>(() => bob.Spaces.Invite(bobs))).Status);
        await ann.Spaces.SetMembersCanInvite(owned, true);
        await Wait.Until(() => bobs.Info?.MayInvite == true, "Bob to get the invite back");
        // Cy joins with a code Bob issued, after the permission came back.
        var code = (await bob.Spaces.Invite(bobs)).Code;
        var cys = await JoinByCode(cy, code, "Cy");
        await Wait.Until(() => Sees(owned, "Ann", "Bob", "Cy"), "Ann to see Cy");

        var renamed = Unique("Renamed");
        await ann.Spaces.Rename(owned, renamed);
        await Wait.Until(() => bobs.Name == renamed && cys.Name == renamed, "the others to see the new name");

        // Cy leaves and the others see it; joined again, Cy gets what was shared before, then is
        // removed and forgets the workspace.
        await owned.Import([Sample.Jpeg(40)]);
        // Cy holds Ann's item before leaving, so the rejoin can show it arriving again.
        await Wait.Until(() => cys.Photos.Count == 1, "Ann's item to reach Cy");
        await cy.Spaces.Leave(cys);
        // Leaving drops the workspace from Cy's list at once, without waiting on the relay.
        Assert.Empty(cy.Spaces.Workspaces);
        await Wait.Until(() => Sees(owned, "Ann", "Bob") && Sees(bobs, "Ann", "Bob"), "Cy to be gone");
        await Task.Delay(500);    // a while later
        // The same code still works after Cy left, and the rejoin brings back the item shared
        // earlier.
        cys = await JoinByCode(cy, code, "Cy");
        await Wait.Until(() => Sees(owned, "Ann", "Bob", "Cy"), "Cy to be back");
        await Wait.Until(() => cys.Photos.Count == 1, "Ann's item to reach Cy again");
        await ann.Spaces.Remove(owned.Info!.People.Single(p => p.Name == "Cy"), owned);
        // Removal is seen on Cy's side both on disk and in memory.
        await Wait.Until(() => Stored(cy).Count == 0 && cy.Spaces.Workspaces.Count == 0, "Cy to forget the workspace");
        // Only one notice so far: Cy's own leave raised none, and the removal raised this one.
        Assert.Equal([$"You're no longer in {renamed}."], notices);
        // Cy falls back to the personal space as Current.
        Assert.Equal(cy.Spaces.Personal, cy.Spaces.Current);

        // The owner leaving ends the workspace for everyone.
        await ann.Spaces.Leave(owned);
        await Wait.Until(() => Stored(bob).Count == 0 && bob.Spaces.Workspaces.Count == 0, "Bob to lose the workspace");
        // The owner leaving adds one more notice, for Bob, making two.
        Assert.Equal(2, notices.Count);
    }

    [Fact]
    public async Task The_account_links_workspaces_and_brings_them_name_and_keep_days_to_its_other_installation()
    {
        await using var relay = await RelayHost.Start();
        using var ann = await Started(relay, "Ann's PC");
        // Pairing the personal space with a phone gives Ann's PC an account, which workspaces can
        // then link to.
        await Phone.Pair(ann.Engine.PairingCode!);
        await Wait.Until(() => ann.Spaces.HasAccount, "the personal space to be paired");
        using var zed = await Started(relay, "Zed's PC");

        // Ann's workspaces, one created and one joined, are linked to the account.
        var created = Unique("Created");
        await ann.Spaces.Create(created, "Ann");
        var zeds = await Create(zed, Unique("Zed's"), "Zed");
        // Ann joins under the member name "Someone", yet later Zed is expected to list her as Ann,
        // so the account name takes over.
        await JoinByCode(ann, (await zed.Spaces.Invite(zeds)).Code, "Someone");
        // Both the created and the joined workspace are marked AccountLinked in Ann's store.
        Assert.Equal(2, Stored(ann).Count(e => e.AccountLinked));
        Assert.Equal("Ann", ann.Spaces.AccountName);

        // A second installation holding the same personal pairing joins both by itself.
        var data = Directory.CreateTempSubdirectory("belratix-pc-").FullName;
        File.Copy(Path.Combine(ann.Data, "pairing.json"), Path.Combine(data, "pairing.json"));
        using var other = new Pc(relay.Url, "Ann's laptop", data);
        var joined = new List<string>();
        // Subscribed before StartAll, so messages raised while starting are caught.
        other.Spaces.JoinedElsewhere += joined.Add;
        await other.Spaces.StartAll();
        await Wait.Until(() => other.Spaces.Workspaces.Count == 2 && Stored(other).Count == 2, "the laptop to join both");
        Assert.Contains($"You're now in {created} on this PC too.", joined);
        // Matching member ids show the laptop joined as Ann's existing members, not as new ones.
        Assert.Equal(ann.Spaces.Workspaces.Select(w => w.Workspace!.MemberId).Order(),
            other.Spaces.Workspaces.Select(w => w.Workspace!.MemberId).Order());
        await Wait.Until(() => Sees(zeds, "Ann", "Zed") && zeds.Info!.People.Single(p => p.Name == "Ann").Devices.Count == 2,
            "Zed to see Ann on two devices");

        // The account's keep-days and name reach the account and come back to the other installation.
        await ann.Spaces.SetKeepDays(7);
        // Keep-days set on Ann's PC reach the laptop's personal space and every workspace there.
        await Wait.Until(() => other.Spaces.Personal.KeepDays == 7 && other.Spaces.Workspaces.All(w => w.KeepDays == 7),
            "the keep-days");
        await ann.Spaces.RenameAccount("Annie");
        // The account rename shows on the laptop and in Zed's people list.
        await Wait.Until(() => other.Spaces.AccountName == "Annie" && Sees(zeds, "Annie", "Zed"), "the new name");
    }

    [Fact]
    public async Task A_wrong_secret_and_a_full_workspace_turn_the_join_away()
    {
        await using var relay = await RelayHost.Start();
        using var ann = await Started(relay, "Ann's PC");
        using var late = await Started(relay, "Late PC");
        var owned = await Create(ann, Unique("Full"), "Ann");
        var invite = await late.Spaces.InviteFromCode((await ann.Spaces.Invite(owned)).Code);

        // The with-expression changes only Secret, so a 403 comes from the secret alone.
        var wrong = await Assert.ThrowsAsync<HttpFailure>(() => late.Spaces.Join(invite with { Secret = "wrong" }, "Lee"));
        Assert.Equal(403, wrong.Status);
        // Nine more members fill it to its limit.
        for (var i = 0; i < WorkspaceInfo.DefaultMaxMembers - 1; i++)
            await new SyncApi(relay.Url).JoinWorkspace(invite.SpaceId, invite.Secret, $"Member {i}", "PC");
        // Together with Ann, the raw SyncApi joins, which bypass Spaces, fill the workspace. Lee's
        // valid join then gets 409 and leaves nothing listed or stored.
        var full = await Assert.ThrowsAsync<HttpFailure>(() => late.Spaces.Join(invite, "Lee"));
        Assert.Equal(409, full.Status);
        Assert.Empty(late.Spaces.Workspaces);
        Assert.Empty(Stored(late));
    }
}
