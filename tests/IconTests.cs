using System.Diagnostics;
using System.Text.Json;
using SkiaSharp;

namespace Konbini.Tests;

/// <summary>
/// The built host program run as a process, for what lives in Program.Main: the icon modes and
/// the session lock. The test project references the host, so its dll sits beside the tests.
/// </summary>
static class HostProcess
{
    public static Process Start(params string[] args)
    {
        var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Konbini.IosHost.dll"));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        return Process.Start(info)!;
    }

    /// <summary>Runs to the end with stdin closed; returns the exit code and stderr.</summary>
    public static (int Code, string Error) Run(params string[] args)
    {
        using var process = Start(args);
        process.StandardInput.Close();
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(60_000), "host did not exit");
        return (process.ExitCode, error.Result);
    }
}

public class IconTests
{
    [Fact]
    public void AppIconWritesEverySlotAtItsPixelSize()
    {
        var dir = Path.Combine(HostDriver.TempFolder(), "icons");
        var (code, error) = HostProcess.Run("--app-icon", dir);
        Assert.True(code == 0, error);
        var expected = new[] { 16, 32, 128, 256, 512 }
            .SelectMany(s => new[] { ($"icon_{s}x{s}.png", s), ($"icon_{s}x{s}@2x.png", 2 * s) }).ToList();
        Assert.Equal(expected.Select(e => e.Item1).Order(), Directory.GetFiles(dir).Select(Path.GetFileName).Order());
        foreach (var (name, size) in expected)
        {
            using var bitmap = SKBitmap.Decode(Path.Combine(dir, name));
            Assert.Equal((size, size), (bitmap.Width, bitmap.Height));
            // The rounded white tile covers the centre; the corner outside it stays transparent.
            Assert.Equal(255, bitmap.GetPixel(size / 2, size / 8).Alpha);
            Assert.Equal(0, bitmap.GetPixel(0, 0).Alpha);
        }
    }

    [Fact]
    public void IconListingDrawsEachShapeOnA48PixelCanvas()
    {
        var root = HostDriver.TempFolder();
        var listing = Path.Combine(root, "icons.json");
        File.WriteAllText(listing, JsonSerializer.Serialize(new Dictionary<string, object[][]>
        {
            ["mark"] = [["path", new { d = "M2 2 L20 20" }], ["circle", new { cx = 12, cy = 12, r = 5 }],
                ["rect", new { x = 2, y = 20, width = 4, height = "2.5" }], ["line", new { x1 = 22, y1 = 2, x2 = 22, y2 = 10 }]],
            ["blank"] = [],
            ["rounded"] = [["rect", new { x = 4, y = 4, width = 16, height = 16, rx = 6 }]],
        }));
        var (code, error) = HostProcess.Run("--icons", listing, Path.Combine(root, "out"));
        Assert.True(code == 0, error);
        using var mark = SKBitmap.Decode(Path.Combine(root, "out", "mark.png"));
        using var blank = SKBitmap.Decode(Path.Combine(root, "out", "blank.png"));
        Assert.Equal((48, 48), (mark.Width, mark.Height));
        // Each shape is drawn in a 24-unit space scaled by two: the path's middle (11, 11), the
        // circle's right edge (17, 12), the rectangle's top edge and the line.
        foreach (var (x, y) in new[] { (22, 22), (34, 24), (8, 40), (44, 12) })
            Assert.True(mark.GetPixel(x, y).Alpha > 100, $"nothing drawn at {x},{y}");
        Assert.Equal(0, mark.GetPixel(40, 46).Alpha);
        Assert.All(blank.Pixels, p => Assert.Equal(0, p.Alpha));
        // A rect with rx alone rounds its corners by rx both ways, as in SVG.
        using var rounded = SKBitmap.Decode(Path.Combine(root, "out", "rounded.png"));
        Assert.Equal(0, rounded.GetPixel(8, 8).Alpha);
        Assert.True(rounded.GetPixel(24, 8).Alpha > 100);
    }
}
