/*
 * Checks end to end that items imported on a paired PC reach a phone through a relay and open with
 * the phone's cipher. Three items go in through ImportFiles and one JPEG through Import. The test
 * polls the phone's change feed for this PC's adds, then fetches each thumbnail and blob and opens
 * them according to the item kind.
 */
using ImageMagick;

namespace BelraTix.Core.Tests;

public class SendTests
{
    [Fact]
    public async Task Imported_pictures_files_and_notes_reach_the_phone_sealed_with_the_key()
    {
        await using var relay = await RelayHost.Start();
        using var pc = new Pc(relay.Url);
        var phone = await Phone.PairWith(pc);
        // Only adds that carry this PC's device id are counted from the phone's change feed.
        var me = pc.Engine.PairedCredentials!.DeviceId;

        using var png = new MagickImage(new MagickColor(200, 20, 90), 48, 32) { Format = MagickFormat.Png };
        var pdf = "%PDF-1.4 minutes"u8.ToArray();
        const string text = "Meet at 5 by the door";
        var note = TextNote.FileName(text);
        var (imported, _, _) = await pc.Engine.ImportFiles(
            [("Drawing.png", png.ToByteArray()), ("Minutes.pdf", pdf), (note, System.Text.Encoding.UTF8.GetBytes(text))]);
        // A picture pasted from the clipboard takes the other way in.
        Assert.Equal(1, await pc.Engine.Import([Sample.Jpeg(7)]));
        Assert.Equal(3, imported);

        IReadOnlyList<LibraryChange> adds = [];
        // Each poll reassigns adds, so after the wait it holds the final list. The three imported
        // files plus the pasted JPEG make four.
        await Wait.Until(async () =>
            (adds = (await phone.Api.Changes(0)).Where(c => c.DeviceId == me && c.Kind == ChangeKind.Add).ToList())
            .Count == 4, "the phone to see four adds");
        await Wait.Until(() => pc.Engine.UploadCount == 0, "the upload queue to empty");

        var files = new Dictionary<string, byte[]>();
        foreach (var add in adds)
        {
            var item = pc.Engine.Photos.Single(p => p.Id == add.PhotoId);
            var (thumb, blob) = (await phone.Api.Thumbnail(add.PhotoId), await phone.Api.Photo(add.PhotoId));
            // A file item is opened by FileTransfer from its thumbnail and blob together. A
            // picture, the PNG included, is a photo whose blob must match the stored file and
            // whose thumbnail must decode as JPEG.
            if (add.ItemKind == ItemKind.File)
            {
                var (file, content) = FileTransfer.Open(phone.Cipher, thumb, blob, add.PhotoId);
                files[file.Name] = content;
                continue;
            }
            Assert.False(item.IsFile);
            Assert.Equal(File.ReadAllBytes(item.PhotoPath), phone.Cipher.Open(blob, add.PhotoId, PhotoKind.Photo));
            using var preview = new MagickImage(phone.Cipher.Open(thumb, add.PhotoId, PhotoKind.Thumb));
            Assert.Equal(MagickFormat.Jpeg, preview.Format);
        }
        // Two photos are expected, the PNG and the JPEG, because the PDF and the note cross as
        // files.
        Assert.Equal(2, adds.Count(a => a.ItemKind == ItemKind.Photo));
        Assert.Equal(pdf, files["Minutes.pdf"]);
        Assert.Equal(text, System.Text.Encoding.UTF8.GetString(files[note]));
    }
}
