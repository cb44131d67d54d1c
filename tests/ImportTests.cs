/*
 * Checks copying photos off a memory card, both through the host's scan and import jobs and
 * directly through ImportService. Card builds a DCIM folder with three photos, a text file and a
 * hidden companion file; the scan must list only the photos, in order, with their lengths. The
 * copy tests cover progress reporting, the remembered import folder and skipping files already
 * imported. They also cover numbered names on a clash, failures for missing files and cancellation
 * that leaves no partial file.
 */
using Konbini.Core;
using Konbini.IosHost;
using SkiaSharp;

namespace Konbini.Tests;

public class ImportTests
{
    /// <summary>
    /// A card with three photos in DCIM/100TEST, a text file and a hidden Mac companion file.
    /// </summary>
    static string Card()
    {
        var card = HostDriver.TempFolder();
        var folder = Path.Combine(card, "DCIM", "100TEST");
        TestPhotos.Save(Path.Combine(folder, "A.JPG"));
        TestPhotos.Save(Path.Combine(folder, "B.png"), format: SKEncodedImageFormat.Png);
        TestPhotos.Save(Path.Combine(folder, "C.jpg"), 64, 48);
        // A hidden ._ companion file that is a valid image, yet the scan must still leave it out.
        TestPhotos.Save(Path.Combine(folder, "._A.JPG"), 8, 8);
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a photo");
        return card;
    }

    static string OnCard(string name) => Path.Combine("DCIM", "100TEST", name);

    [Fact]
    public void ScanThenImportTwiceThroughHost()
    {
        using var driver = new HostDriver();
        var card = Card();
        var destination = Path.Combine(HostDriver.TempFolder(), "imported");
        // Started rather than sent, so that its progress lines can be read after the final reply.
        long scan = driver.Start(new { op = "scan", root = card });
        var found = driver.Wait(scan).GetProperty("result").GetProperty("Photos").EnumerateArray().ToArray();
        Assert.Equal("scanning", driver.Lines(scan)[0].GetProperty("progress").GetProperty("Stage").GetString());
        // Only the three photos, sorted by name, each with a path relative to the card root.
        Assert.Equal([OnCard("A.JPG"), OnCard("B.png"), OnCard("C.jpg")], found.Select(p => p.GetProperty("RelativePath").GetString()!));
        Assert.Equal(new FileInfo(Path.Combine(card, OnCard("A.JPG"))).Length, found[0].GetProperty("Length").GetInt64());

        // Imports only the first two found photos, passing the scan entries back as they came.
        long import = driver.Start(new { op = "import", root = card, photos = found[..2], destination });
        var copied = driver.Wait(import).GetProperty("result").GetProperty("Copied").EnumerateArray().Select(p => p.GetString()!).ToArray();
        // Files are copied flat into the destination under their card names, without the DCIM
        // folders.
        Assert.Equal([Path.Combine(destination, "A.JPG"), Path.Combine(destination, "B.png")], copied);
        Assert.Equal(File.ReadAllBytes(Path.Combine(card, OnCard("B.png"))), File.ReadAllBytes(copied[1]));
        var fractions = driver.Lines(import).Where(l => l.TryGetProperty("progress", out _)).Select(l => l.GetProperty("progress").GetProperty("Fraction").GetDouble()).ToArray();
        // At least three progress lines arrive, and the last one reports the whole copy done.
        Assert.True(fractions.Length >= 3 && fractions[^1] == 1, string.Join(", ", fractions));
        var state = driver.Result(new { op = "preferences" });
        Assert.Equal(destination, state.GetProperty("session").GetProperty("ImportFolder").GetString());

        // The same photos imported again are found already in place: nothing is copied and no
        // files are added.
        var again = driver.Result(new { op = "import", root = card, photos = found[..2], destination });
        Assert.Equal(0, again.GetProperty("Copied").GetArrayLength());
        Assert.Equal(2, again.GetProperty("Skipped").GetArrayLength());
        Assert.Equal(2, Directory.GetFiles(destination).Length);
    }

    [Fact]
    public async Task NameClashAndMissingPhoto()
    {
        var card = Card();
        var destination = HostDriver.TempFolder();
        // A different photo already sits in the destination under A.JPG.
        var other = TestPhotos.Save(Path.Combine(destination, "A.JPG"), 32, 32);
        var before = File.ReadAllBytes(other);
        var a = new ImportService().Scan(card, default).Photos[0];
        // The second entry has the metadata of A but names a file that is not on the card.
        ImportPhoto[] photos = [a, a with { RelativePath = OnCard("D.JPG") }];
        var result = await new ImportService().CopyAsync(card, photos, destination, default);
        // The clash is settled by numbering the new copy A (2).JPG, and the existing file is left
        // untouched.
        Assert.Equal([Path.Combine(destination, "A (2).JPG")], result.Copied);
        Assert.Equal(before, File.ReadAllBytes(other));
        Assert.Equal(File.ReadAllBytes(Path.Combine(card, a.RelativePath)), File.ReadAllBytes(result.Copied[0]));
        // The missing file is reported as a failure that starts with its name, while the other
        // copy succeeds.
        Assert.StartsWith("D.JPG: ", Assert.Single(result.Failures));
        // A later import finds its own earlier copy under the numbered name.
        var again = await new ImportService().CopyAsync(card, [a], destination, default);
        Assert.Equal([a], again.Skipped);
        Assert.Equal(2, Directory.GetFiles(destination).Length);
    }

    [Fact]
    public async Task CancelMidCopyLeavesNoPartialFile()
    {
        var card = HostDriver.TempFolder();
        var destination = HostDriver.TempFolder();
        // 16 << 20 is 16,777,216 random bytes, enough that the copy reports several progress steps
        // before it ends.
        var bytes = new byte[16 << 20];
        Random.Shared.NextBytes(bytes);
        File.WriteAllBytes(Path.Combine(card, "BIG.JPG"), bytes);
        var photos = new ImportService().Scan(card, default).Photos;
        using var source = new CancellationTokenSource();
        // Cancels as soon as progress passes a fifth, so that the cancel arrives partway through
        // the copy.
        var progress = new ImmediateProgress<TransferProgress>(p => { if (p.Fraction > .2) source.Cancel(); });
        await Assert.ThrowsAsync<OperationCanceledException>(() => new ImportService().CopyAsync(card, photos, destination, source.Token, progress));
        // The part already written is removed, so the destination ends up empty.
        Assert.Empty(Directory.GetFiles(destination));
    }
}
