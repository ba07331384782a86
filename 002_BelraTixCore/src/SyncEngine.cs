using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;

namespace BelraTix.Core;

/// <summary>
/// The computer side of the sync. It pairs with a phone, listens for the server's changes and
/// keeps the local library in step with them. One engine serves the personal space, and one
/// more serves each workspace that has been joined.
/// </summary>
public sealed partial class SyncEngine
{
    public static readonly TimeSpan QuietAfter = TimeSpan.FromHours(24);

    /// <summary>How often the changes set aside for later are tried again.</summary>
    public static readonly TimeSpan RetryLaterEvery = TimeSpan.FromMinutes(1);

    /// <summary>How long the connection may be down before it is shown as offline.</summary>
    public static readonly TimeSpan ReconnectGrace = TimeSpan.FromSeconds(10);

    // An empty picture for a file that couldn't be rendered — still an image, so the
    // photos list can show it; the Files view shows the real file's name instead.
    private static readonly byte[] Placeholder =
        Convert.FromBase64String("/9j/4AAQSkZJRgABAQEASABIAAD/2wBDAP//////////////////////////////////////////////////////////////////////////////////////wgALCAABAAEBAREA/8QAFBABAAAAAAAAAAAAAAAAAAAAAP/aAAgBAQABPxA=");

    private readonly ICredentialStore _store;
    private readonly Uri _serverUrl;
    private readonly string _dataDirectory;
    private readonly ChangeQueue _changeQueue;
    private readonly RetryLater _retryLater;
    private readonly Tombstones _deleted;
    private readonly SynchronizationContext? _context;
    private readonly object _lock;
    /// <summary>
    /// The sender and whether to tell the user, per item id, from the start of a download until
    /// Received takes it out.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, (Guid Sender, bool Tell)> _arriving = new();
    private readonly SemaphoreSlim _catchingUp = new(1, 1);
    private readonly CatchUpGate _catchUpGate = new();
    private DateTimeOffset _lastRetry = DateTimeOffset.MinValue;
    private readonly SemaphoreSlim _receivingLocal = new(1, 1);
    /// <summary>
    /// Holds at most one wake-up for the upload drain.
    /// </summary>
    private readonly SemaphoreSlim _uploadWake = new(0, 1);
    private Credentials? _credentials;
    /// <summary>Cancels the current listening/catch-up loop.</summary>
    private CancellationTokenSource? _syncCancel;
    /// <summary>Stops the watch for a newly paired phone.</summary>
    private CancellationTokenSource? _pairingCancel;
    private Task? _uploadTask;
    private List<LocalPhoto> _photos;
    private volatile bool _quiet;
    /// <summary>
    /// Non-null while a move runs; readers wait on its task.
    /// </summary>
    private TaskCompletionSource? _moving;
    /// <summary>
    /// Open library holds, guarded by _lock.
    /// </summary>
    private int _libraryUsers;
    private TaskCompletionSource? _idle;
    private CancellationTokenSource? _grace;

    public SyncEngine(
        string dataDirectory, ICredentialStore store, Uri serverUrl, string deviceName,
        WorkspaceEntry? workspace = null)
    {
        Workspace = workspace;
        Name = workspace?.Name ?? "Personal";
        _dataDirectory = dataDirectory;
        _store = store;
        _serverUrl = serverUrl;
        DeviceName = deviceName;
        // Events are raised on the context current when the engine was created.
        _context = SynchronizationContext.Current;
        Settings = Settings.Load(Path.Combine(dataDirectory, "settings.json"));
        // The engine shares the settings' lock, so the settings lists and the engine's state are
        // guarded by one monitor.
        _lock = Settings.Sync;
        _changeQueue = new ChangeQueue(Path.Combine(dataDirectory, "pending-changes.json"));
        _retryLater = new RetryLater(Path.Combine(dataDirectory, "retry-later.json"), 3);
        _deleted = new Tombstones(Path.Combine(dataDirectory, "deleted-items.json"), 10000);
        Library = NewLibrary(
            Path.Combine(dataDirectory, "Library"),
            Settings.PhotosFolder ?? DefaultPhotosFolder);
        // Settle files saved before this version moved them into folders.
        Library.OrganizeIntoFolders();
        _photos = Library.LoadAll(true);
    }

    private LocalLibrary NewLibrary(string internalDirectory, string photosDirectory) =>
        new(internalDirectory, photosDirectory, Forgotten);

    /// <summary>
    /// The library found items gone from disk: those still waiting to be sent are noted,
    /// the rest are recorded as deleted.
    /// </summary>
    private void Forgotten(IReadOnlyCollection<Guid> ids)
    {
        var declined = new List<Guid>();
        var noted = false;
        lock (_lock)
        {
            // While a move is running, files are in flight and look missing. Recording them as
            // deleted would spread that deletion to the other devices, so nothing is recorded and
            // the call is dropped.
            if (_moving is not null)
            {
                CoreLog.Warning("Library", $"{ids.Count} items looked deleted while the photos were moving; not recorded as deleted.");
                return;
            }
            foreach (var id in ids)
            {
                // Items still queued for upload, or with a saved envelope, are only noted.
                // DoneUploading turns the note into a deletion after the send finishes, and
                // RefusesAdd keeps them from being added back until then.
                if (Settings.Uploads.Contains(id) || HasRelay(id))
                {
                    if (!Settings.ForgottenWhileSending.Contains(id)) Settings.ForgottenWhileSending.Add(id);
                    noted = true;
                }
                else declined.Add(id);
            }
        }
        if (noted) Settings.Save();
        if (declined.Count > 0) Tombstone(declined);
    }

    /// <summary>Whether a saved envelope is still waiting for this photo.</summary>
    private bool HasRelay(Guid id)
    {
        try
        {
            var envelopes = Path.Combine(_dataDirectory, "relay");
            // Searches the envelope folders of every space, not just the current one.
            return Directory.Exists(envelopes)
                && Directory.EnumerateDirectories(envelopes).Any(space => File.Exists(Path.Combine(space, $"{id:N}.bin")));
        }
        catch
        {
            // If the folder can't be read, the envelope is assumed present. A false "kept" only
            // delays a deletion, while a false "gone" would record one.
            return true; // can't tell — keep the record, a false "kept" beats a false "gone"
        }
    }

    /// <summary>Waits until no move of the photos is running and marks the library as in use.</summary>
    private async Task<IDisposable> UseLibrary(CancellationToken cancel = default)
    {
        // Loops because another move may start between one move finishing and this wait resuming.
        // Cancelling only ends the wait; the reader count is raised only when the library is
        // actually taken.
        for (; ; )
        {
            Task moving;
            lock (_lock)
            {
                if (_moving is null)
                {
                    // Raised under the same lock that MovePhotos uses to check the count, so a
                    // move never starts while this reader is inside.
                    _libraryUsers++;
                    return new LibraryUse(this);
                }
                moving = _moving.Task;
            }
            await moving.WaitAsync(cancel);
        }
    }

    /// <summary>The same without waiting: null while the photos are being moved.</summary>
    private IDisposable? TryUseLibrary()
    {
        lock (_lock)
        {
            if (_moving is not null)
            {
                return null;
            }
            _libraryUsers++;
            return new LibraryUse(this);
        }
    }

    /// <summary>Where imported and received photos go unless another folder was chosen.</summary>
    public static string DefaultPhotosFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "BelraTix");

    /// <summary>
    /// Resumes listening with the saved sign-in, or starts pairing if there's nothing to resume.
    /// </summary>
    public async Task Start()
    {
        // Runs only from Starting; Retry and Unpair set that phase first.
        if (Phase != Phase.Starting)
        {
            return;
        }
        // Items whose time passed while nothing was running.
        PurgeExpired();
        // A workspace always uses the credentials it was joined with and never shows a pairing
        // code.
        if (Workspace is { } joined)
        {
            EnterReady(joined.Credentials);
            return;
        }
        try
        {
            var creds = _store.Load();
            if (creds is not null)
            {
                _credentials = creds;
                if (Settings.DidPair)
                {
                    EnterReady(creds);
                    return;
                }
                // A space on the server that a phone may have joined meanwhile.
                var devices = await TryGet(() => new SyncApi(creds).Devices());
                if (devices is not null && devices.Any(d => d.Role == DeviceRole.Phone))
                {
                    EnterReady(creds);
                    return;
                }
                await BeginPairing(creds);
            }
            else
            {
                await BeginPairing(null);
            }
        }
        catch (Exception error)
        {
            ErrorMessage = Describe(error);
            // Leaves Starting, so Retry, which resets the phase, can run Start again.
            Phase = Phase.Pairing; // surface an error screen rather than hang in Starting
            Notify();
        }
    }

    /// <summary>Fills the engine with sample items, without pairing or listening.</summary>
    public void StartPreview(IEnumerable<(DateTimeOffset TakenAt, byte[] Photo, bool Archived)> samples)
    {
        foreach (var sample in samples)
        {
            Library.Save(Guid.NewGuid(), sample.TakenAt, sample.Photo, ImageTools.Thumbnail(sample.Photo), sample.Archived);
        }
        string[] files =
        [
            "Informe trimestral.pdf",
            "Video de vacaciones.mp4",
            "Notas.md",
            "Meet at 5 by the door.txt",
        ];
        // Sample files are added only when there are sample photos.
        if (samples.Any())
            for (int i = 0; i < files.Length; i++)
                Library.SaveFile(
                    Guid.NewGuid(),
                    DateTimeOffset.Now.AddMinutes(-i * 7), files[i], [0], Placeholder, null, false);
        lock (_lock)
        {
            _photos = Library.LoadAll(true);
        }
        Phones = [new(Guid.NewGuid(), Guid.NewGuid(), "iPhone", DeviceRole.Phone)];
        Phase = Phase.Ready;
        IsOnline = true;
        Notify();
    }

    /// <summary>
    /// Only 7 or 30 are used; any other stored value reads as 30. For example, a stored 14 gives
    /// 30.
    /// </summary>
    public int RetentionDays => Settings.RetentionDays is 7 or 30 ? Settings.RetentionDays : 30;

    /// <summary>All user preferences.</summary>
    public Settings Settings { get; }

    /// <summary>The local photo library.</summary>
    public LocalLibrary Library { get; private set; }

    public string DeviceName { get; }

    /// <summary>How many items wait to be uploaded.</summary>
    public int UploadCount { get { lock (_lock) return Settings.Uploads.Count; } }

    /// <summary>The items waiting to be uploaded.</summary>
    public IReadOnlySet<Guid> PendingUploads { get { lock (_lock) return Settings.Uploads.ToHashSet(); } }

    public Guid? SpaceId => _credentials?.SpaceId;
    public string? PairingCode { get; private set; }
    public DateTimeOffset? PairingExpiresAt { get; private set; }
    public string? ErrorMessage { get; private set; }

    /// <summary>True while the listening connection is up; false during backoff.</summary>
    public bool IsOnline { get; private set; }

    /// <summary>True from the moment pairing finished until it is acknowledged.</summary>
    public bool JustPaired { get; private set; }

    public Phase Phase { get; private set; }

    /// <summary>The photos in the library, newest first.</summary>
    public IReadOnlyList<LocalPhoto> Photos { get { lock (_lock) return _photos.ToList(); } }

    /// <summary>The workspace this engine syncs, or null for the personal space.</summary>
    public WorkspaceEntry? Workspace { get; }

    public bool IsWorkspace => Workspace is not null;

    public string Name { get; private set; }

    public WorkspaceInfo? Info { get; private set; }

    /// <summary>Raised when this device was removed from the workspace.</summary>
    public event Action? Removed;

    public event Action? AccountChanged;

    public Credentials? PairedCredentials => IsWorkspace || Phase != Phase.Ready ? null : _credentials;

    /// <summary>Raised on the window's context whenever anything above changes.</summary>
    public event Action? Changed;

    /// <summary>
    /// A photo or file arrived from another device. The flag is true only when the item
    /// itself is recent.
    /// </summary>
    public event Action<LocalPhoto, byte[], bool>? PhotoArrived;

    /// <summary>An item arrived: its sender, and whether to tell the user about it.</summary>
    public event Action<LocalPhoto, Guid?, bool>? ItemReceived;

    /// <summary>The large upload in progress, if any.</summary>
    public Transfer? Transfer { get; private set; }

    public event Action<LocalPhoto>? BigSendFinished;

    public IReadOnlyList<DeviceInfo> Phones { get; private set; } = [];

    public IReadOnlyList<DeviceInfo> Devices { get; private set; } = [];

    public bool LooksOnline { get; private set; } = true;

    public async Task Retry()
    {
        ErrorMessage = null;
        Phase = Phase.Starting;
        Notify();
        await Start();
    }

    /// <summary>Signs this computer out of the space and starts over with a new pairing.</summary>
    public void Unpair()
    {
        // Both loops are stopped first, so neither keeps working with credentials that are about
        // to be cleared.
        _syncCancel?.Cancel();
        _pairingCancel?.Cancel();
        var creds = _credentials;
        if (creds is not null)
        {
            // The revoke is sent with the captured credentials and not awaited; a failure is
            // ignored.
            _ = TryGet(async () =>
            {
                await new SyncApi(creds).RevokeDevice(creds.DeviceId);
                return true;
            });
        }
        _store.Delete();
        List<Guid> forgotten;
        lock (_lock)
        {
            _credentials = null;
        }
        Settings.DidPair = false;
        Settings.ChangeSeq = 0;
        _retryLater.Reset();
        Settings.Shared = false;
        lock (_lock)
        {
            Settings.Uploads.Clear();
            // The upload queue is cleared below, so items forgotten while sending will never be
            // sent. They become deletions now.
            forgotten = Settings.ForgottenWhileSending.ToList();
            Settings.ForgottenWhileSending.Clear();
        }
        Tombstone(forgotten);
        Settings.Save();
        Phones = [];
        PairingCode = null;
        IsOnline = false;
        Phase = Phase.Starting;
        Notify();
        // With the stored credentials gone, Start creates a new space and shows a new code.
        _ = Start();
    }

    private async Task BeginPairing(Credentials? existing)
    {
        var secret = PairingPayload.RandomSecret();
        Credentials creds;
        // Existing credentials keep their space and key and only get a fresh pairing secret.
        // Otherwise a new key and space are made, and the credentials are saved before the code is
        // shown.
        if (existing is not null)
        {
            PairingExpiresAt = await new SyncApi(existing).RefreshPairing(secret);
            creds = existing;
        }
        else
        {
            var key = PhotoCipher.GenerateKey();
            var created = await new SyncApi(_serverUrl, (string?)null).CreateSpace(secret, DeviceName);
            creds = new Credentials(_serverUrl, created.SpaceId, created.DeviceId, created.DeviceToken, key);
            _store.Save(creds);
            PairingExpiresAt = created.PairingExpiresAt;
        }
        _credentials = creds;
        // The code carries the server, the space, the secret and the key, so the phone can decrypt
        // the library.
        PairingCode = new PairingPayload(creds.ServerUrl, creds.SpaceId, secret, creds.Key).Code();
        ErrorMessage = null;
        Phase = Phase.Pairing;
        Notify();
        WatchForPhone(creds);
    }

    /// <summary>Polls the server until a phone has joined, renewing the code before it expires.</summary>
    private void WatchForPhone(Credentials creds)
    {
        // Stops any earlier watcher, so only one polls at a time.
        _pairingCancel?.Cancel();
        var cancel = (_pairingCancel = new CancellationTokenSource()).Token;
        _ = Task.Run(async () =>
        {
            var api = new SyncApi(creds);
            while (!cancel.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(2000, cancel);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                var devices = await TryGet(() => api.Devices());
                if (devices is not null && devices.Any(d => d.Role == DeviceRole.Phone))
                {
                    // Phones, devices and phase are changed on the engine's context, like every
                    // other state change.
                    OnContext(() =>
                    {
                        Phones = devices.Where(d => d.Role == DeviceRole.Phone).ToList();
                        Devices = devices.ToList();
                        EnterReady(creds);
                    });
                    return;
                }
                // The code is renewed when less than 20 seconds are left. For example, 15 seconds
                // before expiry it is renewed on this pass.
                if (PairingExpiresAt is { } expires && expires - DateTimeOffset.UtcNow < TimeSpan.FromSeconds(20))
                {
                    await RefreshCode(creds);
                }
            }
        });
    }

    private async Task RefreshCode(Credentials creds)
    {
        var secret = PairingPayload.RandomSecret();
        var expiry = await TryGet(() => new SyncApi(creds).RefreshPairing(secret));
        // A failure gives the default time. A secret the server didn't take can't pair, so the
        // code and its expiry stay, and the watcher tries again on its next pass.
        if (expiry == default) return;
        OnContext(() =>
        {
            PairingExpiresAt = expiry;
            PairingCode = new PairingPayload(creds.ServerUrl, creds.SpaceId, secret, creds.Key).Code();
            Notify();
        });
    }

    /// <summary>Shows a fresh code so one more phone can join.</summary>
    public async Task PrepareAdditionalPairing()
    {
        if (_credentials is { } creds)
        {
            await RefreshCode(creds);
        }
    }

    public void AcknowledgePairing()
    {
        JustPaired = false;
        Notify();
    }

    private void EnterReady(Credentials creds)
    {
        // JustPaired is set only when a pairing screen was showing, not when a saved pairing is
        // resumed.
        if (Phase == Phase.Pairing)
        {
            JustPaired = true;
        }
        _pairingCancel?.Cancel();
        Settings.DidPair = true;
        _credentials = creds;
        Phase = Phase.Ready;
        if (IsWorkspace)
        {
            Settings.Save();
            Notify();
            _ = RefreshInfo();
            StartSync(creds);
            KickUploads();
            return;
        }
        // Happens once per pairing of the personal space, because Unpair resets Shared.
        if (!Settings.Shared)
        {
            // The first pairing shares everything already in the library.
            Settings.Shared = true;
            EnqueueUploads(Photos.Select(p => p.Id));
        }
        Settings.Save();
        Notify();
        _ = RefreshPhones();
        StartSync(creds);
        // Envelopes saved before a restart are only taken in for the personal space.
        _ = RecoverRelay(creds);
        KickUploads();
    }

    public async Task RefreshPhones()
    {
        var creds = _credentials;
        if (creds is null)
        {
            return;
        }
        var devices = await TryGet(() => new SyncApi(creds).Devices());
        if (devices is null)
        {
            return;
        }
        Phones = devices.Where(d => d.Role == DeviceRole.Phone).ToList();
        Devices = devices.ToList();
        Notify();
    }

    public async Task Revoke(DeviceInfo device)
    {
        var creds = _credentials;
        if (creds is null)
        {
            return;
        }
        await TryGet(async () =>
        {
            await new SyncApi(creds).RevokeDevice(device.Id);
            return true;
        });
        await RefreshPhones();
    }

    public void Reconnect()
    {
        if (Phase != Phase.Ready || _credentials is not { } creds)
        {
            return;
        }
        StartSync(creds);
        KickUploads();
    }

    /// <summary>
    /// Listens to the server's events: catches up once connected, then again for each change,
    /// and reconnects with a growing delay when the connection drops.
    /// </summary>
    private void StartSync(Credentials creds)
    {
        _syncCancel?.Cancel();
        var cancel = (_syncCancel = new CancellationTokenSource()).Token;
        _ = Task.Run(async () =>
        {
            var delay = Backoff.First;
            var cipher = new PhotoCipher(creds.Key);
            while (!cancel.IsCancellationRequested)
            {
                var api = new SyncApi(creds);
                var caughtUp = false;
                try
                {
                    await using var events = api.Events(cancel).GetAsyncEnumerator(cancel);
                    // The event stream is opened before the flush and catch-up, so the stream is
                    // already open while catching up. Changes announced in the meantime wait in it
                    // and are handled once catch-up is done, instead of slipping between the
                    // catch-up and the subscription. Its next read starts only then: one still
                    // pending when the catch-up fails would keep the connection past the dispose.
                    await events.MoveNextAsync();
                    await _changeQueue.Flush(api);
                    // Resets the throttle so the changes set aside are tried again on this
                    // connection's first catch-up.
                    _lastRetry = DateTimeOffset.MinValue;
                    await CatchUp(api, cipher, creds.DeviceId, false);
                    caughtUp = true;
                    SetOnline(true);
                    // The backoff goes back to its first delay only after a full catch-up, not
                    // merely after connecting.
                    delay = Backoff.First;
                    KickUploads();
                    if (!IsWorkspace)
                    {
                        OnContext(() => AccountChanged?.Invoke());
                    }
                    var next = events.MoveNextAsync();
                    while (await next)
                    {
                        var message = events.Current;
                        if (message.Name == "change")
                        {
                            // A change without a sequence is treated as newer than anything
                            // stored. Changes at or below the stored ChangeSeq are already applied
                            // and are skipped.
                            if ((message.Seq ?? long.MaxValue) > Settings.ChangeSeq)
                            {
                                await CatchUp(api, cipher, creds.DeviceId, true);
                            }
                        }
                        else if (message.Name == "members")
                        {
                            await RefreshInfo();
                        }
                        else if (message.Name == "account")
                        {
                            OnContext(() => AccountChanged?.Invoke());
                        }
                        MarkLive();
                        next = events.MoveNextAsync();
                    }
                }
                catch (OperationCanceledException) when (cancel.IsCancellationRequested)
                {
                    // The last-live time is saved on shutdown only if this connection got through
                    // a catch-up.
                    if (caughtUp)
                    {
                        MarkLive(true);
                    }
                    break;
                }
                catch (HttpFailure failure) when (failure.Status == 401)
                {
                    if (IsWorkspace)
                    {
                        OnContext(() => Removed?.Invoke());
                        break;
                    }
                    OnContext(() =>
                    {
                        IsOnline = false;
                        ErrorMessage = "This computer was unpaired from the server.";
                        Notify();
                    });
                    break;
                }
                catch
                {
                }
                if (caughtUp)
                {
                    MarkLive(true);
                }
                SetOnline(false);
                try
                {
                    await Task.Delay(Backoff.Jittered(delay), cancel);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                delay = Backoff.Next(delay);
            }
        }, cancel);
    }

    /// <summary>Tries the changes that were set aside again, at most once per <see cref="RetryLaterEvery"/>.</summary>
    private async Task RetrySetAside(SyncApi api, PhotoCipher cipher, Guid me)
    {
        var items = _retryLater.Items;
        if (items.Count == 0 || DateTimeOffset.UtcNow - _lastRetry < RetryLaterEvery)
        {
            return;
        }
        _lastRetry = DateTimeOffset.UtcNow;
        foreach (var change in items)
        {
            try
            {
                await Apply(change, api, cipher, me);
                // Removed from the set-aside list only after it applied without error.
                _retryLater.Done(change.PhotoId);
            }
            catch (HttpFailure failure) when (failure.Status == 401)
            {
                // A 401 is passed up to end the listening loop. Other failures keep the change set
                // aside for the next round.
                throw;
            }
            catch
            {
            }
        }
    }

    private static async Task<(byte[] Photo, byte[] Thumb)> Download(SyncApi api, Guid id)
    {
        // Both downloads start before either is awaited, so they run side by side.
        var photo = Backoff.Retrying(() => api.Photo(id));
        var thumb = Backoff.Retrying(() => api.Thumbnail(id));
        return (await photo, await thumb);
    }

    /// <summary>Applies one change from the server to the local library.</summary>
    private async Task Apply(
        LibraryChange change, SyncApi api, PhotoCipher cipher, Guid me,
        Task<(byte[] Photo, byte[] Thumb)>? download = null)
    {
        var id = change.PhotoId;
        switch (change.Kind)
        {
            case ChangeKind.Add:
                // Nothing to do if the item is already here, must not come back, came from this
                // device, or isn't available on the server.
                if (Library.Contains(id) || RefusesAdd(id) || change.DeviceId == me || !change.Available)
                {
                    return;
                }
                Guid? sender = IsWorkspace ? change.DeviceId : null;
                // Recorded before the download, so Received can raise ItemReceived with the
                // sender. Tell is false while _quiet is set.
                _arriving[id] = (change.DeviceId, !_quiet);
                // Archive state from the server is applied only in the personal space.
                var archived = !IsWorkspace && (change.Archived ?? false);
                try
                {
                    var (photo, thumb) = await (download ?? Download(api, id));
                    var takenAt = change.TakenAt ?? DateTimeOffset.UtcNow;
                    if (change.ItemKind.GetValueOrDefault() == ItemKind.File)
                    {
                        await StoreFile(id, takenAt, photo, thumb, cipher, archived, sender);
                    }
                    else
                    {
                        await Store(id, takenAt, photo, thumb, cipher, archived, sender);
                    }
                }
                catch (CryptoFailure)
                {
                    break;
                }
                catch (HttpFailure failure) when (failure.Status == 404)
                {
                    break;
                }
                // Marked received in the background. A failure there is only logged and doesn't
                // undo the save.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await api.MarkReceived(id);
                    }
                    catch (Exception error)
                    {
                        Trace.TraceWarning($"Couldn't mark {id} received: {error.Message}");
                    }
                });
                break;
            case ChangeKind.Delete:
                // A delete also cancels any set-aside retry for the same item.
                _retryLater.Done(id);
                RemoveLocally(id);
                break;
        }
    }

    /// <summary>Saves a received file, unless it was deleted here before.</summary>
    private async Task StoreFile(
        Guid id, DateTimeOffset createdAt, byte[] blob, byte[] manifest, PhotoCipher cipher, bool archived,
        Guid? sender = null)
    {
        LocalPhoto? saved;
        using (await UseLibrary())
        {
            var library = Library;
            saved = await Task.Run<LocalPhoto?>(() =>
            {
                var (file, content) = FileTransfer.Open(cipher, manifest, blob, id);
                // Checked after decoding, because the item may have been deleted while it was
                // downloading.
                if (RefusesAdd(id))
                {
                    return null;
                }
                var stored = library.SaveFile(id, createdAt, file.Name, content, Placeholder, sender, true);
                return archived ? library.SetArchived(stored, true) : stored;
            });
        }
        if (saved is null)
        {
            return;
        }
        OnContext(() =>
        {
            lock (_lock)
            {
                // The save above runs outside _lock, so the list is checked for the id once more
                // before it is added.
                if (_photos.Any(p => p.Id == saved.Id))
                {
                    return; // already here
                }
                _photos = [..(_photos.Append(saved)).OrderByDescending(p => p.CreatedAt)];
            }
            Notify();
            PhotoArrived?.Invoke(saved, [], saved.CreatedAt > DateTimeOffset.UtcNow.AddMinutes(-2));
            Received(saved);
        });
    }

    /// <summary>Decrypts and saves a received photo, unless it is already here or was deleted.</summary>
    private async Task Store(
        Guid id, DateTimeOffset createdAt, byte[] photo, byte[] thumb, PhotoCipher cipher, bool archived,
        Guid? sender = null)
    {
        var use = await UseLibrary();
        try
        {
            var library = Library;
            var (saved, jpeg) = await Task.Run<(LocalPhoto? Saved, byte[] Jpeg)>(() =>
            {
                var clear = cipher.Open(photo, id, PhotoKind.Photo);
                var miniature = cipher.Open(thumb, id, PhotoKind.Thumb);
                var picture = ImageTools.JpegForSaving(clear, 92);
                // The duplicate check, the save and the list update share one lock, so a delete or
                // a second arrival of the same id can't land between them.
                lock (_lock)
                {
                    if (library.Contains(id) || RefusesAdd(id)) return (null, picture);
                    var medium = library.Save(id, createdAt, picture, miniature, archived, null, sender);
                    _photos = [..(_photos.Append(medium)).OrderByDescending(p => p.CreatedAt)];
                    return (medium, picture);
                }
            });
            if (saved is null)
            {
                return;
            }
            OnContext(() =>
            {
                Notify();
                PhotoArrived?.Invoke(saved, jpeg, saved.CreatedAt > DateTimeOffset.UtcNow.AddMinutes(-2));
                Received(saved);
            });
        }
        finally
        {
            use.Dispose();
        }
    }

    private void Received(LocalPhoto saved)
    {
        if (_arriving.TryRemove(saved.Id, out var arriving))
        {
            ItemReceived?.Invoke(saved, arriving.Sender, arriving.Tell);
        }
    }

    /// <summary>Notes when the connection was last live; saved at most every five minutes unless asked.</summary>
    private void MarkLive(bool save = false)
    {
        var now = DateTimeOffset.UtcNow;
        lock (_lock)
        {
            var last = Settings.LastLive;
            Settings.LastLive = now;
            // Saved only when the previous mark is at least five minutes old or save is asked. A
            // mark two minutes after the last one stays in memory.
            if (!save && last is { } previous && now - previous < TimeSpan.FromMinutes(5))
            {
                return;
            }
        }
        Settings.Save();
    }

    private void RemoveLocally(Guid id)
    {
        // Recorded as deleted straight away on the calling thread; the list and the file are
        // updated on the context.
        Tombstone([id]);
        OnContext(() => RemoveNow(id));
    }

    private void RemoveNow(Guid id)
    {
        LocalPhoto? photo;
        lock (_lock)
        {
            // The upload and envelope are dropped even when the item is no longer in the list.
            Settings.Uploads.Remove(id);
            ForgetRelay(id);
            photo = _photos.FirstOrDefault(p => p.Id == id);
            if (photo is null)
            {
                return;
            }
            _photos = _photos.Where(p => p.Id != id).ToList();
        }
        Library.Delete(photo);
        Settings.Save();
        Notify();
    }

    /// <summary>
    /// Workspaces keep no deleted-items record.
    /// </summary>
    public bool WasDeleted(Guid id) => !IsWorkspace && _deleted.Contains(id);

    /// <summary>Whether an item must not be added again: deleted here, or forgotten while being sent.</summary>
    public bool RefusesAdd(Guid id)
    {
        if (WasDeleted(id))
        {
            return true;
        }
        lock (_lock)
        {
            return Settings.ForgottenWhileSending.Contains(id);
        }
    }

    private void Tombstone(IEnumerable<Guid> ids)
    {
        if (!IsWorkspace)
        {
            _deleted.Add(ids);
        }
    }

    /// <summary>The acknowledgment for a photo handed over directly; null without a pairing.</summary>
    public byte[]? LocalAcknowledgment(Guid id)
    {
        var creds = IsWorkspace ? null : _credentials;
        return creds is null ? null : LocalLink.Ack(creds.Key, id);
    }

    /// <summary>A local change, applied straight away.</summary>
    private void SetArchivedLocally(Guid id, bool archived)
    {
        OnContext(() =>
        {
            lock (_lock)
            {
                var index = _photos.FindIndex(p => p.Id == id);
                if (index < 0 || _photos[index].Archived == archived)
                {
                    return;
                }
                _photos[index] = Library.SetArchived(_photos[index], archived);
            }
            Notify();
        });
    }

    // Local edits: queued for the server so the other device catches up the next
    // time either one connects.
    private void Share(IEnumerable<OutgoingChange> changes)
    {
        var batch = changes.ToList();
        if (batch.Count == 0)
        {
            return;
        }
        // Queued first; delivery runs in the background, and the queue is also flushed on each
        // connect.
        _changeQueue.Add(batch);
        var creds = _credentials;
        if (creds is not null)
        {
            _ = Task.Run(() => _changeQueue.Deliver(new SyncApi(creds), CancellationToken.None));
        }
    }

    /// <summary>This space's own envelope folder.</summary>
    private string RelayDirectory(Guid space) =>
        Path.Combine(_dataDirectory, "relay", space.ToString("N"));

    private string RelayPath(Guid id) => Path.Combine(
        RelayDirectory(_credentials?.SpaceId ?? Guid.Empty), $"{id:N}.bin");

    private void ForgetRelay(Guid id)
    {
        try { File.Delete(RelayPath(id)); } catch { }
    }

    /// <summary>Takes in the envelopes saved before a restart once more.</summary>
    private async Task RecoverRelay(Credentials creds)
    {
        var directory = RelayDirectory(creds.SpaceId);
        if (!Directory.Exists(directory))
        {
            return;
        }
        try
        {
            foreach (var path in Directory.EnumerateFiles(directory, "*.bin"))
            {
                // Stops if the credentials changed meanwhile, so envelopes of one space aren't
                // taken into another.
                if (_credentials != creds)
                {
                    return; // signed out or switched meanwhile — don't carry its photos across
                }
                // Only files named with an id in N format and no larger than the hand-over limit
                // are taken in. An id already in the library is queued again, not saved twice.
                if (Guid.TryParseExact(Path.GetFileNameWithoutExtension(path), "N", out var id) &&
                    new FileInfo(path).Length <= 40L * 1024 * 1024)
                {
                    await ReceiveLocal(id, await File.ReadAllBytesAsync(path));
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Receives a photo handed over directly: the envelope is opened with the space's key,
    /// saved for sending on to the server, and the photo is added to the library.
    /// </summary>
    public async Task<bool> ReceiveLocal(Guid id, byte[] envelope, CancellationToken cancel = default)
    {
        // Accepts more than 4 bytes and at most 40 MiB, which is 41,943,040 bytes. RecoverRelay
        // uses the same upper limit.
        if (envelope.Length <= 4 || envelope.Length > 40 * 1024 * 1024)
        {
            return false;
        }
        var creds = _credentials;
        // Only the paired personal space, once Ready, takes photos handed over directly.
        if (IsWorkspace || creds is null || Phase != Phase.Ready)
        {
            return false;
        }
        // One hand-over at a time; a library hold is taken only after the semaphore.
        await _receivingLocal.WaitAsync(cancel);
        LocalPhoto? arrived = null;
        var jpeg = Array.Empty<byte>();
        IDisposable? use = null;
        try
        {
            use = await UseLibrary(cancel);
            await Task.Run(() =>
            {
                cancel.ThrowIfCancellationRequested();
                var (thumb, photo) = Envelope.Decode(envelope);
                var cipher = new PhotoCipher(creds.Key);
                var clear = cipher.Open(photo, id, PhotoKind.Photo);
                var miniature = cipher.Open(thumb, id, PhotoKind.Thumb);
                lock (_lock)
                {
                    cancel.ThrowIfCancellationRequested();
                    // Checked again under the lock because credentials or phase may have changed
                    // during the awaits and decoding above. Cancelling here saves nothing for a
                    // space that is no longer current.
                    if (_credentials != creds || Phase != Phase.Ready) throw new OperationCanceledException();
                    var path = RelayPath(id);
                    // A null lookup means the deleted-items list can't be read. The envelope is
                    // refused with an IOException, which ends in false, rather than accepted
                    // without knowing whether the photo was deleted.
                    bool? deleted = IsWorkspace ? false : _deleted.Lookup(id);
                    if (deleted is null)
                    {
                        throw new IOException("The deleted-items list can't be read right now.");
                    }
                    if (deleted.Value)
                    {
                        // Deleted here earlier: its envelope and queue entry are dropped. The call
                        // still reports success, so the sender doesn't keep offering it.
                        ForgetRelay(id);
                        if (Settings.Uploads.Remove(id)) Settings.Save();
                        return;
                    }
                    if (!Library.Contains(id) && !Settings.ForgottenWhileSending.Contains(id))
                    {
                        jpeg = ImageTools.JpegForSaving(clear, 92);
                        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                        // The envelope is written before the library entry, so a saved photo
                        // always has its envelope ready to upload.
                        Storage.WriteAtomic(path, envelope);
                        var medium = Library.Save(id, DateTimeOffset.UtcNow, jpeg, miniature, false);
                        arrived = medium;
                        _photos = [..(_photos.Append(medium)).OrderByDescending(p => p.CreatedAt)];
                    }
                    // A saved envelope is queued for the server, also when an earlier attempt saved it.
                    if (File.Exists(path))
                    {
                        if (!Settings.Uploads.Contains(id)) Settings.Uploads.Add(id);
                        Settings.Save();
                    }
                }
            });
            if (arrived is { } saved)
            {
                OnContext(() =>
                {
                    Notify();
                    PhotoArrived?.Invoke(saved, jpeg, true);
                    ItemReceived?.Invoke(saved, null, true);
                });
            }
            KickUploads();
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            use?.Dispose();
            _receivingLocal.Release();
        }
    }

    /// <summary>Adds photos to the upload queue and wakes the uploader.</summary>
    private void EnqueueUploads(IEnumerable<Guid> ids)
    {
        lock (_lock)
        {
            var fresh = ids.Where(id => !Settings.Uploads.Contains(id)).ToList();
            if (fresh.Count == 0)
            {
                return;
            }
            Settings.Uploads.AddRange(fresh);
        }
        Settings.Save();
        KickUploads();
    }

    /// <summary>Wakes the upload drain, and starts it if it isn't running.</summary>
    private void KickUploads()
    {
        lock (_lock)
        {
            // The semaphore holds at most one; releasing it when full would throw. Repeated kicks
            // therefore merge into a single wake-up.
            if (_uploadWake.CurrentCount == 0)
            {
                _uploadWake.Release();          // a live drain takes it at its next wait, now
            }
            // A new drain starts only when none is running, the engine is Ready and credentials
            // exist. Otherwise the wake-up above is enough.
            if ((_uploadTask is null || _uploadTask.IsCompleted) && Phase == Phase.Ready && _credentials is { } creds)
            {
                _uploadTask = Task.Run(() => DrainUploads(creds));
            }
        }
    }

    /// <summary>
    /// Sends one queued item. Large ones report their progress through <see cref="Transfer"/>.
    /// </summary>
    private async Task Upload(
        Credentials creds, Guid id, byte[] envelope, DateTimeOffset createdAt, ItemKind kind, LocalPhoto photo,
        bool video = false)
    {
        // Anything under 20,000,000 bytes is sent without progress reports.
        if (envelope.Length < 20_000_000)
        {
            await new SyncApi(creds).Upload(id, envelope, createdAt, kind, video: video);
            return;
        }
        var started = DateTimeOffset.Now;
        var shown = -1;
        var done = false;
        try
        {
            await new SyncApi(creds).Upload(id, envelope, createdAt, kind, (sent, total) =>
            {
                // For example, 50,000,000 of 200,000,000 bytes sent gives 25. A zero total shows
                // 0.
                var percent = total > 0 ? (int)(sent * 100 / total) : 0;
                // The UI is updated only when the whole percent changes, at most about 101 times
                // per send.
                if (percent == shown) return;
                shown = percent;
                OnContext(() =>
                {
                    Transfer = new(id, sent, total, started);
                    Notify();
                });
            }, video);
            done = true;
        }
        finally
        {
            OnContext(() =>
            {
                // Cleared only if the shown transfer is still this one.
                if (Transfer is { } transfer && transfer.Id == id) Transfer = null;
                Notify();
                // Raised only after a finished send, not after a failure.
                if (done) BigSendFinished?.Invoke(photo);
            });
        }
    }

    /// <summary>Shows a made-up large transfer at the given fraction.</summary>
    public void PreviewTransfer(double fraction)
    {
        Transfer = new(Guid.NewGuid(), (long)(fraction * 640_000_000), 640_000_000L, DateTimeOffset.Now.AddSeconds(-90));
        Notify();
    }

    /// <summary>Takes an uploaded item off the queue.</summary>
    private void DoneUploading(Guid id, Credentials creds)
    {
        lock (_lock)
        {
            // Compared by reference. After a sign-out or a switch of space, the result of the send
            // is not applied to the new state.
            if (_credentials != creds) return; // signed out or switched mid-send
            Settings.Uploads.Remove(id);
            Settings.Save();
            ForgetRelay(id);
            // Deleted from disk while it was being sent — now it counts as deleted.
            if (!Settings.ForgottenWhileSending.Remove(id)) return;
            Settings.Save();
        }
        Tombstone([id]);
    }

    /// <summary>Imports pictures into the library, skipping any already there, and queues them for upload.</summary>
    public async Task<int> Import(IEnumerable<byte[]> blobs)
    {
        var list = blobs.ToList();
        List<LocalPhoto> imported;
        using (await UseLibrary())
        {
            var library = Library;
            imported = await Task.Run(() =>
            {
                var saved = new List<LocalPhoto>();
                foreach (var blob in list)
                {
                    if (!ImageTools.IsImage(blob))
                    {
                        continue;
                    }
                    var hash = LocalLibrary.ContentHash(blob);
                    // Pictures already in the library, by content hash, are skipped. A failed
                    // conversion skips just that picture.
                    if (library.HasContent([hash]))
                    {
                        continue;
                    }
                    try
                    {
                        saved.Add(library.Save(
                            Guid.NewGuid(), DateTimeOffset.UtcNow, ImageTools.Jpeg(blob, 4096, 92),
                            ImageTools.Thumbnail(blob), false, hash));
                    }
                    catch
                    {
                    }
                }
                return saved;
            });
        }
        if (imported.Count == 0)
        {
            return 0;
        }
        lock (_lock)
        {
            _photos = [..imported.Concat(_photos).OrderByDescending(p => p.CreatedAt)];
        }
        Notify();
        EnqueueUploads(imported.Select(p => p.Id));
        return imported.Count;
    }

    /// <summary>
    /// Imports files by name: pictures become photos, other files are kept as they are.
    /// Counts the ones too large to send and the ones already in the library.
    /// </summary>
    public async Task<(int Imported, int TooLarge, int Duplicates)> ImportFiles(
        IEnumerable<(string Name, byte[] Blob)> files)
    {
        var list = files.ToList();
        var tooLarge = 0;
        var duplicates = 0;
        List<LocalPhoto> imported;
        using (await UseLibrary())
        {
            var library = Library;
            imported = await Task.Run(() =>
            {
                var saved = new List<LocalPhoto>();
                foreach (var (name, blob) in list)
                {
                    try
                    {
                        var hash = LocalLibrary.ContentHash(blob);
                        if (library.HasContent([hash]))
                        {
                            duplicates++;
                            continue;
                        }
                        // Videos and text notes are kept as files even when their bytes also read
                        // as an image.
                        if (FileKinds.Of(name) != FileKind.Video && !TextNote.IsText(name) && ImageTools.IsImage(blob))
                        {
                            saved.Add(library.Save(
                                Guid.NewGuid(), DateTimeOffset.UtcNow, ImageTools.Jpeg(blob, 4096, 92),
                                ImageTools.Thumbnail(blob), false, hash));
                        }
                        else if (blob.Length > FileTransfer.Limit(name))
                        {
                            tooLarge++;
                        }
                        else
                        {
                            saved.Add(library.SaveFile(
                                Guid.NewGuid(), DateTimeOffset.UtcNow, name, blob, Placeholder, null, false));
                        }
                    }
                    catch
                    {
                    }
                }
                return saved;
            });
        }
        if (imported.Count == 0)
        {
            return (0, tooLarge, duplicates);
        }
        lock (_lock)
        {
            _photos = [..imported.Concat(_photos).OrderByDescending(p => p.CreatedAt)];
        }
        Notify();
        EnqueueUploads(imported.Select(p => p.Id));
        return (imported.Count, tooLarge, duplicates);
    }

    public void ToggleArchive(LocalPhoto photo)
    {
        LocalPhoto toggled;
        lock (_lock)
        {
            var index = _photos.FindIndex(p => p.Id == photo.Id);
            if (index < 0)
            {
                return;
            }
            toggled = _photos[index] = Library.SetArchived(_photos[index], !_photos[index].Archived);
        }
        Notify();
        if (!IsWorkspace)
        {
            // Archive changes are shared only in the personal space.
            Share([new OutgoingChange(photo.Id, toggled.Archived ? ChangeKind.Archive : ChangeKind.Unarchive)]);
        }
    }

    public void Delete(LocalPhoto photo)
    {
        // Recorded as deleted before the file goes, so an arrival being saved at the same moment
        // is refused by RefusesAdd.
        Tombstone([photo.Id]);
        Library.Delete(photo);
        ForgetRelay(photo.Id);
        lock (_lock)
        {
            _photos = _photos.Where(p => p.Id != photo.Id).ToList();
            Settings.Uploads.Remove(photo.Id);
        }
        Settings.Save();
        Notify();
        // In a workspace, a member's delete of someone else's item stays local.
        if (CanDeleteForEveryone(photo))
        {
            Share([new OutgoingChange(photo.Id, ChangeKind.Delete)]);
        }
    }

    public void SetArchived(IEnumerable<LocalPhoto> photos, bool archived)
    {
        var changes = new List<OutgoingChange>();
        lock (_lock)
        {
            foreach (var photo in photos)
            {
                var index = _photos.FindIndex(p => p.Id == photo.Id);
                if (index >= 0 && _photos[index].Archived != archived)
                {
                    _photos[index] = Library.SetArchived(_photos[index], archived);
                    changes.Add(new OutgoingChange(photo.Id, archived ? ChangeKind.Archive : ChangeKind.Unarchive));
                }
            }
        }
        if (changes.Count == 0)
        {
            return;
        }
        Notify();
        if (!IsWorkspace)
        {
            Share(changes);
        }
    }

    public void Delete(IEnumerable<LocalPhoto> photos)
    {
        var list = photos.ToList();
        if (list.Count == 0)
        {
            return;
        }
        var ids = list.Select(p => p.Id).ToHashSet();
        Tombstone(ids);
        list.ForEach(Library.Delete);
        lock (_lock)
        {
            _photos = _photos.Where(p => !ids.Contains(p.Id)).ToList();
            foreach (var id in ids)
            {
                Settings.Uploads.Remove(id);
                ForgetRelay(id);
            }
        }
        Settings.Save();
        Notify();
        Share(list.Where(CanDeleteForEveryone).Select(p => new OutgoingChange(p.Id, ChangeKind.Delete)));
    }

    /// <summary>Deletes everything, or everything but the archived items.</summary>
    public void ClearAll(bool keepArchived = true)
    {
        List<LocalPhoto> removed;
        lock (_lock)
        {
            removed = _photos.Where(p => !keepArchived || !p.Archived).ToList();
            _photos = keepArchived ? _photos.Where(p => p.Archived).ToList() : [];
            foreach (var photo in removed)
            {
                Settings.Uploads.Remove(photo.Id);
                ForgetRelay(photo.Id);
            }
        }
        Tombstone(removed.Select(p => p.Id));
        removed.ForEach(Library.Delete);
        Settings.Save();
        Notify();
        Share(removed.Where(CanDeleteForEveryone).Select(p => new OutgoingChange(p.Id, ChangeKind.Delete)));
    }

    /// <summary>Deletes the items older than the retention period, when auto-delete is on.</summary>
    public void PurgeExpired()
    {
        if (!Settings.AutoDelete) return;
        List<LocalPhoto> removed;
        // Doesn't wait for a running move, because this is called synchronously from Start and
        // SetAutoDelete.
        using (var use = TryUseLibrary())
        {
            if (use is null)
            {
                return; // the photos are being moved; a later pass does this
            }
            // The cutoff is the retention period back from now. With 30 days, items created more
            // than 30 days ago go.
            removed = Library.Purge(DateTimeOffset.UtcNow.AddDays(-RetentionDays));
        }
        if (removed.Count == 0)
        {
            return;
        }
        var ids = removed.Select(p => p.Id).ToHashSet();
        Tombstone(ids);
        foreach (var id in ids)
        {
            ForgetRelay(id);
        }
        lock (_lock)
        {
            _photos = _photos.Where(p => !ids.Contains(p.Id)).ToList();
        }
        Notify();
        Share(removed.Where(CanDeleteForEveryone).Select(p => new OutgoingChange(p.Id, ChangeKind.Delete)));
    }

    public int? DaysLeft(LocalPhoto photo)
    {
        if (!Settings.AutoDelete || photo.Archived) return null;
        // Age is cut to whole days and the result never goes below zero. With 30 days and an age
        // of 29.9 days this gives 1; with an age of 31 days, 0.
        return Math.Max(0, RetentionDays - (int)(DateTimeOffset.UtcNow - photo.CreatedAt).TotalDays);
    }

    /// <summary>
    /// Zero or fewer days selects nothing, and items whose file is missing are left out.
    /// </summary>
    public List<LocalPhoto> ExpiredItems(int days) => days <= 0 ? [] :
        [.. Photos.Where(p => !p.Archived && !p.FileMissing && p.CreatedAt < DateTimeOffset.UtcNow.AddDays(-days))];

    /// <summary>
    /// Zero means auto-delete is off.
    /// </summary>
    public int KeepDays => Settings.AutoDelete ? RetentionDays : 0;
    public void ApplyKeepDays(int days)
    {
        // Zero or less turns auto-delete off and leaves the stored retention as it was.
        if (days > 0) Settings.RetentionDays = days;
        SetAutoDelete(days > 0);
    }

    public void SetAutoDelete(bool on)
    {
        Settings.AutoDelete = on;
        Settings.Save();
        if (on) PurgeExpired();    // turning it on now: anything past its time goes now,
                                   // not at the next wake-up — "now" means now
        Notify();
    }

    public void SetPreference(Action<Settings> change)
    {
        change(Settings);
        Settings.Save();
        Notify();
    }

    /// <summary>
    /// Moves the library to another folder. Nothing else reads the library until the move
    /// is over; a move waits for one already running.
    /// </summary>
    public async Task<int> MovePhotos(string folder)
    {
        TaskCompletionSource moving;
        Task idle;
        while (true)
        {
            Task? other;
            lock (_lock)
            {
                other = _moving?.Task;
                if (other is null)
                {
                    // Continuations run asynchronously, so waiting readers don't resume inside
                    // this lock or this method.
                    moving = _moving = new(TaskCreationOptions.RunContinuationsAsynchronously);
                    // _idle is created under the same lock that sets _moving. From then on no new
                    // reader can enter, so the reader count can only fall, and the last LibraryUse
                    // to leave completes it. With no readers at all there is nothing to wait for.
                    _idle = _libraryUsers == 0 ? null : new(TaskCreationOptions.RunContinuationsAsynchronously);
                    idle = _idle?.Task ?? Task.CompletedTask;
                    break;
                }
            }
            // Waits for the running move to finish, then checks again.
            await other; // only one move at a time
        }
        try
        {
            await idle;
            var old = Library;
            var moved = await Task.Run(() => old.MoveTo(folder));
            // A positive result keeps the current library and folder setting and only reloads the
            // list. Otherwise the library is rebuilt on the new folder and the choice is saved.
            if (moved > 0)
            {
                var kept = old.LoadAll(false);
                lock (_lock) _photos = kept;
                Notify();
                return moved;
            }
            Library = NewLibrary(old.InternalDirectory, folder);
            Settings.PhotosFolder = folder;
            Settings.Save();
            var all = Library.LoadAll(false);
            lock (_lock) _photos = all;
            Notify();
            return moved;
        }
        finally
        {
            // Cleared in finally, so readers are let in again even if the move throws.
            lock (_lock) { _moving = null; _idle = null; }
            moving.TrySetResult(); // waiting readers can use the library again
        }
    }

    /// <summary>
    /// Whether deleting this item also deletes it for everyone else: always in the personal
    /// space; in a workspace for its owner, or for items this member's devices sent.
    /// </summary>
    public bool CanDeleteForEveryone(LocalPhoto photo)
    {
        if (!IsWorkspace || (Info?.IsOwner ?? false))
        {
            return true;
        }
        // An item with no sender was added on this computer and counts as this member's own.
        if (photo.Sender is not { } sender)
        {
            return true;
        }
        // Without workspace info, the delete stays local.
        return Info?.Me?.Devices.Any(d => d.Id == sender) ?? false;
    }

    /// <summary>Who sent a workspace item, when it wasn't one of this member's own devices.</summary>
    public string? SenderName(LocalPhoto photo)
    {
        if (!IsWorkspace || photo.Sender is not { } sender || (Info?.Me?.Devices.Any(d => d.Id == sender) ?? false))
        {
            return null;
        }
        // A sender no longer among the members is shown as "Former Member".
        return Info?.MemberName(sender) ?? "Former Member";
    }

    public async Task RefreshInfo()
    {
        if (!IsWorkspace || _credentials is not { } creds)
        {
            return;
        }
        try
        {
            var info = await new SyncApi(creds).Workspace();
            OnContext(() =>
            {
                Info = info;
                Name = info.Name;
                Notify();
            });
        }
        catch (HttpFailure failure) when (failure.Status == 401)
        {
            OnContext(() => Removed?.Invoke());
        }
        catch
        {
        }
    }

    public void ShutDown()
    {
        _syncCancel?.Cancel();
        _pairingCancel?.Cancel();
        lock (_lock)
        {
            // Cleared under the lock, so sends and hand-overs still running see the change and
            // stop applying their results.
            _credentials = null;
        }
    }

    /// <summary>
    /// Records whether the connection is up. <see cref="LooksOnline"/> only turns false after
    /// <see cref="ReconnectGrace"/> without a connection.
    /// </summary>
    private void SetOnline(bool online)
    {
        OnContext(() =>
        {
            // Nothing happens when the state doesn't change, so a running grace timer isn't
            // restarted. IsOnline starts false, so a first failure before any connection still
            // starts one.
            if (IsOnline == online && (online || _grace is { IsCancellationRequested: false }))
            {
                return;
            }
            IsOnline = online;
            _grace?.Cancel();
            if (online)
            {
                LooksOnline = true;
            }
            else
            {
                // Each drop starts its own timer. For example, if the connection drops at 0 s and
                // returns at 6 s, LooksOnline stays true; still down at 10 s, it turns false.
                var grace = _grace = new CancellationTokenSource();
                Task.Delay(ReconnectGrace, grace.Token).ContinueWith(task =>
                {
                    if (task.IsCanceled)
                    {
                        return;
                    }
                    OnContext(() =>
                    {
                        // Checked again on the context, because the cancel may come after the
                        // delay has already finished.
                        if (!IsOnline && !grace.IsCancellationRequested)
                        {
                            LooksOnline = false;
                            Notify();
                        }
                    });
                }, TaskScheduler.Default);
            }
            Notify();
        });
    }

    private void Notify() => OnContext(() => Changed?.Invoke());

    /// <summary>Runs the action on the context the engine was created on.</summary>
    private void OnContext(Action action)
    {
        // Without a captured context, or when already on it, the action runs inline on the calling
        // thread.
        if (_context is null || ReferenceEquals(SynchronizationContext.Current, _context))
        {
            action();
            return;
        }
        _context.Post(_ => action(), null);
    }

    private static async Task<T?> TryGet<T>(Func<Task<T>> work)
    {
        try
        {
            return await work();
        }
        catch
        {
            // Any failure gives the default, null for reference types, and callers treat that as
            // no answer.
            return default;
        }
    }

    private static string Describe(Exception error) => error switch
    {
        HttpFailure failure => $"The server answered with an error ({failure.Status}).",
        HttpRequestException => "Couldn't reach the BelraTix server. Check the internet connection.",
        _ => "Couldn't reach the BelraTix server.",
    };

    /// <summary>One reader's hold on the library; the last one out lets a waiting move go ahead.</summary>
    private sealed class LibraryUse : IDisposable
    {
        private readonly SyncEngine _engine;
        private int _done;

        public LibraryUse(SyncEngine engine)
        {
            _engine = engine;
        }

        public void Dispose()
        {
            // Dispose may be called more than once; only the first call lowers the reader count.
            if (Interlocked.Exchange(ref _done, 1) == 1)
            {
                return;
            }
            lock (_engine._lock)
            {
                // Reaching zero completes _idle, which is non-null only while a move is waiting
                // for readers to leave.
                if (--_engine._libraryUsers == 0)
                {
                    _engine._idle?.TrySetResult();
                }
            }
        }
    }
}
