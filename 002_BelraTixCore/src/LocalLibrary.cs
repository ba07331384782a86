using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace BelraTix.Core;

/// <summary>
/// The library folder the app manages. Every item is a file in the folder the user picked, sorted into a
/// sub-folder by kind. A small JSON file in the internal folder holds what the file does not: the date,
/// whether it's archived, its kind, content hashes and sender. A cached thumbnail sits next to it. A hidden
/// marker file in the photos folder marks that folder as a library of the app.
/// </summary>
public sealed class LocalLibrary
{
    public const string MarkerName = ".belratix-library";
    // A lost folder is assumed when at least this many items, and more than half of them, are missing at once.
    public const int MassMissing = 10;

    private readonly Action<IReadOnlyCollection<Guid>>? _forgotten;

    // A free name is chosen and taken in one step, so two items saved at once (an arrival beside an
    // import, in the same second) never get the same file.
    private static readonly Lock Naming = new();

    /// <summary>
    /// SHA-256 as 64 lowercase hex characters; HasContent compares these strings exactly, so any
    /// other casing would never match.
    /// </summary>
    public static string ContentHash(byte[] data)
        => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>
    /// Whether any of the given content hashes is already in the library. Metadata written without
    /// hashes gets them computed from its file and saved.
    /// </summary>
    public bool HasContent(params string[] hashes)
    {
        // Duplicate hashes collapse. With no hashes nothing can match, but the scan still runs and
        // still backfills missing hashes.
        var wanted = new HashSet<string>(hashes);
        foreach (var json in Directory.EnumerateFiles(InternalDirectory, "*.json"))
        {
            // Only metadata named by an item id is considered; other .json files in the folder are
            // ignored.
            if (!Guid.TryParse(Path.GetFileNameWithoutExtension(json), out var id))
            {
                continue;
            }
            var meta = ReadMeta(id);
            if (meta is null)
            {
                continue;
            }
            if (meta.Hashes is null)
            {
                // Metadata without hashes is hashed from its current file. If the file is gone,
                // the item can't match.
                var receivedPhoto = Path.Combine(PhotosDirectory, meta.FileName);
                if (!File.Exists(receivedPhoto))
                {
                    continue;
                }
                try
                {
                    // Only the stored file's hash is rebuilt; an original hash that Save would
                    // have kept alongside can't be recovered here.
                    meta = meta with { Hashes = [ContentHash(File.ReadAllBytes(receivedPhoto))] };
                    // Saved so the file is read only once. A read or write failure skips this item
                    // for this query.
                    WriteMeta(id, meta);
                }
                catch
                {
                    continue;
                }
            }
            if (meta.Hashes.Any(wanted.Contains))
            {
                return true;
            }
        }

        return false;
    }

    private static string MarkerPath(string photosDirectory) => Path.Combine(photosDirectory, MarkerName);

    private bool HasMarker => File.Exists(MarkerPath(PhotosDirectory));

    /// <summary>
    /// Never overwrites an existing marker. Failures are swallowed so a read-only folder doesn't
    /// stop the library; the marker is then just absent.
    /// </summary>
    private static void WriteMarker(string photosDirectory)
    {
        var marker = MarkerPath(photosDirectory);
        try
        {
            if (File.Exists(marker))
            {
                return;
            }
            File.WriteAllText(
                marker,
                "This folder is a BelraTix library. Deleting this file doesn't delete anything.\r\n");
            if (OperatingSystem.IsWindows())
            {
                // Only Windows gets the Hidden attribute.
                File.SetAttributes(marker, File.GetAttributes(marker) | FileAttributes.Hidden);
            }
        }
        catch
        {
        }
    }

    public string InternalDirectory { get; }

    /// <summary>The user-chosen folder that holds the items' files.</summary>
    public string PhotosDirectory { get; }

    /// <summary>
    /// The metadata and thumbnail share the lowercase id stem, which LoadAll and HasContent parse
    /// back with Guid.TryParse.
    /// </summary>
    private string MetaPath(Guid id) => Path.Combine(InternalDirectory, Stem(id) + ".json");

    private string ThumbPath(Guid id) => Path.Combine(InternalDirectory, Stem(id) + ".thumb.jpg");

    private static string Stem(Guid id) => id.ToString().ToLowerInvariant();

    // Checked before pruning or reorganizing, so a photos folder on a removed drive doesn't look as if
    // every item had been deleted.
    private bool FolderReachable => Directory.Exists(PhotosDirectory);

    // Items whose mark has been checked since launch; also the lock around marking.
    private readonly HashSet<Guid> _markChecked = [];

    /// <summary>Items whose mark couldn't be applied (the folder's volume may not support it), so the failure is logged once.</summary>
    private readonly HashSet<Guid> _unmarked = [];

    /// <param name="forgotten">Called with the ids of items pruned from the metadata because their files were gone from the photos folder.</param>
    public LocalLibrary(string internalDirectory, string photosDirectory, Action<IReadOnlyCollection<Guid>>? forgotten = null)
    {
        InternalDirectory = internalDirectory;
        PhotosDirectory = photosDirectory;
        _forgotten = forgotten;
        // The internal folder must exist, so a failure here throws. The photos folder below may be
        // unavailable (removed drive); that leaves FolderReachable false, which blocks pruning.
        Directory.CreateDirectory(internalDirectory);
        try
        {
            Directory.CreateDirectory(photosDirectory);
        }
        catch
        {
        }
        // A library with no items yet gets its marker right away.
        if (!Directory.EnumerateFiles(internalDirectory, "*.json").Any())
        {
            WriteMarker(photosDirectory);
        }
    }

    /// <summary>Whether the item is in the library (any kind of item).</summary>
    public bool Contains(Guid id) => File.Exists(MetaPath(id));

    /// <summary>Keeps a photo and its thumbnail, setting the file's date to <paramref name="createdAt"/>.</summary>
    /// <returns>The saved item.</returns>
    public LocalPhoto Save(Guid id, DateTimeOffset createdAt, byte[] jpeg, byte[] thumb, bool archived = false, string? originalHash = null, Guid? sender = null)
    {
        var kind = Folder("Photos");
        string name, path;
        lock (Naming)
        {
            name = Path.Combine("Photos", UniqueName(createdAt, kind));
            path = Path.Combine(PhotosDirectory, name);
            // File, then thumbnail, then metadata: if the process stops midway, no metadata points at
            // a file that was never written.
            Storage.WriteAtomic(path, jpeg);
        }
        File.SetCreationTime(path, createdAt.LocalDateTime);
        File.SetLastWriteTime(path, createdAt.LocalDateTime);

        Storage.WriteAtomic(ThumbPath(id), thumb);
        // Kind null marks a photo. The original's hash is kept beside the JPEG's so HasContent
        // recognizes either.
        WriteMeta(id, new Meta(createdAt, archived, name, null, originalHash is null
            ? [ContentHash(jpeg)]
            : [ContentHash(jpeg), originalHash], sender));
        // No mark is applied here even with a sender; ShouldBeMarked is true for any sender, so
        // the next LoadAll checks and applies it.
        return new LocalPhoto(id, createdAt, path, ThumbPath(id), archived, FileMissing: false, IsFile: false, DisplayName: null, Sender: sender, Unmarked: false);
    }

    /// <summary>Keeps a file under its sanitized name in its kind's sub-folder, with a thumbnail.</summary>
    /// <param name="sender">Who sent it (null: this device); received files get the Mark of the Web.</param>
    public LocalPhoto SaveFile(Guid id, DateTimeOffset createdAt, string name, byte[] data, byte[] thumb, Guid? sender = null, bool fromAnotherDevice = false)
    {
        var safe = FileNames.Safe(name, "File");
        var kind = LibraryFolder.For(safe);
        string stored, path;
        lock (Naming)
        {
            // A clash adds a number before the extension: "a.pdf", then "a 2.pdf", "a 3.pdf".
            stored = Path.Combine(kind, UniqueFileName(safe, Folder(kind)));
            path = Path.Combine(PhotosDirectory, stored);
            Storage.WriteAtomic(path, data);
        }
        var markMissing = false;
        var incoming = fromAnotherDevice || sender is not null;
        if (incoming)
        {
            // check: false always tries to apply, and still records the id, so the listing this
            // launch reuses this outcome.
            markMissing = !Mark(id, path, check: false);
        }
        Storage.WriteAtomic(ThumbPath(id), thumb);
        // Received is true only for fromAnotherDevice, Imported only for local files. So
        // ShouldBeMarked holds for every incoming file and not for a local import.
        WriteMeta(id, new Meta(createdAt, false, stored, "file", [ContentHash(data)], sender,
            fromAnotherDevice ? true : null, incoming ? null : true));
        return new LocalPhoto(id, createdAt, path, ThumbPath(id), Archived: false, FileMissing: false, IsFile: true, DisplayName: Path.GetFileName(stored), Sender: sender, Unmarked: markMissing);
    }

    /// <summary>Lists the items, newest first. With <paramref name="prune"/>, items whose files are gone are dropped from the metadata, unless the folder looks replaced or lost; MoveTo reads without pruning.</summary>
    public List<LocalPhoto> LoadAll(bool prune = true)
    {
        var present = FolderReachable;
        var marked = present && HasMarker;
        // Everything is collected first so the missing count is known before anything is deleted.
        var entries = new List<(string Json, Guid Id, Meta Meta, string Photo, bool Missing)>();
        foreach (var json in Directory.EnumerateFiles(InternalDirectory, "*.json"))
        {
            if (!Guid.TryParse(Path.GetFileNameWithoutExtension(json), out var id))
            {
                continue;
            }
            var meta = ReadMeta(id);
            if (meta is null)
            {
                continue;
            }
            var photoPath = Path.Combine(PhotosDirectory, meta.FileName);
            entries.Add((json, id, meta, photoPath, !File.Exists(photoPath)));
        }
        var missingCount = entries.Count(e => e.Missing);
        // missingSoon counts the items whose files are present.
        var missingSoon = entries.Count - missingCount;
        // A folder without a marker that still holds at least half of the items is taken as the library and marked.
        if (present && !marked && missingSoon > 0 && missingSoon * 2 >= entries.Count)
        {
            WriteMarker(PhotosDirectory);
            // Re-read, since WriteMarker swallows failures.
            marked = HasMarker;
        }
        // Every item missing, or at least MassMissing and more than half of them, looks like a lost folder rather than deletions: nothing is pruned then.
        var massLoss = missingCount > 1 && (missingCount == entries.Count || (missingCount >= MassMissing && missingCount * 2 > entries.Count));
        var deleteMissing = prune && present && marked && !massLoss;
        // An unreachable folder is not logged here; it is only kept.
        if (missingCount > 0 && prune && present && !deleteMissing)
        {
            CoreLog.Warning(
                "Library",
                marked
                    ? $"{missingCount} of {entries.Count} items are missing from the photos folder at once; kept, in case the folder is only unavailable."
                    : $"{missingCount} of {entries.Count} items are missing and the photos folder has no {MarkerName} (replaced or not synced yet?); kept.");
        }

        var list = new List<LocalPhoto>();
        var forgotten = new List<Guid>();
        foreach (var entry in entries)
        {
            var (json, id, meta, photoPath, missing) = entry;
            if (missing && deleteMissing)
            {
                // The file is already gone; only its metadata and thumbnail remain to remove.
                TryDelete(json);
                TryDelete(ThumbPath(id));
                forgotten.Add(id);
                continue;
            }
            var file = meta.Kind == "file";
            // Items that should carry the Mark of the Web are checked once per launch; a failure is reported on the item.
            var markFailed = !missing && meta.ShouldBeMarked && !Mark(id, photoPath, check: true);
            list.Add(new LocalPhoto(
                id,
                meta.CreatedAt,
                photoPath,
                ThumbPath(id),
                Archived: meta.Archived,
                FileMissing: missing,
                IsFile: file,
                DisplayName: file ? Path.GetFileName(meta.FileName) : null,
                Sender: meta.Sender,
                Unmarked: markFailed));
        }
        // The owner is told which items were pruned.
        if (forgotten.Count > 0)
        {
            // Called once, with every pruned id, and only if there are any.
            _forgotten?.Invoke(forgotten);
        }
        // Directory enumeration order isn't defined, so the order comes only from this sort.
        return list.OrderByDescending(p => p.CreatedAt).ToList();
    }

    public void Delete(LocalPhoto photo)
    {
        TryDelete(photo.PhotoPath);
        TryDelete(ThumbPath(photo.Id));
        // Metadata goes last, so a stop midway leaves a listed item rather than an untracked file.
        TryDelete(MetaPath(photo.Id));
    }

    /// <summary>Changes whether an item is archived in its metadata.</summary>
    public LocalPhoto SetArchived(LocalPhoto photo, bool archived)
    {
        // Unreadable or absent metadata is left alone; the returned copy has the new value either
        // way.
        var meta = ReadMeta(photo.Id);
        if (meta is not null)
        {
            WriteMeta(photo.Id, meta with { Archived = archived });
        }
        return photo with { Archived = archived };
    }

    /// <summary>Deletes the items that are not archived, whose files are present, and that are older than the given date.</summary>
    /// <returns>The deleted items.</returns>
    public List<LocalPhoto> Purge(DateTimeOffset cutoff)
    {
        // Nothing is deleted from an unreachable folder. LoadAll below also prunes.
        if (!FolderReachable)
        {
            return [];
        }
        // Strictly older than the cutoff; archived and missing items are never deleted.
        var targets = LoadAll().Where(p => !p.Archived && !p.FileMissing && p.CreatedAt < cutoff).ToList();
        targets.ForEach(Delete);
        return targets;
    }

    /// <summary>Moves every item's file under <paramref name="newDirectory"/>, into its kind's sub-folder, and points its metadata there.</summary>
    /// <returns>The number of items that couldn't be moved; then the ones already moved are moved back.</returns>
    public int MoveTo(string newDirectory)
    {
        Directory.CreateDirectory(newDirectory);
        var failures = 0;
        var moved = new List<(Guid Id, Meta Meta, string From, string To)>();
        // No pruning during a move. Missing items are skipped and keep their old relative names.
        foreach (var photo in LoadAll(prune: false).Where(p => !p.FileMissing))
        {
            // Re-read because LocalPhoto lacks the kind and hashes needed to rebuild the metadata.
            var meta = ReadMeta(photo.Id);
            if (meta is null)
            {
                continue;
            }
            var folder = KindFolder(meta);
            var destination = Path.Combine(newDirectory, folder);
            try
            {
                Directory.CreateDirectory(destination);
                // Root-level items also land in their kind's sub-folder. The name is made unique
                // in the destination.
                var name = Path.Combine(folder, meta.Kind == "file" ? UniqueFileName(Path.GetFileName(meta.FileName), destination) : UniqueName(meta.CreatedAt, destination));
                var path = Path.Combine(newDirectory, name);
                File.Move(photo.PhotoPath, path);
                // Recorded before the metadata write, so a failing write still gets the file moved
                // back.
                moved.Add((photo.Id, meta, photo.PhotoPath, path));
                WriteMeta(photo.Id, meta with { FileName = name });
            }
            catch
            {
                failures++;
            }
        }
        // The new folder is marked only when every item moved.
        if (failures == 0)
        {
            WriteMarker(newDirectory);
            return 0;
        }
        // Something didn't move: put the moved ones back so the items aren't split between two folders.
        foreach (var (id, meta, from, to) in moved)
        {
            bool undone;
            try
            {
                File.Move(to, from);
                undone = true;
            }
            catch
            {
                undone = false;
            }
            try
            {
                // If the file couldn't go back, the metadata gets its absolute new path.
                // Path.Combine returns a rooted second argument as is, so the item is still found
                // there.
                WriteMeta(id, undone ? meta : meta with { FileName = to });
            }
            catch
            {
            }
        }
        return failures;
    }

    /// <summary>Moves the items stored at the photos folder's root into their kind's sub-folder.</summary>
    /// <returns>The number moved.</returns>
    public int OrganizeIntoFolders()
    {
        if (!FolderReachable)
        {
            return 0;
        }
        var moved = 0;
        foreach (var photo in LoadAll().Where(p => !p.FileMissing))
        {
            var meta = ReadMeta(photo.Id);
            // Either separator counts, since the metadata may have been written on another system.
            // Only items at the root are moved.
            if (meta is null || meta.FileName.Contains('/') || meta.FileName.Contains('\\'))
            {
                continue;
            }
            var folder = KindFolder(meta);
            var directory = Folder(folder);
            var name = Path.Combine(folder, meta.Kind == "file" ? UniqueFileName(meta.FileName, directory) : UniqueName(meta.CreatedAt, directory));
            try
            {
                // A failed move leaves both the file and its metadata as they were.
                File.Move(photo.PhotoPath, Path.Combine(PhotosDirectory, name));
                WriteMeta(photo.Id, meta with { FileName = name });
                moved++;
            }
            catch
            {
            }
        }
        return moved;
    }

    // Applies the Mark of the Web to a received file; with check, only once per launch and only if it isn't there yet.
    private bool Mark(Guid id, string path, bool check)
    {
        // This lock also guards _unmarked.
        lock (_markChecked)
        {
            // Later checked calls return the cached outcome without touching the disk.
            if (check && !_markChecked.Add(id))
            {
                // Already checked this launch: report the earlier outcome.
                return !_unmarked.Contains(id);
            }
            // An unchecked call records the id too, so a later checked call this launch reuses its
            // outcome.
            _markChecked.Add(id);
            if (check && MarkOfTheWeb.IsApplied(path))
            {
                return true;
            }
            DateTime? received = null;
            // The date is kept only when checking an existing file; a freshly saved file has none
            // worth keeping.
            if (check)
            {
                try
                {
                    received = File.GetLastWriteTimeUtc(path);
                }
                catch
                {
                }
            }
            if (MarkOfTheWeb.TryApply(path, "https://api.vendor.example/"))
            {
                // Applying the mark may touch the file: keep its date.
                if (received is { } ok)
                {
                    try
                    {
                        File.SetLastWriteTimeUtc(path, ok);
                    }
                    catch
                    {
                    }
                }
                // Cleared so an earlier failure no longer counts.
                _unmarked.Remove(id);
                return true;
            }
            // Logged once per item per launch.
            if (_unmarked.Add(id))
            {
                CoreLog.Warning("Mark of the Web", $"Couldn't mark received item {id} as downloaded (the folder's volume may not support it); opening a risky type will ask first.");
            }
            return false;
        }
    }

    private static string KindFolder(Meta meta) =>
        meta.Kind == "file" ? LibraryFolder.For(meta.FileName) : "Photos";

    /// <summary>Subdirectory in the library, created if it doesn't already exist.</summary>
    private string Folder(string name)
    {
        var directory = Path.Combine(PhotosDirectory, name);
        Directory.CreateDirectory(directory);
        return directory;
    }

    private static string UniqueName(DateTimeOffset date, string directory)
    {
        var name = PhotoName.File(date);
        var file = name + ".jpg";
        // The unsuffixed name is the first choice, so numbering starts at 2: "N.jpg", "N 2.jpg",
        // "N 3.jpg".
        for (var suffix = 2; File.Exists(Path.Combine(directory, file)); suffix++)
        {
            // Photos taken at the same time
            file = $"{name} {suffix}.jpg";
        }
        return file;
    }

    private static string UniqueFileName(string name, string directory)
    {
        var stem = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        var file = name;
        for (var suffix = 2; File.Exists(Path.Combine(directory, file)); suffix++)
        {
            file = $"{stem} {suffix}{ext}";
        }
        return file;
    }

    // A broken .json is skipped rather than failing the listing.
    private Meta? ReadMeta(Guid id)
    {
        try
        {
            // Any read or parse failure yields null.
            return JsonSerializer.Deserialize<Meta>(File.ReadAllBytes(MetaPath(id)), Json.Options);
        }
        catch
        {
            return null;
        }
    }

    private void WriteMeta(Guid id, Meta meta) =>
        Storage.WriteAtomic(MetaPath(id), JsonSerializer.SerializeToUtf8Bytes(meta, Json.Options));

    private static void TryDelete(string path)
    {
        try
        {
            // A file that doesn't exist is no error for File.Delete; other failures are ignored.
            File.Delete(path);
        }
        catch
        {
        }
    }

    // FileName is relative to the photos folder. Kind "file" is an ordinary file; null is a photo.
    // Hashes are the content digests of the item (null: written before hashes were kept; rebuilt when needed).
    // Sender is who sent the item (null: this device). Received is set on files received from another device;
    // Imported on files this device added itself.
    private sealed record Meta(DateTimeOffset CreatedAt, bool Archived, string FileName, string? Kind = null, string[]? Hashes = null, Guid? Sender = null, bool? Received = null, bool? Imported = null)
    {
        // Items from a sender, received items and files not added on this device get the Mark of the Web.
        public bool ShouldBeMarked => Sender is not null || Received == true || Kind == "file" && Imported != true;
    }
}
