using System.Text.Json;
using Konbini.Core;

namespace Konbini.Tests;

public class ValuesTests
{
    [Fact]
    public void CropClampsAndTurnsWithTheFrame()
    {
        // Out of range values are pulled in, and a collapsed side keeps the minimum size.
        Assert.Equal(new CropRegion(0, .99f, 1, .01f), new CropRegion(-1, 2, 5, 0).Validate());
        Assert.Throws<InvalidDataException>(() => new CropRegion(0, 0, float.NaN, 1).Validate());
        var start = new CropRegion(.25f, .125f, .5f, .25f);
        var turned = start.RotateClockwise();
        Assert.Equal(new CropRegion(.625f, .25f, .25f, .5f), turned);
        Assert.Equal(start, turned.RotateClockwise().RotateClockwise().RotateClockwise());
    }

    [Fact]
    public void HslChangesOnlyItsBand()
    {
        // Green, blue and grey pixels, linear.
        var image = new PixelImage(3, 1, [0, .5f, 0, 0, 0, .5f, .3f, .3f, .3f]);
        var hsl = new HslSettings().With(ColorBand.Green, HslChannel.Saturation, -100).With(ColorBand.Red, HslChannel.Luminance, 100).Validate();
        Assert.Equal(hsl, JsonSerializer.Deserialize<HslSettings>(JsonSerializer.Serialize(hsl)));
        hsl.Apply(image);
        var p = image.Pixels;
        Assert.True(p[0] > .4f && Math.Abs(p[0] - p[1]) < 1e-3 && Math.Abs(p[2] - p[1]) < 1e-3, "green is not grey");
        // Blue is outside both bands; grey has no hue, so the red luminance leaves it alone.
        float[] unchanged = [0, 0, .5f, .3f, .3f, .3f];
        for (int i = 0; i < 6; i++) Assert.Equal(unchanged[i], p[i + 3], 1e-4f);
        Assert.Throws<InvalidDataException>(() => new HslSettings().With(ColorBand.Red, (HslChannel)3, 10));
    }

    [Fact]
    public void ExportOptionsRejectWhatCannotBeWritten()
    {
        new ExportOptions().Validate();
        foreach (var options in new ExportOptions[] { new() { JpegQuality = 0 }, new() { Resolution = (ExportResolution)9 }, new() { NamePrefix = "a/" } })
            Assert.Throws<InvalidDataException>(() => options.Validate());
    }
}
