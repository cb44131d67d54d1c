using System.Text.Json;
using SkiaSharp;
using static Konbini.Tests.TestPhotos;

namespace Konbini.Tests;

/// <summary>
/// RAW photos through LibRaw (Debian's 0.20 with the stand-in libraw_r.so beside the tests),
/// on a DNG written here.
/// </summary>
public class RawTests
{
    /// <summary>
    /// A 64x48 little-endian DNG 1.4: IFD0 is a 32x24 baseline JPEG preview with the camera and
    /// colour tags (identity ColorMatrix1, AsShotNeutral 0.5 1 0.8 unless asShot is false), and
    /// its SubIFD holds uncompressed 16-bit RGGB data, black 256, white 4095: a grey ramp from
    /// left to right, each channel scaled by the neutral so the as-shot balance makes it grey.
    /// </summary>
    static string Dng(string path, bool asShot = true)
    {
        using var bitmap = new SKBitmap(32, 24);
        bitmap.Erase(new SKColor(120, 130, 140));
        using var jpegData = bitmap.Encode(SKEncodedImageFormat.Jpeg, 90);
        var jpeg = jpegData.ToArray();
        float[] neutral = [0.5f, 1, 0.8f];
        var raw = new byte[64 * 48 * 2];
        for (int y = 0; y < 48; y++) for (int x = 0; x < 64; x++)
            BitConverter.TryWriteBytes(raw.AsSpan((y * 64 + x) * 2), (ushort)(256 + 3839 * (0.1f + 0.5f * x / 64) * neutral[(y & 1) + (x & 1)]));
        List<Entry> Ifd0(uint sub, uint strip) =>
        [
            Long(254, 1), Long(256, 32), Long(257, 24), Short(258, 8, 8, 8), Short(259, 7), Short(262, 6),
            Ascii(271, "Konbini"), Ascii(272, "Test DNG"), Long(273, strip), Short(274, 1), Short(277, 3), Long(278, 24),
            Long(279, (uint)jpeg.Length), Long(330, sub), Bytes(50706, 1, 4, 0, 0), Ascii(50708, "Konbini Test DNG"),
            Ratio(50721, 10, 1, 1, 0, 1, 0, 1, 0, 1, 1, 1, 0, 1, 0, 1, 0, 1, 1, 1),
            .. asShot ? [Ratio(50728, 5, 1, 2, 1, 1, 4, 5)] : Array.Empty<Entry>(), Short(50778, 21),
        ];
        List<Entry> Sub(uint strip) =>
        [
            Long(254, 0), Long(256, 64), Long(257, 48), Short(258, 16), Short(259, 1), Short(262, 32803), Long(273, strip),
            Short(277, 1), Long(278, 48), Long(279, (uint)raw.Length), Short(33421, 2, 2), Bytes(33422, 0, 1, 1, 2),
            Long(50714, 256), Long(50717, 4095),
        ];
        // Entry sizes do not depend on the offsets, so the layout is measured with zeros.
        var subAt = 8 + IfdSize(Ifd0(0, 0)); var jpegAt = subAt + IfdSize(Sub(0));
        using var file = File.Create(path);
        file.Write("II*\0"u8); file.Write(BitConverter.GetBytes(8));
        WriteIfd(file, Ifd0((uint)subAt, (uint)jpegAt)); WriteIfd(file, Sub((uint)(jpegAt + jpeg.Length)));
        file.Write(jpeg); file.Write(raw);
        return path;
    }

    [Fact]
    public void DngOpensRendersThumbnailsAndExports()
    {
        using var driver = new HostDriver();
        var path = Dng(Path.Combine(HostDriver.TempFolder(), "raw.dng"));
        var state = driver.Result(new { op = "open", paths = new[] { path } });
        Assert.Equal(JsonValueKind.Null, state.GetProperty("warning").ValueKind);
        var photo = state.GetProperty("session").GetProperty("Photos")[0];
        Assert.Equal("Test DNG", photo.GetProperty("Metadata").GetProperty("Camera").GetString());

        var render = driver.Result(new { op = "render", page = 0, before = false, draft = false, crop = false, frame = false });
        Assert.Equal(64, render.GetProperty("originalWidth").GetInt32());
        Assert.Equal(48, render.GetProperty("originalHeight").GetInt32());
        using (var preview = SKBitmap.Decode(render.GetProperty("preview").GetString()))
        {
            // The as-shot balance turns the scaled channels back into grey.
            var centre = preview.GetPixel(preview.Width / 2, preview.Height / 2);
            Assert.InRange(centre.Red - centre.Blue, -12, 12);
            Assert.InRange(centre.Green - centre.Blue, -12, 12);
            Assert.InRange((int)centre.Green, 40, 230);
        }

        var thumbnail = Convert.FromBase64String(driver.Result(new { op = "thumbnail", path }).GetProperty("png").GetString()!);
        Assert.Equal([0xFF, 0xD8], thumbnail[..2]);
        using (var small = SKBitmap.Decode(thumbnail)) Assert.Equal((32, 24), (small.Width, small.Height));

        driver.Result(new { op = "control", name = "Frame", value = 0 });
        var folder = HostDriver.TempFolder();
        var export = driver.Result(new { op = "export", selected = new[] { photo.GetProperty("Id").GetString() }, folder, options = new { Format = 0, PreserveMetadata = false } });
        var files = export.GetProperty("exports")[0].GetProperty("Files");
        using var exported = SKBitmap.Decode(files[0].GetString());
        Assert.Equal((64, 48), (exported.Width, exported.Height));
    }

    [Fact]
    public void DngWithoutAsShotBalanceDoesNotRender()
    {
        using var driver = new HostDriver();
        driver.Result(new { op = "open", paths = new[] { Dng(Path.Combine(HostDriver.TempFolder(), "raw.dng"), asShot: false) } });
        Assert.Contains("as-shot white balance", driver.Error(new { op = "render", page = 0, before = false, draft = false, crop = false, frame = false }));
    }
}
