/*
 * Drives the host through HostDriver with JSON requests and checks the files that exports write.
 * Open loads photos and sets each one's Frame control to 0 before any export. The first test
 * exports a photo with EXIF and GPS and a plain PNG in three formats, then reads back their ICC
 * profiles, camera facts and location, and exports once more to check naming. The second test
 * checks a name prefix, a long-edge resize, and a look whose assets are missing.
 */
using System.Text.Json;
using Konbini.Core;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Icc;
using SkiaSharp;

namespace Konbini.Tests;

public class ExportTests
{
    /// <summary>Opens the photos with frames off and returns their ids in order.</summary>
    static string[] Open(HostDriver driver, params string[] paths)
    {
        // The open reply lists every photo in the session, so only the ids whose Path is one of
        // the given paths are kept.
        var photos = driver.Result(new { op = "open", paths }).GetProperty("session").GetProperty("Photos").EnumerateArray()
            .Where(p => paths.Contains(p.GetProperty("Path").GetString())).Select(p => p.GetProperty("Id").GetString()!).ToArray();
        foreach (var id in photos) driver.Result(new { op = "control", photoId = id, name = "Frame", value = 0 });
        return photos;
    }

    static JsonElement[] Exports(JsonElement result) => result.GetProperty("exports").EnumerateArray().ToArray();
    static string[] Files(JsonElement export) => export.GetProperty("Files").EnumerateArray().Select(f => f.GetString()!).ToArray();

    [Fact]
    public void ExportCarriesMetadataAndOneSrgbProfileAndNeverOverwrites()
    {
        var dir = HostDriver.TempFolder();
        var exif = TestPhotos.JpegWithExif(Path.Combine(dir, "exif.jpg"), new(Gps: true));
        var plain = TestPhotos.Save(Path.Combine(dir, "plain.png"), format: SKEncodedImageFormat.Png);
        using var driver = new HostDriver();
        var ids = Open(driver, exif, plain);
        foreach (var format in new[] { ExportFormat.Jpeg, ExportFormat.Png, ExportFormat.Tiff16 })
        {
            // Location is asked for in JPEG and TIFF only, so PNG shows it is left out otherwise.
            var location = format != ExportFormat.Png;
            var id = driver.Start(new { op = "export", selected = ids, folder = Path.Combine(dir, "out"),
                options = new { Format = format, PreserveMetadata = true, IncludeLocation = location } });
            var reply = driver.Wait(id);
            var lines = driver.Lines(id);
            // Every line before the last must be a progress report, and the last line carries the
            // result.
            Assert.True(lines.Count > 1 && lines.SkipLast(1).All(l => l.TryGetProperty("progress", out _)), format + ": progress before the result");
            var exports = Exports(reply.GetProperty("result"));
            // Joining Error and Warning and comparing the result with an empty string checks both
            // fields at once.
            Assert.All(exports, e => Assert.Equal("", e.GetProperty("Error").GetString() + e.GetProperty("Warning").GetString()));
            var files = exports.Select(e => Assert.Single(Files(e))).ToArray();
            // Index 0 is the EXIF photo and index 1 the plain PNG, whose camera, exposure and lens
            // facts must come back empty.
            for (var i = 0; i < 2; i++)
            {
                var directories = MetadataExtractor.ImageMetadataReader.ReadMetadata(files[i]);
                var icc = Assert.Single(directories.OfType<IccDirectory>());
                Assert.Contains("sRGB", icc.GetDescription(IccDirectory.TagTagDesc));
                var facts = PhotoReader.ReadMetadata(files[i]);
                Assert.Equal(i == 0 ? "X100V" : "", facts.Camera);
                Assert.Equal(i == 0 ? "23mm  f/2  1/250 sec  ISO 400" : "", facts.Exposure);
                Assert.Equal(i == 0 ? "23mm F2" : "", facts.Lens);
                // Skia writes its own profile (an ICC_PROFILE segment, a PNG sRGB chunk); one remains.
                var bytes = File.ReadAllBytes(files[i]);
                // Each character is encoded as one Latin-1 byte, and every offset in the file is
                // tested for the marker.
                int Count(string text) { var marker = System.Text.Encoding.Latin1.GetBytes(text); return Enumerable.Range(0, bytes.Length).Count(p => bytes.AsSpan(p).StartsWith(marker)); }
                if (format != ExportFormat.Tiff16)
                    Assert.Equal(1, format == ExportFormat.Jpeg ? Count("ICC_PROFILE") : Count("iCCP") + Count("\0\0\0\u0001sRGB"));
                var gps = directories.OfType<GpsDirectory>().FirstOrDefault()?.GetGeoLocation();
                // The longitude is expected only for the EXIF photo, and only when location was
                // asked for; otherwise no GPS must be found.
                Assert.Equal(i == 0 && location ? 139.25 : null, gps?.Longitude);
            }
            if (format == ExportFormat.Tiff16)
            {
                // Reopening the 16-bit TIFF checks that the host reads its own export back, with
                // its camera name and its full 96-pixel width.
                var state = driver.Result(new { op = "open", paths = new[] { files[0] } });
                var reopened = state.GetProperty("session").GetProperty("Photos").EnumerateArray().Single(p => p.GetProperty("Path").GetString() == files[0]);
                Assert.Equal("X100V", reopened.GetProperty("Metadata").GetProperty("Camera").GetString());
                var render = driver.Result(new { op = "render", page = 0, before = false, draft = false, crop = false, frame = false });
                Assert.Equal(96, render.GetProperty("originalWidth").GetInt32());
            }
        }
        // The same photo again takes the next free name and leaves the first file as it was.
        var first = Path.Combine(dir, "out", "exif-edited.jpg");
        var before = File.ReadAllBytes(first);
        // Format 0 is the JPEG export, as the expected ".jpg" name shows; the Format 1 export
        // below gives ".png".
        var again = driver.Result(new { op = "export", selected = new[] { ids[0] }, folder = Path.Combine(dir, "out"), options = new { Format = 0 } });
        Assert.Equal(Path.Combine(dir, "out", "exif-edited (2).jpg"), Assert.Single(Files(Exports(again)[0])));
        Assert.Equal(before, File.ReadAllBytes(first));
    }

    [Fact]
    public void PrefixResizeAndMissingLook()
    {
        var dir = HostDriver.TempFolder();
        using var driver = new HostDriver();
        var id = Open(driver, TestPhotos.Save(Path.Combine(dir, "wide.jpg"), 120, 60))[0];
        var resized = driver.Result(new { op = "export", selected = new[] { id }, folder = Path.Combine(dir, "a"),
            options = new { Format = 1, NamePrefix = "ig-", Resolution = ExportResolution.LongEdge, LongEdge = 40 } });
        var file = Assert.Single(Files(Exports(resized)[0]));
        Assert.Equal("ig-wide-edited.png", Path.GetFileName(file));
        // Scaling 120 by 60 to a long edge of 40 divides both sides by 3, giving 40 by 20. That
        // exact size holds only while no matte is added.
        using (var bitmap = SKBitmap.Decode(file)) Assert.Equal((40, 20), (bitmap.Width, bitmap.Height));
        // A look whose assets are not installed fails that photo and leaves nothing behind.
        driver.Result(new { op = "control", photoId = id, name = "LookId", value = "the-usual" });
        var failed = Exports(driver.Result(new { op = "export", selected = new[] { id }, folder = Path.Combine(dir, "b"), options = new { Format = 0 } }))[0];
        Assert.Contains("install", failed.GetProperty("Error").GetString());
        Assert.Empty(Files(failed));
        // The folder may never have been created, so a missing folder is treated like an empty
        // one.
        Assert.Empty(System.IO.Directory.Exists(Path.Combine(dir, "b")) ? System.IO.Directory.GetFiles(Path.Combine(dir, "b")) : []);
    }
}
