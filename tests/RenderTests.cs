/*
 * Tests rendering through the host and directly on engine types: each catalogue look but the
 * legacy one with alignment and crop, white-balance estimates from colour casts, alignment
 * geometry against plain rotation and crop, and zero-amount detail passes. The direct tests build
 * PixelImage buffers of three floats per pixel from a fixed seed, so repeated calls give identical
 * data.
 */
using System.Text.Json;
using Konbini.Core;
using SkiaSharp;

namespace Konbini.Tests;

public class RenderTests
{
    [Fact]
    public void RenderEveryLookWithAlignment()
    {
        using var host = new HostDriver();
        var path = TestPhotos.Save(Path.Combine(HostDriver.TempFolder(), "wide.jpg"), 1000, 120);
        host.Result(new { op = "open", paths = new[] { path } });
        // The 0.8 by 0.8 crop of the 1000 by 120 photo is why each normal render below comes out
        // 800 by 96.
        foreach (var (name, value) in new (string, object)[] { ("Straighten", 4), ("Horizontal", 25), ("Vertical", -20), ("ChromaticAberration", 80), ("Crop", new { X = .1, Y = .1, Width = .8, Height = .8 }) })
            host.Result(new { op = "control", name, value });
        // Checks every render here must pass: a preview file on disk, non-empty output and input
        // histograms and a 257-entry curve.
        JsonElement Render(bool before = false, bool draft = false, bool crop = false)
        {
            var result = host.Result(new { op = "render", page = 0, before, draft, crop, frame = false });
            Assert.True(File.Exists(result.GetProperty("preview").GetString()));
            Assert.True(result.GetProperty("histogram").GetProperty("Samples").GetInt32() > 0);
            Assert.True(result.GetProperty("inputHistogram").GetProperty("Samples").GetInt32() > 0);
            Assert.Equal(257, result.GetProperty("curve").GetArrayLength());
            return result;
        }
        var histograms = new HashSet<string>();
        JsonElement normal = default;
        // The legacy look needs installed assets; the count check below relies on it being in
        // LookCatalog.All.
        foreach (var look in LookCatalog.All.Where(l => l.Id != "the-usual"))
        {
            host.Result(new { op = "control", name = "LookId", value = look.Id });
            normal = Render();
            Assert.Equal((800, 96), (normal.GetProperty("width").GetInt32(), normal.GetProperty("height").GetInt32()));
            histograms.Add(normal.GetProperty("histogram").GetRawText());
        }
        // Each look renders differently.
        Assert.Equal(LookCatalog.All.Count - 1, histograms.Count);
        // normal still holds the last look's render, so the before view must differ from it.
        Assert.NotEqual(normal.GetProperty("histogram").GetRawText(), Render(before: true).GetProperty("histogram").GetRawText());
        // A draft render is narrower than the normal 800, and a crop-mode render shows the full
        // 1000-pixel width.
        Assert.Equal(720, Render(draft: true).GetProperty("width").GetInt32());
        Assert.Equal(1000, Render(crop: true).GetProperty("width").GetInt32());
        // The native look spares a bright, saturated sky part of its saturation cut.
        var sky = NativeUsualLook.Instance.Apply(new(ColorMath.Decode(20 / 255f), ColorMath.Decode(60 / 255f), 1));
        Assert.True(ColorMath.Encode(sky.X) / ColorMath.Encode(sky.Z) < .2f, $"{sky}");
    }

    [Fact]
    public void WhiteBalanceCorrectsColourCasts()
    {
        using var host = new HostDriver();
        var folder = HostDriver.TempFolder();
        // Blue casts need a correction above 6000, orange ones below 5000; pixels vary by up to 7
        // red and 5 green levels.
        foreach (var (cast, warmer) in new[] { (new SKColor(60, 90, 210), true), (new SKColor(220, 120, 50), false) })
        {
            var path = TestPhotos.Save(Path.Combine(folder, cast + ".png"), 64, 48, (x, y) => new SKColor((byte)(cast.Red + x / 8), (byte)(cast.Green + y / 8), cast.Blue), SKEncodedImageFormat.Png);
            host.Result(new { op = "open", paths = new[] { path } });
            // Pick reads through the geometry, here the alignment path.
            host.Result(new { op = "control", name = "Straighten", value = 3 });
            // Both the automatic estimate and a pick at the centre must land on the same side of
            // the range.
            foreach (var command in new object[] { new { op = "autoBalance" }, new { op = "pick", x = .5, y = .5 } })
            {
                var temperature = host.Result(command).GetProperty("temperature").GetSingle();
                Assert.True(warmer ? temperature > 6000 : temperature < 5000, $"{cast} {command}: {temperature}");
            }
        }
    }

    static PixelImage Photo(int w = 60, int h = 40, float? flat = null)
    {
        // Seed 7 makes every call produce the same pixels, which ZeroAmountsChangeNothing relies
        // on when comparing with a separate Photo().
        var random = new Random(7);
        var pixels = new float[w * h * 3];
        for (var i = 0; i < pixels.Length; i++) pixels[i] = flat ?? (float)random.NextDouble();
        return new(w, h, pixels, w * 10, h * 10);
    }

    [Fact]
    public void ConstrainedAlignmentLeavesNoEmptyCorner()
    {
        var grey = Photo(flat: .5f);
        var recipe = new EditRecipe { Straighten = 10, Horizontal = 60, Vertical = -40 };
        // Constrained alignment keeps every output pixel at the grey source value, so no empty
        // fill shows.
        Assert.All(AlignmentEngine.Transform(grey, recipe).Pixels, v => Assert.InRange(v, .49f, .51f));
        var loose = AlignmentEngine.Transform(grey, recipe with { ConstrainAlignment = false });
        // Unconstrained, the top-right pixel's first channel is 0, an uncovered corner, while a
        // pixel near the centre still holds grey.
        Assert.Equal(0, loose.Pixels[loose.Width * 3 - 3]);
        Assert.Equal(.5f, loose.Pixels[loose.Pixels.Length / 2 + loose.Width * 3 / 2], .01f);

        // Without straighten or keystone it is Geometry's turn and crop, sizes included.
        var photo = Photo();
        var turned = new EditRecipe { Rotation = 1, Crop = new(.25f, .1f, .5f, .6f) };
        // Rotation 1 with this crop, via Geometry, is the reference the alignment path must match
        // in sizes and pixels.
        var expected = ImageEngine.Geometry(photo, 1, turned.Crop);
        var actual = AlignmentEngine.Transform(photo, turned);
        Assert.Equal((expected.Width, expected.Height, expected.OriginalWidth, expected.OriginalHeight), (actual.Width, actual.Height, actual.OriginalWidth, actual.OriginalHeight));
        Assert.All(expected.Pixels.Zip(actual.Pixels), p => Assert.Equal(p.First, p.Second, .001f));

        // The host's "rotate" turns Horizontal into Vertical; the picture only turns.
        var keystone = new EditRecipe { Horizontal = 50, Straighten = 5, ConstrainAlignment = false };
        // Transforming then turning by Geometry must equal transforming with Rotation 1 and the
        // keystone moved from Horizontal to Vertical.
        var then = ImageEngine.Geometry(AlignmentEngine.Transform(photo, keystone), 1, new CropRegion(0, 0, 1, 1));
        var now = AlignmentEngine.Transform(photo, keystone with { Rotation = 1, Horizontal = 0, Vertical = 50 });
        Assert.All(then.Pixels.Zip(now.Pixels), p => Assert.Equal(p.First, p.Second, .001f));
    }

    [Fact]
    public void ZeroAmountsChangeNothing()
    {
        var passes = new (string, Action<PixelImage, float>)[]
        {
            ("aberration", (image, amount) => ChromaticAberration.Apply(image, amount, default)),
            ("texture", (image, amount) => LocalContrast.Apply(image, amount, 0, default)),
            ("clarity", (image, amount) => LocalContrast.Apply(image, 0, amount, default)),
            ("haze", (image, amount) => LocalContrast.AddHaze(image, amount, default)),
        };
        var original = Photo().Pixels;
        foreach (var (name, pass) in passes)
        {
            var image = Photo();
            // Each pass first gets 0 and must leave the data exactly equal, then 0.5 on the same
            // image must change it.
            pass(image, 0);
            Assert.True(original.SequenceEqual(image.Pixels), name);
            pass(image, .5f);
            Assert.False(original.SequenceEqual(image.Pixels), name);
        }
        // Local contrast scales channels together, so hue is kept; haze lifts black.
        var flat = Photo(flat: .2f);
        // The first pixel becomes 0.1, 0.2, 0.2, so ratios of 1 and 0.5 after the pass show all
        // channels scaled by one factor.
        flat.Pixels[0] = .1f;
        LocalContrast.Apply(flat, .5f, .5f, default);
        Assert.Equal(1, flat.Pixels[1] / flat.Pixels[2], .0001f);
        Assert.Equal(.5f, flat.Pixels[0] / flat.Pixels[1], .0001f);
        var black = Photo(flat: 0);
        LocalContrast.AddHaze(black, .1f, default);
        Assert.All(black.Pixels, v => Assert.True(v > .05f));
    }
}
