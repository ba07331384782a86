namespace BelraTix.Core;

public sealed class Spaces
{
    /// <summary>
    /// An invite whose expiry falls within this margin counts as stale. One expiring in 4 minutes
    /// is renewed; one expiring in 6 is reused.
    /// </summary>
    public static readonly TimeSpan InviteMargin = TimeSpan.FromMinutes(5);
    private readonly string _dataDirectory;
    private readonly IWorkspaceStore _store;
    private readonly string _deviceName;
    private readonly Uri _serverUrl;
    private readonly List<SyncEngine> _workspaces = [];
    private Guid? _currentId;

    public Spaces(SyncEngine personal, string dataDirectory, IWorkspaceStore store,
        Uri serverUrl, string deviceName)
    {
        Personal = personal;
        _dataDirectory = dataDirectory;
        _store = store;
        _serverUrl = serverUrl;
        _deviceName = deviceName;

        foreach (var entry in store.Load())
            _workspaces.Add(Make(entry));
        // Any account change on the personal engine re-runs the account sync across all
        // workspaces.
        personal.AccountChanged += () => SyncAccount();
        // A saved selection is restored only if that workspace still exists; otherwise Current
        // falls back to Personal.
        if (personal.Settings.CurrentWorkspace is { } saved &&
            _workspaces.Any(e => e.Workspace.SpaceId == saved))
            _currentId = saved;
    }

    public SyncEngine Personal { get; }
    public IReadOnlyList<SyncEngine> Workspaces => _workspaces;
    /// <summary>
    /// Personal comes first, so loops over All touch it before any workspace.
    /// </summary>
    public IEnumerable<SyncEngine> All => _workspaces.Prepend(Personal);

    public SyncEngine Current
    {
        get
        {
            var found = _workspaces.FirstOrDefault(e => e.Workspace?.SpaceId == _currentId);
            if (found is not null) return found;
            return Personal;
        }
    }

    public event Action? Changed;
    public event Action<SyncEngine>? EngineAdded;
    public event Action<string>? Notice;
    public event Action<string>? JoinedElsewhere;

    // The one thing a user does at first launch is say who they are; every
    // workspace they start or join on this PC says it with that name.
    public string MemberName
    {
        get => Personal.Settings.MemberName ?? Environment.UserName;
        set
        {
            Personal.Settings.MemberName = value;
            Personal.Settings.Save();
        }
    }

    public string? AccountName => Personal.Settings.AccountName;

    // Joining over the air, once there is an account on this PC the join
    // page enters the name already held, and it is the held one.
    public string? KnownName => HasAccount ? AccountName : null;

    /// <summary>
    /// A name the account already holds always wins over what was typed.
    /// </summary>
    private string NameToUse(string typed) => KnownName ?? typed;

    // What these devices already are to each other, separate from any one
    // workspace.
    public bool HasAccount => Personal.PairedCredentials is not null;

    private string Directory(Guid id) =>
        Path.Combine(_dataDirectory, "Workspaces", id.ToString().ToLowerInvariant());

    private SyncEngine Make(WorkspaceEntry entry)
    {
        var dir = Directory(entry.SpaceId);
        var engine = new SyncEngine(dir,
            new FixedCredentialStore(entry.Credentials), _serverUrl, _deviceName, entry);
        // A new folder is named after the workspace, or "Workspace" when that name gives nothing
        // usable. The engine is then rebuilt so the one kept starts from settings that already
        // hold the folder.
        if (engine.Settings.PhotosFolder is null)
        {
            engine.Settings.PhotosFolder = Path.Combine(SyncEngine.DefaultPhotosFolder,
                FileNames.Safe(entry.Name, "Workspace"));
            engine.Settings.Save();
            engine = new SyncEngine(dir,
                new FixedCredentialStore(entry.Credentials), _serverUrl, _deviceName, entry);
        }
        // Being removed by others ends the same way as leaving: the engine is shut down and its
        // data and folder entry are dropped.
        engine.Removed += () =>
        {
            Notice?.Invoke($"You're no longer in {engine.Name}.");
            Forget(engine);
        };
        return engine;
    }

    public async Task StartAll()
    {
        await Personal.Start();
        // Snapshot, because an account sync can add engines while a start is awaited.
        foreach (var engine in _workspaces.ToList())
            await engine.Start();
    }

    // Wake moment only. Every engine's live stream is dead after a sleep and
    // each needs its own reconnect.
    public void ReconnectAll()
    {
        foreach (var e in All.ToList()) e.Reconnect();
    }

    public void Select(SyncEngine engine)
    {
        // An engine with no workspace stores null, which makes Current fall back to Personal.
        _currentId = engine.Workspace?.SpaceId;
        Personal.Settings.CurrentWorkspace = _currentId;
        Personal.Settings.Save();
        Changed?.Invoke();
    }

    public Task Create(string name, string memberName) => Adding(() => CreateHere(name, memberName));

    private async Task CreateHere(string name, string memberName)
    {
        // The photo key is made here and only goes into the local credentials; the server is never
        // sent it.
        var key = PhotoCipher.GenerateKey();
        // This secret is stored with the entry, so the first Invite can reuse it instead of
        // renewing at once.
        var secret = PairingPayload.RandomSecret();
        var joined = await new SyncApi(_serverUrl).CreateWorkspace(
            name, NameToUse(memberName), _deviceName, secret);
        MemberName = NameToUse(memberName);
        var entry = WorkspaceEntry.From(
            new Credentials(_serverUrl, joined.SpaceId, joined.DeviceId,
                joined.DeviceToken, key), name, joined.MemberId,
            inviteSecret: secret);
        // One name for the account, not one per workspace: the new device links
        // by the proof of the paired one, so it is asked under the name the old
        // one already has.
        if (AccountSync.For(Personal.PairedCredentials, _serverUrl, joined.SpaceId, key) is (var token, var proof))
        {
            // A failed link still leaves the workspace created, just unlinked, and no account sync
            // follows.
            try
            {
                await new SyncApi(entry.Credentials).LinkAccount(token, proof);
                entry.AccountLinked = true;
            }
            catch { }
        }
        await Add(entry);
        if (entry.AccountLinked) await SyncAccount();
    }

    public Task Join(WorkspaceInvite invite, string memberName) => Adding(() => JoinHere(invite, memberName));

    private async Task JoinHere(WorkspaceInvite invite, string memberName)
    {
        // Rejected before any server call, so no second member is made for this PC.
        if (_workspaces.Any(e => e.Workspace.SpaceId == invite.SpaceId))
            throw new SyncException("This PC is already in that workspace.");
        var account = AccountSync.For(Personal.PairedCredentials, invite.Server,
            invite.SpaceId, invite.Key);
        var api = new SyncApi(invite.Server, account?.Token);
        var joined = await api.JoinWorkspace(invite.SpaceId, invite.Secret,
            NameToUse(memberName), _deviceName, account?.SealedKey);
        MemberName = NameToUse(memberName);
        var entry = WorkspaceEntry.From(
            new Credentials(invite.Server, joined.SpaceId, joined.DeviceId,
                joined.DeviceToken, invite.Key), joined.Name ?? invite.Name,
            joined.MemberId);
        entry.AccountLinked = account is not null;
        // Only a join made through the account can rename the account.
        if (account is not null && joined.MemberName is { } asked)
            SetAccountName(asked);
        await Add(entry);
    }

    // Every so often, and whenever the account or the name moves anywhere
    // (see AccountChanged), walk the list: link any workspace this device
    // has reached by a name the account already has, adopt one it is not in
    // yet, and set the account's own name here to the one the account holds.
    private bool _syncingAccount;
    private bool _syncAgain;
    private TaskCompletionSource? _syncRun;
    // Set while a workspace is created or joined here and not yet stored: the server already lists
    // it for the account, so a sync run meanwhile would join it a second time. A run already going
    // is let finish first.
    private bool _adding;

    private async Task Adding(Func<Task> work)
    {
        _adding = true;
        try
        {
            if (_syncRun is { } running) await running.Task;
            await work();
        }
        finally { _adding = false; }
        // The sync asked for meanwhile runs now.
        if (_syncAgain) await SyncAccount();
    }

    public async Task SyncAccount()
    {
        if (Personal.PairedCredentials is not { } personal) return;
        // A call made during a run does not start a second run. It asks the running loop for one
        // more pass.
        if (_syncingAccount || _adding) { _syncAgain = true; return; }
        _syncingAccount = true;
        var run = _syncRun = new(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            do
            {
                _syncAgain = false;
                // Relink when no account link is recorded, or it was recorded for a different
                // paired space. It is only recorded once every workspace linked.
                var relink = Personal.Settings.LinkedAccount is not { } linkedId ||
                    linkedId != personal.SpaceId;
                AccountSync.Result result;
                // A failed run ends the whole sync quietly; the finally still clears the flag.
                try { result = await AccountSync.Run(personal,
                    _store.Load(), _deviceName, relink); }
                catch { return; }
                if (relink && result.LinkedAll)
                {
                    Personal.Settings.LinkedAccount = personal.SpaceId;
                    Personal.Settings.Save();
                }
                if (result.Name is { } name) SetAccountName(name);
                // A retention value held by the account wins here; without one, this PC's value is
                // pushed up.
                if (result.KeepDays is { } days)
                    foreach (var e in All) e.ApplyKeepDays(days);
                else await PushKeepDays();

                var list = _store.Load();
                // Linked entries replace stored ones by space id; ids not in the store are
                // ignored.
                foreach (var linked in result.Linked)
                    if (list.FindIndex(e => e.SpaceId == linked.SpaceId) is var i && i >= 0)
                        list[i] = linked;
                if (result.Linked.Count > 0) _store.Save(list);

                // Skip workspaces already open, so a repeated pass never adds one twice.
                foreach (var entry in result.Joined
                             .Where(e => _workspaces.All(w => w.Workspace.SpaceId != e.SpaceId)))
                {
                    await Add(entry, select: false);
                    JoinedElsewhere?.Invoke($"You're now in {entry.Name} on this PC too.");
                }
                foreach (var engine in _workspaces.Where(w =>
                    result.Linked.Any(l => l.SpaceId == w.Workspace.SpaceId)).ToList())
                    await engine.RefreshInfo();
            } while (_syncAgain && !_adding);
        }
        finally { _syncingAccount = false; run.TrySetResult(); }
    }

    public async Task SetAutoDelete(bool on)
    {
        foreach (var e in All) e.SetAutoDelete(on);
        await PushKeepDays();
    }

    public async Task SetKeepDays(int days)
    {
        foreach (var e in All) e.ApplyKeepDays(days);
        await PushKeepDays();
    }

    public async Task PushKeepDays()
    {
        if (Personal.PairedCredentials is not { } c) return;
        try
        {
            await new SyncApi(c).SetKeepDays(
                Personal.Settings.AutoDelete ? Personal.RetentionDays : 0);
        }
        catch { }
    }

    private void SetAccountName(string name)
    {
        Personal.Settings.AccountName = name;
        // The MemberName setter saves settings, which also persists the AccountName set just
        // above.
        MemberName = name;
    }

    // The one name on every linked workspace: rename it once here, let each
    // workspace take it exactly as a per-workspace rename would, and keep the
    // name for the places a workspace is reached without one loaded yet.
    public async Task RenameAccount(string name)
    {
        if (Personal.PairedCredentials is not { } c) return;
        // The server goes first; if it throws, the local name stays as it was.
        await new SyncApi(c).SetPersonName(name);
        SetAccountName(name);
        foreach (var e in _workspaces.ToList()) await e.RefreshInfo();
    }

    public async Task AddThisDevice(WorkspaceDeviceCode code)
    {
        // Already in this workspace: tie this device to the existing member instead of claiming a
        // new device.
        if (_workspaces.FirstOrDefault(e => e.Workspace.SpaceId == code.SpaceId) is { } engine &&
            engine.Workspace is { } ws)
        {
            var member = await new SyncApi(ws.Credentials).LinkToMember(code.Secret);
            MemberName = member.MemberName;
            var list = _store.Load();
            if (list.FirstOrDefault(e => e.SpaceId == ws.SpaceId) is { } entry)
            {
                entry.MemberId = member.MemberId;
                _store.Save(list);
            }
            await engine.RefreshInfo();
            Select(engine);
            return;
        }
        var joined = await new SyncApi(code.Server)
            .ClaimWorkspaceDevice(code.SpaceId, code.Secret, _deviceName);
        if (joined.MemberName is { } memberName)
            MemberName = memberName;
        await Add(WorkspaceEntry.From(
            new Credentials(code.Server, joined.SpaceId, joined.DeviceId,
                joined.DeviceToken, code.Key),
            joined.Name ?? code.Name, joined.MemberId));
    }

    private async Task Add(WorkspaceEntry entry, bool select = true)
    {
        var list = _store.Load();
        // Drop any entry with the same id first, so the store never holds duplicates.
        list.RemoveAll(e => e.SpaceId == entry.SpaceId);
        list.Add(entry);
        _store.Save(list);
        // A workspace this PC is not in starts from a clean folder: one left from an earlier time
        // in it, written to by its engine as it was forgotten, would start past the items it holds.
        try { System.IO.Directory.Delete(Directory(entry.SpaceId), recursive: true); }
        catch { }
        var engine = Make(entry);
        _workspaces.Add(engine);
        EngineAdded?.Invoke(engine);
        if (select) Select(engine);
        await engine.Start();
    }

    // The standing invite. A seal failure never blocks the invite itself.
    public async Task<(string Link, string Code)> Invite(SyncEngine engine, bool fresh = false)
    {
        if (engine.Workspace is not { } ws) throw new SyncException("Not a workspace.");
        var api = new SyncApi(ws.Credentials);
        var key = ws.Credentials.Key;
        var entries = _store.Load();
        // A sealed secret can be opened by other members; the local entry's secret is only a
        // fallback.
        var shared = SealedInvite.TryOpen(engine.Info?.InviteSealed, ws.SpaceId, key);
        var secret = shared ?? entries.FirstOrDefault(e => e.SpaceId == ws.SpaceId)?.InviteSecret;
        var renew = fresh || secret is null ||
            engine.Info?.InviteExpiresAt is not { } expiry ||
            expiry < DateTimeOffset.UtcNow + InviteMargin;
        // If renewal is being skipped, only bother renewing anything at all
        // when the sealing has to change; refreshing shared just to reseal
        // the same secret saves nothing.
        if (!renew && shared is null)
            await api.RefreshInvite(secret!,
                Sealed(secret!));
        // A 409 from SetInviteCode forces a fresh secret and code on the next pass; after four
        // tries the call gives up.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            if (renew)
            {
                var made = PairingPayload.RandomSecret();
                await api.RefreshInvite(made, Sealed(made));
                secret = made;
            }
            // Keep this device's own entry current.
            if (entries.FirstOrDefault(e => e.SpaceId == ws.SpaceId) is { } own &&
                own.InviteSecret != secret)
            {
                own.InviteSecret = secret;
                _store.Save(entries);
            }
            var location = new WorkspaceInvite(ws.Credentials.ServerUrl, ws.SpaceId,
                secret!, key, engine.Name).Link;
            var code = InviteCode.Code(secret!);
            try
            {
                await api.SetInviteCode(code, location);
                if (renew || shared is null) await engine.RefreshInfo();
                return (ShortInvite.LinkFor(ws.Credentials.ServerUrl, code), code);
            }
            catch (HttpFailure e) when (e.Status == 409) { renew = true; }
        }
        throw new SyncException("Couldn't make the invite. Try again.");

        // Sealing errors become null, so the refresh goes ahead unsealed.
        string? Sealed(string s)
        {
            try { return SealedInvite.Seal(s, ws.SpaceId, key); }
            catch { return null; }
        }
    }

    public async Task SetMembersCanInvite(SyncEngine engine, bool on)
    {
        if (engine.Workspace is not { } ws) return;
        await new SyncApi(ws.Credentials).SetMembersCanInvite(on);
        await engine.RefreshInfo();
    }

    public async Task<WorkspaceInvite> InviteFromCode(string code, Uri? server = null) =>
        WorkspaceInvite.Parse(await new SyncApi(server ?? _serverUrl).InviteLink(code));

    public async Task<string> DeviceCode(SyncEngine engine)
    {
        if (engine.Workspace is not { } ws) throw new SyncException("Not a workspace.");
        // Every call makes and registers a new secret, so each device code is new.
        var secret = PairingPayload.RandomSecret();
        await new SyncApi(ws.Credentials).WorkspaceDeviceCode(secret);
        return new WorkspaceDeviceCode(ws.Credentials.ServerUrl, ws.SpaceId, secret,
            ws.Credentials.Key, engine.Name).Code();
    }

    public async Task Rename(SyncEngine engine, string name)
    {
        if (engine.Workspace is not { } ws) return;
        await new SyncApi(ws.Credentials).RenameWorkspace(name);
        var list = _store.Load();
        if (list.FirstOrDefault(e => e.SpaceId == ws.SpaceId) is { } entry)
        {
            entry.Name = name;
            _store.Save(list);
        }
        await engine.RefreshInfo();
    }

    public async Task Remove(WorkspacePerson person, SyncEngine engine)
    {
        if (engine.Workspace is not { } ws) return;
        // One person can hold several member ids; an error partway leaves the earlier ones
        // removed.
        foreach (var id in person.MemberIds)
            await new SyncApi(ws.Credentials).RemoveMember(id);
        await engine.RefreshInfo();
    }

    public async Task Leave(SyncEngine engine)
    {
        if (engine.Workspace is not { } ws) return;
        await new SyncApi(ws.Credentials).RemoveMember(
            engine.Info?.MemberId ?? ws.MemberId);
        Forget(engine);
    }

    private void Forget(SyncEngine engine)
    {
        // Returns if the engine is already gone, so Leave followed by Removed only cleans up once.
        if (engine.Workspace is not { } ws || !_workspaces.Remove(engine)) return;
        engine.ShutDown();
        var list = _store.Load();
        list.RemoveAll(e => e.SpaceId == ws.SpaceId);
        _store.Save(list);
        // A folder that can't be deleted is left behind without failing the removal.
        try { System.IO.Directory.Delete(Directory(ws.SpaceId), recursive: true); }
        catch { }
        if (_currentId == ws.SpaceId)
        {
            _currentId = null;
            Personal.Settings.CurrentWorkspace = null;
            Personal.Settings.Save();
        }
        Changed?.Invoke();
    }
}
