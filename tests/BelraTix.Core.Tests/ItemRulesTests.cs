/*
 * Checks rules the engine applies per item in the library: which received programs must ask before
 * opening, and how pasted text notes are named. Items come from a paired phone through the relay
 * or from ImportFiles on the PC itself. The first test reads the library again through a second Pc
 * on the same data folder, so the rules are checked both in memory and after reloading from disk.
 */
namespace BelraTix.Core.Tests;

public class ItemRulesTests
{
    [Fact]
    public async Task A_received_program_asks_before_it_opens_and_your_own_does_not()
    {
        await using var relay = await RelayHost.Start();
        using var pc = new Pc(relay.Url);
        var phone = await Phone.PairWith(pc, "Pixel");

        var program = "MZ program"u8.ToArray();
        var setup = await phone.SendFile("setup.exe", program);
        var report = await phone.SendFile("report.pdf", "%PDF-1.4 report"u8.ToArray());
        // A program imported on the PC itself; the last check in the loop expects it not to ask.
        await pc.Engine.ImportFiles([("tool.exe", "MZ my own tool"u8.ToArray())]);
        // The count of 3 includes this local import, so it is reached once both phone files have
        // arrived.
        await Wait.Until(() => pc.Engine.Photos.Count == 3, "both files from the phone");

        // Where Windows' own mark can't be put on a received program, the app asks itself; the
        // same holds after a restart, when the library is read back from disk.
        using var again = new Pc(relay.Url, data: pc.Data);
        foreach (var engine in new[] { pc.Engine, again.Engine })
        {
            var received = engine.Photos.Single(p => p.Id == setup);
            Assert.Equal("setup.exe", received.DisplayName);
            Assert.Equal(program, File.ReadAllBytes(received.PhotoPath));
            // At least one of the two must hold: either the OS mark is on the saved file, or the
            // engine flags the item itself.
            Assert.True(received.NeedsOpenConfirmation || MarkOfTheWeb.IsApplied(received.PhotoPath));
            // A received file that is not a program does not ask before opening.
            Assert.False(engine.Photos.Single(p => p.Id == report).NeedsOpenConfirmation);
            Assert.False(engine.Photos.Single(p => p.DisplayName == "tool.exe").NeedsOpenConfirmation);
        }
    }

    [Fact]
    public async Task A_text_note_is_named_after_its_first_words()
    {
        await using var relay = await RelayHost.Start();
        using var pc = new Pc(relay.Url);
        // A fixed time makes the fallback name predictable.
        var at = new DateTimeOffset(2026, 3, 14, 9, 26, 53, TimeSpan.Zero);
        // As the panel sends pasted text: the note's name, then its bytes.
        string[] texts = ["\n  \t\nShopping   list:\tmilk\nand more", "The quick brown fox jumps over the lazy dog again", "???"];
        // Each note becomes a (name, UTF-8 bytes) pair, with the name made by TextNote.FileName.
        await pc.Engine.ImportFiles(texts.Select(t => (TextNote.FileName(t, at), System.Text.Encoding.UTF8.GetBytes(t))));

        var names = pc.Engine.Photos.Select(p => p.DisplayName).ToList();
        // Traced for the first note: leading whitespace is dropped, the run of spaces becomes one,
        // the colon becomes "_", the tab becomes a space, and the name stops at the next newline.
        Assert.Contains("Shopping list_ milk.txt", names);
        // The long line is shortened; here "dog again" is dropped.
        Assert.Contains("The quick brown fox jumps over the lazy.txt", names);
        // "???" gives no usable words, so the name falls back to "Text " plus PhotoName.File of
        // the time.
        Assert.Contains($"Text {PhotoName.File(at)}.txt", names);
        // Each of these imports counts as a Note for notices.
        Assert.All(pc.Engine.Photos, p => Assert.Equal(NoticeKind.Note, ReceivedNotice.KindOf(p)));
    }
}
