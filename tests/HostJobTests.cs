/*
 * Drives the host's own commands end to end through HostDriver and checks the session state each
 * reply carries. This covers session persistence and recovery, the one-host-per-root lock (using a
 * real process from HostProcess), opening and relinking files, editing controls, undo groups,
 * preferences, presets, thumbnails and cancelling a running job. Most tests chain commands on one
 * driver, so each assertion depends on the state the earlier commands left behind. The small
 * helpers read the photo list, the active photo's recipe, photo ids and the active id out of a
 * reply's session object.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Konbini.Core;
using SkiaSharp;

namespace Konbini.Tests;

/// <summary>
/// The host's own jobs (no new class behind them), driven through EditorHost.Accept.
/// </summary>
public class HostJobTests
{
    static JsonElement Photos(JsonElement state) => state.GetProperty("session").GetProperty("Photos");
    /// <summary>
    /// Deserializes the Edit object of the photo at index into an EditRecipe, so recipes can be
    /// compared as values.
    /// </summary>
    static EditRecipe Edit(JsonElement state, int index = 0) => Photos(state)[index].GetProperty("Edit").Deserialize<EditRecipe>()!;
    static string Id(JsonElement state, int index = 0) => Photos(state)[index].GetProperty("Id").GetString()!;
    /// <summary>
    /// Returns null once the session has no photos, which the clear step depends on.
    /// </summary>
    static string? Active(JsonElement state) => state.GetProperty("session").GetProperty("ActiveId").GetString();

    /// <summary>Opens fresh gradient JPEGs with these names; the first becomes active.</summary>
    static JsonElement Open(HostDriver driver, params string[] names) =>
        driver.Result(new { op = "open", paths = names.Select(n => TestPhotos.Save(Path.Combine(driver.Root, "in", n))).ToArray() });

    [Fact]
    public void SessionIsSavedRestoredKeptAsideWhenUnreadableAndLockedToOneHost()
    {
        // Not declared with using, because it is disposed in the middle of the test while the
        // second driver keeps running.
        var first = new HostDriver();
        Open(first, "a.jpg");
        first.Result(new { op = "control", name = "Exposure", value = 1.5 });
        // first is still running: the second host sees what each command saved.
        using var second = new HostDriver(first.Root);
        // A preferences command with no changes just returns the current state, which shows what
        // was restored.
        var restored = second.Result(new { op = "preferences" });
        Assert.Equal(1, Photos(restored).GetArrayLength());
        Assert.Equal(1.5f, Edit(restored).Exposure);
        Assert.Equal(Id(restored), Active(restored));
        first.Dispose();

        var root = HostDriver.TempFolder();
        File.WriteAllText(Path.Combine(root, "session.json"), "{ not json");
        // init is held back so that its reply, which carries the warning, can be read here.
        using var broken = new HostDriver(root, init: false);
        var state = broken.Result(new { op = "init" });
        Assert.StartsWith("session could not be restored; previous file preserved: ", state.GetProperty("warning").GetString());
        Assert.Equal(0, Photos(state).GetArrayLength());
        // The unreadable file is renamed with an unreadable- suffix rather than deleted or
        // overwritten.
        var kept = Assert.Single(Directory.GetFiles(root, "session.json.unreadable-*"));
        Assert.Equal("{ not json", File.ReadAllText(kept));

        // One host per data root: a second process on a root held by a running one fails.
        var held = HostDriver.TempFolder();
        // A real host process takes the lock on held, and its first reply line shows it is up
        // before the second process is started.
        using var owner = HostProcess.Start("--data-root", held);
        owner.StandardInput.WriteLine("{\"id\":1,\"op\":\"init\"}");
        owner.StandardInput.Flush();
        Assert.StartsWith("{\"id\":1,\"result\":", owner.StandardOutput.ReadLine());
        // With stdin closed, the second process should exit at once, failing with an IOException
        // on stderr because the root is taken.
        var (code, error) = HostProcess.Run("--data-root", held);
        Assert.NotEqual(0, code);
        Assert.Contains("IOException", error);
        // Closing stdin ends the owner's command loop, and it exits with code 0.
        owner.StandardInput.Close();
        Assert.True(owner.WaitForExit(30_000));
        Assert.Equal(0, owner.ExitCode);
    }

    [Fact]
    public void OpenAddsFilesAndOneFolderLevelWithMetadataAndWarnsOfFailures()
    {
        using var driver = new HostDriver();
        var folder = Path.Combine(driver.Root, "in");
        var exif = TestPhotos.JpegWithExif(Path.Combine(folder, "a.jpg"), new());
        TestPhotos.Save(Path.Combine(folder, "b.png"), format: SKEncodedImageFormat.Png);
        // The folder holds a JPEG, PNG, WebP and TIFF, a text file that must be skipped, and a
        // subfolder whose photo must not be picked up.
        TestPhotos.Save(Path.Combine(folder, "c.webp"), format: SKEncodedImageFormat.Webp);
        using (var tiff = File.Create(Path.Combine(folder, "d.tif"))) TiffCodec.Write(tiff, new PixelImage(4, 4, new float[48]));
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "skipped");
        TestPhotos.Save(Path.Combine(folder, "deeper", "e.jpg"));
        // The EXIF JPEG is named twice, once inside the folder and once directly, and gone.jpg
        // does not exist.
        var state = driver.Result(new { op = "open", paths = new[] { folder, exif, Path.Combine(driver.Root, "gone.jpg") } });
        var photos = Photos(state).EnumerateArray().ToList();
        // Exactly four photos: the duplicate path is added once, notes.txt and deeper/e.jpg are
        // left out, and gone.jpg only causes the warning.
        Assert.Equal(new[] { "a.jpg", "b.png", "c.webp", "d.tif" }, photos.Select(p => Path.GetFileName(p.GetProperty("Path").GetString())).Order());
        Assert.Equal(Id(state), Active(state));
        var metadata = photos.Single(p => p.GetProperty("Path").GetString() == exif).GetProperty("Metadata");
        Assert.Equal("X100V", metadata.GetProperty("Camera").GetString());
        Assert.Equal("FUJIFILM", metadata.GetProperty("Manufacturer").GetString());
        Assert.Equal("23mm F2", metadata.GetProperty("Lens").GetString());
        // The host builds its own exposure text from the EXIF fields, with double spaces and
        // "sec", rather than copying a string.
        Assert.Equal("23mm  f/2  1/250 sec  ISO 400", metadata.GetProperty("Exposure").GetString());
        Assert.StartsWith("some photos could not be opened: gone.jpg: ", state.GetProperty("warning").GetString());
        // Opening again adds nothing and keeps the active photo; the warning does not linger.
        var again = driver.Result(new { op = "open", paths = new[] { exif } });
        Assert.Equal(4, Photos(again).GetArrayLength());
        Assert.Equal(JsonValueKind.Null, again.GetProperty("warning").ValueKind);
    }

    [Fact]
    public void ActiveRemoveRelinkAndClear()
    {
        using var driver = new HostDriver();
        var state = Open(driver, "a.jpg", "b.jpg");
        string a = Id(state), b = Id(state, 1);
        Assert.Equal(a, Active(state));
        // The active command answers with the new active id.
        Assert.Equal(b, Active(driver.Result(new { op = "active", photoId = b })));
        // Removing the active photo b makes the remaining photo a active again.
        state = driver.Result(new { op = "remove", selected = new[] { b } });
        Assert.Equal(a, Assert.Single(Photos(state).EnumerateArray()).GetProperty("Id").GetString());
        Assert.Equal(a, Active(state));

        // A copy at a new path with a different camera model, so the relink can be seen in both
        // the path and the metadata.
        var moved = TestPhotos.JpegWithExif(Path.Combine(driver.Root, "moved", "a.jpg"), new(Model: "X-T5"));
        // Relink names only a path; the remaining photo takes that path and its metadata is read
        // again from the new file.
        state = driver.Result(new { op = "relink", path = moved });
        Assert.Equal(moved, Photos(state)[0].GetProperty("Path").GetString());
        Assert.Equal("X-T5", Photos(state)[0].GetProperty("Metadata").GetProperty("Camera").GetString());
        // A missing file is refused with an error rather than relinked.
        Assert.Equal("choose a supported photo", driver.Error(new { op = "relink", path = Path.Combine(driver.Root, "gone.jpg") }));

        state = driver.Result(new { op = "clear" });
        Assert.Equal(0, Photos(state).GetArrayLength());
        Assert.Null(Active(state));
    }

    [Fact]
    public void EditingCommandsChangeTheActiveRecipe()
    {
        using var driver = new HostDriver();
        var state = Open(driver, "a.jpg", "b.jpg");
        // Validate clamps what edit sends: exposure 9 becomes 5.
        var recipe = new EditRecipe { Exposure = 9, Vertical = 10, Crop = new(.1f, .2f, .5f, .4f), ToneCurve = new() };
        Assert.Equal(5, Edit(driver.Result(new { op = "edit", recipe })).Exposure);

        Assert.Equal(30, Edit(driver.Result(new { op = "control", name = "Contrast", value = 30 })).Contrast);
        // A tone region name moves the curve point, and the slider follows the curve.
        var edit = Edit(driver.Result(new { op = "control", name = "Shadows", value = 25 }));
        Assert.Equal(.4f, edit.ToneCurve!.Shadows.Y, 4);
        Assert.Equal(25, edit.Shadows, 3);
        Assert.Equal("unknown editing control", driver.Error(new { op = "control", name = "Brightness", value = 1 }));
        edit = Edit(driver.Result(new { op = "control", name = "Temperature", value = 4000 }));
        // Setting a temperature also clears AsShot.
        Assert.Equal((4000f, false), (edit.Temperature, edit.AsShot));

        // Hsl.Values holds three channels per band, so band Green and channel 1 sit at Green * 3 +
        // 1.
        Assert.Equal(40, Edit(driver.Result(new { op = "hsl", band = "Green", channel = 1, value = 40 })).Hsl.Values[(int)ColorBand.Green * 3 + 1]);
        Assert.Equal(new TonePoint(.8f, .9f), Edit(driver.Result(new { op = "curve", region = "Highlights", x = .8, y = .9 })).ToneCurve!.Highlights);
        // Reset wins over a move in the same command.
        Assert.Equal(new ToneCurveSettings(), Edit(driver.Result(new { op = "curve", region = "Whites", x = .9, y = 1, reset = true })).ToneCurve);

        // A quarter turn turns Vertical 10 into Horizontal -10 and rotates the crop. From (.1, .2,
        // .5, .4), X becomes 1 - .2 - .4 = .4, Y becomes the old X .1, and width and height swap
        // to .4 and .5.
        edit = Edit(driver.Result(new { op = "rotate" }));
        Assert.Equal((1, -10f, 0f), (edit.Rotation, edit.Horizontal, edit.Vertical));
        // X is rounded because 1 - .2 - .4 in floats is not exactly .4.
        Assert.Equal(new CropRegion(.4f, .1f, .4f, .5f), edit.Crop with { X = MathF.Round(edit.Crop.X, 5) });

        // Apply copies the active recipe onto the selected photos.
        state = driver.Result(new { op = "apply", selected = new[] { Id(state, 1) } });
        Assert.Equal(Edit(state), Edit(state, 1));
        // Reset restores a default recipe, except that its ToneCurve is an empty settings object
        // rather than null.
        Assert.Equal(new EditRecipe { ToneCurve = new() }, Edit(driver.Result(new { op = "reset" })));
    }

    [Fact]
    public void UndoRedoAndChangeGroups()
    {
        using var driver = new HostDriver();
        Open(driver, "a.jpg");
        // These two changes are separate commands and become separate undo steps.
        driver.Result(new { op = "control", name = "Exposure", value = 1 });
        driver.Result(new { op = "control", name = "Contrast", value = 10 });
        var edit = Edit(driver.Result(new { op = "undo" }));
        Assert.Equal((1f, 0f), (edit.Exposure, edit.Contrast));
        Assert.Equal(0, Edit(driver.Result(new { op = "undo" })).Exposure);
        // Undo with nothing left leaves the recipe as it is and reports no error.
        Assert.Equal(0, Edit(driver.Result(new { op = "undo" })).Exposure);
        Assert.Equal(1, Edit(driver.Result(new { op = "redo" })).Exposure);

        // Inside a group, same-key changes merge even when far apart in time: one undo step.
        driver.Result(new { op = "begin", key = "Exposure" });
        driver.Result(new { op = "control", name = "Exposure", value = 2 });
        // The pause is long enough that outside a group the two changes would not merge; inside
        // the group they still become one step.
        Thread.Sleep(800);
        driver.Result(new { op = "control", name = "Exposure", value = 3 });
        driver.Result(new { op = "end" });
        // A single undo goes back past both grouped changes to the value before the group.
        Assert.Equal(1, Edit(driver.Result(new { op = "undo" })).Exposure);
        Assert.Equal(3, Edit(driver.Result(new { op = "redo" })).Exposure);

        // A group that ends where it began leaves no undo step behind.
        driver.Result(new { op = "begin", key = "Contrast" });
        driver.Result(new { op = "control", name = "Contrast", value = 20 });
        driver.Result(new { op = "control", name = "Contrast", value = 0 });
        driver.Result(new { op = "end" });
        // The Contrast group left no step, so this undo reaches the earlier Exposure group and
        // returns Exposure to 1.
        Assert.Equal(1, Edit(driver.Result(new { op = "undo" })).Exposure);
    }

    [Fact]
    public void PreferencesAreStoredAndAnUnknownChannelRefused()
    {
        using var driver = new HostDriver();
        // One preferences command sets several fields at once, and each comes back in the session.
        var session = driver.Result(new { op = "preferences", dark = true, histogram = true, panes = new { Light = true, Color = false }, hslChannel = 2 }).GetProperty("session");
        Assert.True(session.GetProperty("Dark").GetBoolean());
        Assert.True(session.GetProperty("ShowRgbHistogram").GetBoolean());
        Assert.True(session.GetProperty("ExpandedPanes").GetProperty("Light").GetBoolean());
        Assert.Equal(2, session.GetProperty("HslChannel").GetInt32());
        Assert.Equal("unknown color mix channel", driver.Error(new { op = "preferences", hslChannel = 3 }));
        // Reading the store directly shows the channel set before; it reads as Luminance, so the
        // refused command saved nothing.
        Assert.Equal(HslChannel.Luminance, SessionStore.Load(driver.Root).HslChannel);
    }

    [Fact]
    public void PresetsAreCreatedAppliedUpdatedAndDeletedWithConflictChecks()
    {
        using var driver = new HostDriver();
        Open(driver, "a.jpg");
        driver.Result(new { op = "control", name = "Exposure", value = 1.5 });
        // The name is trimmed and parts limits the preset to the Light settings; the new preset
        // becomes the active one.
        var state = driver.Result(new { op = "preset", action = "create", name = " Bright ", parts = (int)PresetParts.Light });
        // Clone detaches the element from the reply document, so it can be sent back later as the
        // expected copy.
        var created = Assert.Single(state.GetProperty("presets").EnumerateArray()).Clone();
        Assert.Equal("Bright", created.GetProperty("Name").GetString());
        string id = created.GetProperty("Id").GetString()!;
        Assert.Equal(id, state.GetProperty("activePreset").GetString());

        driver.Result(new { op = "reset" });
        // After a reset, applying the preset brings back the Exposure it saved.
        Assert.Equal(1.5f, Edit(driver.Result(new { op = "preset", action = "apply", presetId = id })).Exposure);

        // expected carries the preset as the caller last saw it, and the host checks it before
        // saving.
        state = driver.Result(new { op = "preset", action = "update", name = "Brighter", parts = (int)PresetParts.Light, expected = created });
        var updated = state.GetProperty("presets")[0].Clone();
        Assert.Equal("Brighter", updated.GetProperty("Name").GetString());
        // The stale copy names a preset that another window has changed since.
        const string conflict = "preset changed in another window; reopen it before saving or deleting";
        // created no longer matches the stored preset after the update, so both update and delete
        // that use it are refused.
        Assert.Equal(conflict, driver.Error(new { op = "preset", action = "update", name = "Again", parts = 2, expected = created }));
        Assert.Equal(conflict, driver.Error(new { op = "preset", action = "delete", expected = created }));
        Assert.Equal(0, driver.Result(new { op = "preset", action = "delete", expected = updated }).GetProperty("presets").GetArrayLength());
    }

    [Fact]
    public void ThumbnailOfAJpegIsAJpeg()
    {
        using var driver = new HostDriver();
        var path = TestPhotos.Save(Path.Combine(driver.Root, "a.jpg"));
        // The reply property is named png, but for a JPEG source its bytes are a JPEG.
        var bytes = Convert.FromBase64String(driver.Result(new { op = "thumbnail", path }).GetProperty("png").GetString()!);
        // FF D8 is the start-of-image marker that every JPEG file begins with.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, bytes[..2]);
        using var bitmap = SKBitmap.Decode(bytes);
        Assert.Equal((96, 64), (bitmap.Width, bitmap.Height));
    }

    /// <summary>
    /// mkfifo from libc creates a named pipe, which ties this test to a Unix-like system.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    static extern int mkfifo(string path, uint mode);

    /// <summary>Where an open descriptor points; null when it closed meanwhile.</summary>
    static string? Target(string fd) { try { return new FileInfo(fd).LinkTarget; } catch (IOException) { return null; } }

    [Fact]
    public void CancelEndsARunningJobAsCanceled()
    {
        using var driver = new HostDriver();
        // Cancelling an id that no job has still returns true.
        Assert.True(driver.Result(new { op = "cancel", target = 424242 }).GetBoolean());
        // The thumbnail reads a pipe, so it is provably running, and cannot finish, until the
        // photo's bytes are written after the cancel.
        var fifo = Path.Combine(driver.Root, "slow.jpg");
        // Creates the pipe with permissions 600 octal, so only the owner can read and write it.
        Assert.Equal(0, mkfifo(fifo, Convert.ToUInt32("600", 8)));
        var jpeg = File.ReadAllBytes(TestPhotos.Save(Path.Combine(driver.Root, "a.jpg"), 16, 16));
        // Opening the pipe for reading and writing does not wait for another party, and it holds
        // one descriptor to the pipe open for the whole test.
        using (var pipe = new FileStream(fifo, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
        {
            long id = driver.Start(new { op = "thumbnail", path = fifo });
            var deadline = DateTime.UtcNow.AddSeconds(30);
            // A second descriptor to the pipe means the host's thumbnail job has opened it and is
            // waiting on its read.
            while (Directory.GetFiles("/proc/self/fd").Count(f => Target(f) == fifo) < 2)
            {
                Assert.True(DateTime.UtcNow < deadline, "the thumbnail never opened the photo");
                Thread.Sleep(10);
            }
            Assert.True(driver.Result(new { op = "cancel", target = id }).GetBoolean());
            // Only now can the read finish, after the cancel has been requested.
            pipe.Write(jpeg);
            pipe.Close();
            // The job's final reply is the error "canceled", not a thumbnail.
            Assert.Equal("canceled", driver.Wait(id).GetProperty("error").GetString());
        }
    }
}
