/*
 * Checks SyncEngine.MovePhotos, which moves the library's files to a new folder only if every one
 * can go. Against a blocked folder it returns 1, puts back the file that had moved and leaves
 * PhotosFolder unchanged. Against a free folder it returns 0, and both the running engine and a
 * restarted one find all items there.
 */
namespace BelraTix.Core.Tests;

public class MovePhotosTests
{
    [Fact]
    public async Task The_library_moves_to_another_folder_whole_or_not_at_all()
    {
        await using var relay = await RelayHost.Start();
        using var pc = new Pc(relay.Url);
        await pc.Engine.ImportFiles([("beach.jpg", Sample.Jpeg(3)), ("trip.pdf", "%PDF-1.4 trip"u8.ToArray())]);
        var before = pc.Engine.Photos.ToDictionary(p => p.Id, p => p.PhotoPath);
        Assert.Equal(2, before.Count);
        var oldFolder = pc.Engine.Settings.PhotosFolder;

        // A folder where the photos can't go: the file that did move goes back and nothing changes.
        var blocked = Directory.CreateTempSubdirectory("belratix-blocked-").FullName;
        // A file named Photos takes the path where the photos' folder would go inside the target.
        File.WriteAllText(Path.Combine(blocked, "Photos"), "in the way");
        Assert.Equal(1, await pc.Engine.MovePhotos(blocked));
        Assert.Equal(oldFolder, pc.Engine.Settings.PhotosFolder);
        Assert.All(pc.Engine.Photos, p => Assert.True(p.PhotoPath == before[p.Id] && File.Exists(p.PhotoPath)));
        // Only the blocking file remains in the target, so no partial copies are left behind.
        Assert.Equal([Path.Combine(blocked, "Photos")], Directory.EnumerateFiles(blocked, "*", SearchOption.AllDirectories));

        var folder = Path.Combine(Directory.CreateTempSubdirectory("belratix-moved-").FullName, "My Photos");
        // The "My Photos" folder does not exist yet, so a successful move has to create it.
        Assert.Equal(0, await pc.Engine.MovePhotos(folder));
        Assert.Equal(folder, pc.Engine.Settings.PhotosFolder);
        // The old paths are gone, so the files were moved, not copied.
        Assert.All(before.Values, path => Assert.False(File.Exists(path)));

        // The items are kept there, also for the next start.
        using var again = new Pc(relay.Url, data: pc.Data);
        foreach (var engine in new[] { pc.Engine, again.Engine })
        {
            // Both sides are sorted, since the two engines may list items in different orders.
            Assert.Equal(before.Keys.Order(), engine.Photos.Select(p => p.Id).Order());
            Assert.All(engine.Photos, p => Assert.True(p.PhotoPath.StartsWith(folder) && File.Exists(p.PhotoPath)));
        }
    }
}
