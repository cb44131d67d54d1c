/*
 * Checks framed output in two ways. Through a HostDriver, rendered previews and exports give one
 * page per frame. Directly, FrameEngine.PageCount and FrameEngine.Render split wide photos, draw
 * each matte style and keep a linear float bitmap's colour type. Halves makes a bitmap whose left
 * half is red and right half blue, so a pixel's colour shows which part of the photo landed on a
 * page. The shared Meta supplies caption texts, which the matte test compares with an empty
 * PhotoMetadata.
 */
using Konbini.Core;
using SkiaSharp;

namespace Konbini.Tests;

public class FrameTests
{
    static readonly PhotoMetadata Meta = new("X100V", "23mm F2", "23mm f/2 1/250s ISO 400", Manufacturer: "FUJIFILM");

    [Fact]
    public void PreviewDrawsFramePageAndPanoramaPages()
    {
        var dir = HostDriver.TempFolder();
        using var driver = new HostDriver();
        // The EXIF JPEG is the only photo opened so far, so page 0 of the render below is its
        // single framed page.
        driver.Result(new { op = "open", paths = new[] { TestPhotos.JpegWithExif(Path.Combine(dir, "a.jpg"), new()) } });
        // Kept as a template: the panorama loop reuses it through a with-expression that changes
        // only page.
        var render = new { op = "render", page = 0, before = false, draft = false, crop = false, frame = true };
        var framed = driver.Result(render);
        Assert.Equal(1, framed.GetProperty("frames").GetInt32());
        // preview holds a file path rather than image data, so SKBitmap.Decode reads the PNG from
        // disk.
        using (var png = SKBitmap.Decode(framed.GetProperty("preview").GetString()))
        {
            // A white matte around the photo, deeper at the bottom where the caption sits.
            Assert.Equal(1600, Math.Max(png.Width, png.Height));
            Assert.Equal(SKColors.White, png.GetPixel(3, 3));
            // A cross-multiplied ratio check: height/width must exceed 64/96 by more than a tenth,
            // so the page is clearly taller than a 3:2 shape, as the deeper bottom band makes it.
            Assert.True(png.Height * 96 > png.Width * 64 * 1.1);
        }
        driver.Result(new { op = "open", paths = new[] { TestPhotos.Save(Path.Combine(dir, "wide.jpg"), 300, 100) } });
        // Switching the Frame control to Panorama changes the page count of the photo rendered
        // next; the 300x100 photo yields three pages.
        driver.Result(new { op = "control", name = "Frame", value = (int)FrameMode.Panorama });
        for (var page = 0; page < 3; page++)
        {
            var result = driver.Result(render with { page = page });
            Assert.Equal(3, result.GetProperty("frames").GetInt32());
            // The reply echoes the requested page, and each page is rendered to a preview file
            // that exists on disk.
            Assert.Equal(page, result.GetProperty("page").GetInt32());
            Assert.True(File.Exists(result.GetProperty("preview").GetString()));
        }
    }

    [Fact]
    public void ExportWritesOneFilePerPage()
    {
        var dir = HostDriver.TempFolder();
        using var driver = new HostDriver();
        var state = driver.Result(new { op = "open", paths = new[] { TestPhotos.Save(Path.Combine(dir, "pano.jpg"), 200, 100) } });
        // Smart on a 200x100 photo, exactly 2:1, gives two pages, hence two exported files.
        driver.Result(new { op = "control", name = "Frame", value = (int)FrameMode.Smart });
        var id = state.GetProperty("session").GetProperty("Photos")[0].GetProperty("Id").GetString();
        var result = driver.Result(new { op = "export", selected = new[] { id }, folder = Path.Combine(dir, "out"), options = new { Format = 0, JpegQuality = 90, PreserveMetadata = false } });
        var export = result.GetProperty("exports")[0];
        // Success is an empty Error string, not a missing property.
        Assert.Equal("", export.GetProperty("Error").GetString());
        var files = export.GetProperty("Files").EnumerateArray().Select(f => f.GetString()!).ToArray();
        Assert.Equal(2, files.Length);
        // File names number the pages from 1, after a -framed suffix.
        Assert.EndsWith("pano-framed-1.jpg", files[0]);
        Assert.EndsWith("pano-framed-2.jpg", files[1]);
        using var first = SKBitmap.Decode(files[0]);
        using var second = SKBitmap.Decode(files[1]);
        // Both pages of an evenly split photo come out the same size.
        Assert.Equal((first.Width, first.Height), (second.Width, second.Height));
    }

    static SKBitmap Halves(int width, int height)
    {
        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Opaque, SKColorSpace.CreateSrgb()));
        // Columns below width / 2 are red and the rest blue; for width 100 that is columns 0-49
        // red and 50-99 blue.
        for (var y = 0; y < height; y++) for (var x = 0; x < width; x++) bitmap.SetPixel(x, y, x < width / 2 ? SKColors.Red : SKColors.Blue);
        return bitmap;
    }

    [Fact]
    public void SmartSlicesWidePhotosOnly()
    {
        // Smart needs at least 2:1: 200x100 splits in two and 199x100 stays one page. Frame never
        // splits. Panorama splits even at 1.5:1 (two pages) and keeps a tall photo on one page.
        Assert.Equal(2, FrameEngine.PageCount(200, 100, FrameMode.Smart));
        Assert.Equal(1, FrameEngine.PageCount(199, 100, FrameMode.Smart));
        Assert.Equal(1, FrameEngine.PageCount(300, 100, FrameMode.Frame));
        Assert.Equal(2, FrameEngine.PageCount(150, 100, FrameMode.Panorama));
        Assert.Equal(1, FrameEngine.PageCount(100, 300, FrameMode.Panorama));
        // A reduced preview is split as its full size: a 100x50 bitmap of a 400x100 photo.
        using var photo = Halves(100, 50);
        var recipe = new EditRecipe { Frame = FrameMode.Smart };
        // The last two arguments give the full size, so the split follows 400x100 (four pages)
        // although the bitmap is 100x50; page 0 holds the red left quarter and page 3 the blue
        // right quarter.
        using var left = FrameEngine.Render(photo, Meta, recipe, 0, 1000, 400, 100);
        using var right = FrameEngine.Render(photo, Meta, recipe, 3, 1000, 400, 100);
        // Sampling a third of the way down lands in the photo, above the caption band.
        Assert.Equal(SKColors.Red, left.GetPixel(left.Width / 2, left.Height / 3));
        Assert.Equal(SKColors.Blue, right.GetPixel(right.Width / 2, right.Height / 3));
        // Page 4 is past the last of the four pages and is refused.
        Assert.Throws<InvalidDataException>(() => FrameEngine.Render(photo, Meta, recipe, 4, 1000, 400, 100));
        // Under 2:1, Smart is one Frame page.
        using var single = FrameEngine.Render(photo, Meta, recipe, 0, 1000, 150, 100);
        using var frame = FrameEngine.Render(photo, Meta, recipe with { Frame = FrameMode.Frame }, 0, 1000, 150, 100);
        Assert.Equal((frame.Width, frame.Height), (single.Width, single.Height));
    }

    [Fact]
    public void MatteStylesDrawAndKeepTheColourType()
    {
        using var photo = Halves(120, 80);
        // Each style is paired with the matte colour expected at a corner pixel.
        foreach (var (style, color) in new[] { (MatteStyle.Classic, SKColors.White), (MatteStyle.NightWindow, new SKColor(0x12, 0x12, 0x14)),
            (MatteStyle.Receipt, new SKColor(0xf6, 0xf3, 0xea)), (MatteStyle.StoreFascia, SKColors.White) })
        {
            var recipe = new EditRecipe { Matte = style, ManufacturerLogo = true };
            using var page = FrameEngine.Render(photo, Meta, recipe, 0, 800);
            Assert.Equal(color, page.GetPixel(2, 2));
            // The caption's ink shows in the band under the photo.
            var photoBottom = Enumerable.Range(0, page.Height).Last(y => page.GetPixel(page.Width / 4, y) == SKColors.Red);
            // Starting two rows below the photo, some row within the next eighth of the page
            // height must hold a pixel that differs from the matte colour.
            Assert.Contains(Enumerable.Range(photoBottom + 2, page.Height / 8), y => Enumerable.Range(0, page.Width).Any(x => page.GetPixel(x, y) != color));
            if (style == MatteStyle.StoreFascia)
            {
                // StoreFascia draws coloured bands at the bottom edge: one colour two rows from
                // the edge, another a fortieth of the page height up.
                Assert.Equal(new SKColor(0xd8, 0x44, 0x3e), page.GetPixel(2, page.Height - 2));
                Assert.Equal(new SKColor(0x08, 0x77, 0x5e), page.GetPixel(2, page.Height - page.Height / 40));
            }
            // Missing texts leave their lines out, so the band shrinks.
            using var bare = FrameEngine.Render(photo, new PhotoMetadata(), recipe, 0, 800);
            // A cross-multiplied ratio check: bare.Height/bare.Width < page.Height/page.Width, so
            // the page without texts is relatively shorter.
            Assert.True(bare.Height * page.Width < page.Height * bare.Width);
        }
        // The 16-bit export hands in linear floats and reads them back: the matte is converted.
        using var linear = new SKBitmap(new SKImageInfo(120, 80, SKColorType.RgbaF32, SKAlphaType.Opaque, SKColorSpace.CreateSrgbLinear()));
        // Nearest sampling copies the red and blue halves into the float bitmap without blending
        // across their edge.
        photo.ScalePixels(linear, new SKSamplingOptions(SKFilterMode.Nearest));
        using var night = FrameEngine.Render(linear, Meta, new EditRecipe { Matte = MatteStyle.NightWindow }, 0, 400);
        // The page keeps the RgbaF32 colour type and a linear colour space instead of dropping to
        // 8-bit sRGB.
        Assert.Equal(SKColorType.RgbaF32, night.ColorType);
        Assert.True(night.ColorSpace.GammaIsLinear);
        // The night matte's sRGB byte 0x12 is about 0.07 as a plain fraction, but about 0.006 once
        // converted to linear light, so this range shows that the conversion happened.
        Assert.InRange(ImageEngine.FromFloatBitmap(night).Pixels[0], .004f, .008f);
    }
}
