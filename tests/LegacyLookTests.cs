/*
 * Builds a legacy look as two XMP files, a preset whose Look names a UUID and a profile carrying
 * its tables as encoded attributes, then drives the host with it. One test installs and renders it
 * and checks that a new host on the same root reports it ready; the other checks that without an
 * install the look neither resolves nor applies.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Konbini.Core;
using SkiaSharp;

namespace Konbini.Tests;

public class LegacyLookTests
{
    static readonly XNamespace Crs = "http://ns.adobe.com/camera-raw-settings/1.0/";

    /// <summary>
    /// BigTable's text form: base-85 digits, least significant first, five per four bytes and
    /// k + 1 for a last group of k; the bytes are the inflated length and a zlib stream.
    /// </summary>
    static string Encode(byte[] table)
    {
        // Layout before text encoding: the table's length as four bytes in BitConverter's native
        // order, then the zlib data.
        var packed = new MemoryStream();
        packed.Write(BitConverter.GetBytes(table.Length));
        // leaveOpen keeps packed usable after disposal, which flushes the last compressed block
        // before ToArray.
        using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, true)) zlib.Write(table);
        var bytes = packed.ToArray();
        var text = new StringBuilder();
        for (int i = 0; i < bytes.Length; i += 4)
        {
            // Bytes go in groups of four; a tail of n bytes uses n + 1 digits, enough since
            // 85^(n+1) exceeds 256^n, as 85^5 exceeds 2^32 for a full group.
            int n = Math.Min(4, bytes.Length - i);
            ulong value = 0;
            for (int k = 0; k < n; k++) value |= (ulong)bytes[i + k] << (8 * k);
            // For a tail of the bytes 01 02, value is 0x0201 = 513, giving the three digits 513 %
            // 85 = 3, then 6, then 0, written as 360.
            for (int d = 0; d < (n == 4 ? 5 : n + 1); d++, value /= 85)
                text.Append("0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ.-:+=^!/*?`'|()[]{}@%$#"[(int)(value % 85)]);
        }
        return text.ToString();
    }

    static byte[] Table(Action<BinaryWriter> write)
    {
        var stream = new MemoryStream();
        // Disposing the writer closes the stream, but ToArray still works on a closed
        // MemoryStream.
        using (var writer = new BinaryWriter(stream)) write(writer);
        return stream.ToArray();
    }

    /// <summary>
    /// A preset and profile pair with identity 2-division tables; the preset's Saturation -100
    /// makes the look turn every colour grey, so a render shows whether it ran.
    /// </summary>
    static (string preset, string profile) WriteLook(string folder)
    {
        var rgb = Table(w => { foreach (int v in new[] { 1, 1, 3, 2 }) w.Write(v); for (int i = 0; i < 24; i++) w.Write((ushort)0); foreach (int v in new[] { 2, 2, 0 }) w.Write(v); w.Write(0.0); w.Write(2.0); });
        var hsv = Table(w => { foreach (int v in new[] { 0, 1, 2, 2, 2 }) w.Write(v); for (int i = 0; i < 8; i++) { w.Write(0f); w.Write(1f); w.Write(1f); } w.Write(0); });
        // Each table's id is the hex MD5 of its bytes; the profile names its tables by these ids
        // and stores each one's text under Table_ plus the id.
        string rgbId = Convert.ToHexString(MD5.HashData(rgb)), hsvId = Convert.ToHexString(MD5.HashData(hsv));
        XElement Description(params object[] content) => new("Description", new XAttribute(XNamespace.Xmlns + "crs", Crs), content);
        var preset = Description(new XAttribute(Crs + "Saturation", -100),
            new XElement(Crs + "Look", new XElement("Description", new XAttribute(Crs + "UUID", "5EED"), new XAttribute(Crs + "Amount", 1))));
        var profile = Description(new XAttribute(Crs + "UUID", "5eed"), new XAttribute(Crs + "RGBTable", rgbId), new XAttribute(Crs + "LookTable", hsvId),
            new XAttribute(Crs + "Table_" + rgbId, Encode(rgb)), new XAttribute(Crs + "Table_" + hsvId, Encode(hsv)));
        preset.Save(Path.Combine(folder, "preset.xmp"));
        profile.Save(Path.Combine(folder, "profile.xmp"));
        return (Path.Combine(folder, "preset.xmp"), Path.Combine(folder, "profile.xmp"));
    }

    [Fact]
    public void InstalledLookRendersAndLoadsAgain()
    {
        var root = HostDriver.TempFolder();
        var (preset, profile) = WriteLook(HostDriver.TempFolder());
        using (var host = new HostDriver(root))
        {
            Assert.True(host.Result(new { op = "installLegacy", preset, profile }).GetProperty("legacyReady").GetBoolean());
            host.Result(new { op = "open", paths = new[] { TestPhotos.Save(Path.Combine(root, "a.jpg")) } });
            host.Result(new { op = "control", name = "LookId", value = "the-usual" });
            var render = host.Result(new { op = "render", page = 0, before = false, draft = false, crop = false, frame = false });
            using var preview = SKBitmap.Decode(render.GetProperty("preview").GetString());
            var pixel = preview.GetPixel(preview.Width / 4, preview.Height / 2);
            // Channels within two levels of each other show that the preset's Saturation -100 took
            // effect, so the installed look ran.
            Assert.True(Math.Abs(pixel.Red - pixel.Blue) <= 2 && Math.Abs(pixel.Green - pixel.Blue) <= 2, $"not grey: {pixel}");
        }
        // A second host on the same root, not initialised on construction, must report the look
        // ready after an explicit init.
        using var again = new HostDriver(root, init: false);
        Assert.True(again.Result(new { op = "init" }).GetProperty("legacyReady").GetBoolean());
    }

    [Fact]
    public void LegacyLookNeedsItsAssets()
    {
        Assert.Null(LookCatalog.Resolve("the-usual", null));
        using var host = new HostDriver();
        host.Result(new { op = "open", paths = new[] { TestPhotos.Save(Path.Combine(host.Root, "a.jpg")) } });
        host.Result(new { op = "control", name = "LookId", value = "the-usual" });
        var state = host.Result(new { op = "preset", action = "create", name = "usual", parts = (int)PresetParts.Look });
        Assert.False(state.GetProperty("legacyReady").GetBoolean());
        var presetId = state.GetProperty("presets")[0].GetProperty("Id").GetString();
        // Creating a preset that records only the Look part still succeeds; applying it is what
        // fails, with an error that mentions legacy.
        Assert.Contains("legacy", host.Error(new { op = "preset", action = "apply", presetId }));
    }
}
