namespace BelraTix.Core;

/// <summary>
/// The engine's other half: catching up with the server's change log, and the drain that sends
/// the upload queue.
/// </summary>
public sealed partial class SyncEngine
{
    /// <summary>How many changes one request asks for; a shorter page is the last.</summary>
    private const int ChangesPage = 200;

    /// <summary>
    /// Applies the server's changes after <see cref="Settings.ChangeSeq"/>, in order, saving the
    /// sequence as it goes; then tries the changes set aside. One catch-up runs at a time, and a
    /// request made meanwhile makes it look again.
    /// </summary>
    private async Task CatchUp(SyncApi api, PhotoCipher cipher, Guid me, bool live)
    {
        _catchUpGate.Ask();
        await _catchingUp.WaitAsync();
        try
        {
            // A backlog from a connection last live more than QuietAfter ago arrives without a
            // notice for every old item.
            _quiet = !live && Settings.LastLive is { } last && DateTimeOffset.UtcNow - last > QuietAfter;
            while (_catchUpGate.Take())
            {
                IReadOnlyList<LibraryChange> page;
                do
                {
                    page = await api.Changes(Settings.ChangeSeq, ChangesPage);
                    foreach (var change in page)
                    {
                        await CatchUpOne(change, api, cipher, me);
                        lock (_lock)
                        {
                            // Signed out or switched meanwhile: the sequence of the old space is
                            // not saved over the new one's, nothing more of it is applied, and the
                            // request stays for the next catch-up.
                            if (_credentials?.DeviceId != me)
                            {
                                _catchUpGate.Ask();
                                return;
                            }
                            Settings.ChangeSeq = change.Seq;
                        }
                        Settings.Save();
                    }
                }
                while (page.Count == ChangesPage);
            }
            var round = _lastRetry;
            await RetrySetAside(api, cipher, me);
            // A round ran: what is still set aside failed once more.
            if (_lastRetry != round)
            {
                _retryLater.Tried();
            }
        }
        finally
        {
            _quiet = false;
            _catchingUp.Release();
        }
    }

    /// <summary>Applies one change from the log; one that fails is set aside for later.</summary>
    private async Task CatchUpOne(LibraryChange change, SyncApi api, PhotoCipher cipher, Guid me)
    {
        try
        {
            if (change.Kind is ChangeKind.Archive or ChangeKind.Unarchive)
            {
                // Archive state is shared only in the personal space; this device's own changes
                // are already applied here.
                if (!IsWorkspace && change.DeviceId != me)
                {
                    SetArchivedLocally(change.PhotoId, change.Kind == ChangeKind.Archive);
                }
                return;
            }
            await Apply(change, api, cipher, me);
        }
        catch (HttpFailure failure) when (failure.Status == 401)
        {
            // Passed up to end the listening loop.
            throw;
        }
        catch
        {
            _retryLater.Add(change);
        }
    }

    /// <summary>
    /// Sends the upload queue in order, then waits for a kick. Ends when the credentials change
    /// or the server no longer accepts them.
    /// </summary>
    private async Task DrainUploads(Credentials creds)
    {
        var delay = Backoff.First;
        // Items that couldn't be read or were refused stay queued for the next run, without
        // holding up the rest.
        var skipped = new HashSet<Guid>();
        while (_credentials == creds)
        {
            Guid? next;
            lock (_lock)
            {
                next = Settings.Uploads.Where(id => !skipped.Contains(id)).Select(id => (Guid?)id).FirstOrDefault();
            }
            if (next is not { } id)
            {
                await _uploadWake.WaitAsync();
                skipped.Clear();
                continue;
            }
            Outgoing? item;
            try
            {
                item = await Prepare(creds, id);
            }
            catch (Exception error)
            {
                CoreLog.Warning("Upload", $"Couldn't read {id} to send it ({error.Message}); it stays queued.");
                skipped.Add(id);
                continue;
            }
            if (item is null)
            {
                // No longer in the library.
                DoneUploading(id, creds);
                continue;
            }
            try
            {
                // The photo is null only for a saved envelope whose item was forgotten while
                // sending; it is still sent.
                await Upload(creds, id, item.Envelope, item.CreatedAt, item.Kind, item.Photo!, item.Video);
            }
            catch (HttpFailure failure) when (failure.Status == 401)
            {
                return;
            }
            catch (Exception error) when (Backoff.IsTransient(error))
            {
                // The same item again after the pause; a kick cuts the pause short.
                await _uploadWake.WaitAsync(Backoff.PauseFor(error, Backoff.Jittered(delay)));
                delay = Backoff.Next(delay);
                continue;
            }
            catch (Exception error)
            {
                CoreLog.Warning("Upload", $"Couldn't send {id} ({error.Message}); it stays queued.");
                skipped.Add(id);
                continue;
            }
            delay = Backoff.First;
            DoneUploading(id, creds);
        }
    }

    /// <summary>
    /// The envelope to send for a queued item: the one saved from a hand-over, or one sealed from
    /// the library. Null when the item is gone.
    /// </summary>
    private async Task<Outgoing?> Prepare(Credentials creds, Guid id)
    {
        using (await UseLibrary())
        {
            return await Task.Run(() =>
            {
                LocalPhoto? photo;
                lock (_lock)
                {
                    photo = _photos.FirstOrDefault(p => p.Id == id);
                }
                var relay = RelayPath(id);
                if (File.Exists(relay))
                {
                    return new Outgoing(
                        File.ReadAllBytes(relay), photo?.CreatedAt ?? File.GetLastWriteTimeUtc(relay), ItemKind.Photo,
                        false, photo);
                }
                if (photo is null)
                {
                    return null;
                }
                var cipher = new PhotoCipher(creds.Key);
                if (photo.IsFile)
                {
                    var name = photo.DisplayName ?? Path.GetFileName(photo.PhotoPath);
                    var (manifest, content) = FileTransfer.Seal(cipher, name, File.ReadAllBytes(photo.PhotoPath), id);
                    return new Outgoing(
                        Envelope.Encode(manifest, content), photo.CreatedAt, ItemKind.File, FileTransfer.IsVideo(name),
                        photo);
                }
                var thumb = cipher.Seal(File.ReadAllBytes(photo.ThumbPath), id, PhotoKind.Thumb);
                var jpeg = cipher.Seal(File.ReadAllBytes(photo.PhotoPath), id, PhotoKind.Photo);
                return new Outgoing(Envelope.Encode(thumb, jpeg), photo.CreatedAt, ItemKind.Photo, false, photo);
            });
        }
    }

    /// <summary>One queued item, sealed and ready to send.</summary>
    private sealed record Outgoing(
        byte[] Envelope, DateTimeOffset CreatedAt, ItemKind Kind, bool Video, LocalPhoto? Photo);
}
