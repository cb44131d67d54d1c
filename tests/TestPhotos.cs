using System.Text;
using SkiaSharp;

namespace Konbini.Tests;

/// <summary>
/// Photos made by the tests: Skia-encoded images with a colour gradient, and JPEGs carrying an
/// EXIF block written here.
/// </summary>
static class TestPhotos
{
    /// <summary>
    /// Writes a width by height image; the default pixels are a red-green gradient over a blue
    /// ramp, so every channel and tone varies.
    /// </summary>
    public static string Save(string path, int width = 96, int height = 64, Func<int, int, SKColor>? pixel = null, SKEncodedImageFormat format = SKEncodedImageFormat.Jpeg)
    {
        pixel ??= (x, y) => new SKColor((byte)(255 * x / width), (byte)(255 * y / height), (byte)(64 + 128 * (x + y) / (width + height)));
        using var bitmap = new SKBitmap(width, height);
        for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) bitmap.SetPixel(x, y, pixel(x, y));
        using var data = bitmap.Encode(format, 95);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    public sealed record Exif(string Make = "FUJIFILM", string Model = "X100V", string Lens = "23mm F2", int Iso = 400,
        (uint, uint) ExposureTime = default, (uint, uint) FNumber = default, (uint, uint) FocalLength = default,
        string Taken = "2026:05:01 10:20:30", bool Gps = false);

    /// <summary>
    /// A JPEG from Save with an APP1 EXIF segment: IFD0 (make, model), the Exif IFD (exposure
    /// time, f-number, ISO, focal length, lens, date taken) and, with Gps, a GPS IFD at
    /// 35.5 N, 139.25 E.
    /// </summary>
    public static string JpegWithExif(string path, Exif exif, int width = 96, int height = 64)
    {
        Save(path, width, height);
        var exposure = exif.ExposureTime == default ? (1u, 250u) : exif.ExposureTime;
        var fNumber = exif.FNumber == default ? (2u, 1u) : exif.FNumber;
        var focal = exif.FocalLength == default ? (23u, 1u) : exif.FocalLength;
        var ifd0 = new List<Entry> { Ascii(0x010F, exif.Make), Ascii(0x0110, exif.Model), Short(0x0112, 1) };
        var sub = new List<Entry>
        {
            Rational(0x829A, exposure), Rational(0x829D, fNumber), Short(0x8827, (ushort)exif.Iso),
            Ascii(0x9003, exif.Taken), Rational(0x920A, focal), Ascii(0xA434, exif.Lens),
        };
        var gps = exif.Gps ? new List<Entry>
        {
            Ascii(0x0001, "N"), Ratio(0x0002, 5, 35, 1, 30, 1, 0, 1),
            Ascii(0x0003, "E"), Ratio(0x0004, 5, 139, 1, 15, 1, 0, 1),
        } : null;
        // Offsets are from the TIFF header: IFD0 at 8, then the Exif IFD, then the GPS IFD, each
        // followed by its own out-of-line values. Entry sizes do not depend on the pointers'
        // values, so the layout is measured with zeros.
        ifd0.Add(Long(0x8769, 0));
        if (gps is not null) ifd0.Add(Long(0x8825, 0));
        int subOffset = 8 + IfdSize(ifd0), gpsOffset = subOffset + IfdSize(sub);
        ifd0[ifd0.FindIndex(e => e.Tag == 0x8769)] = Long(0x8769, (uint)subOffset);
        if (gps is not null) ifd0[ifd0.FindIndex(e => e.Tag == 0x8825)] = Long(0x8825, (uint)gpsOffset);
        var tiff = new MemoryStream();
        tiff.Write("II*\0"u8); tiff.Write(BitConverter.GetBytes(8u));
        WriteIfd(tiff, ifd0); WriteIfd(tiff, sub);
        if (gps is not null) WriteIfd(tiff, gps);
        var jpeg = File.ReadAllBytes(path);
        var segment = new MemoryStream();
        segment.Write([0xFF, 0xD8, 0xFF, 0xE1]);
        int length = 2 + 6 + (int)tiff.Length;
        segment.Write([(byte)(length >> 8), (byte)length]);
        segment.Write("Exif\0\0"u8); tiff.Position = 0; tiff.CopyTo(segment);
        segment.Write(jpeg, 2, jpeg.Length - 2);
        File.WriteAllBytes(path, segment.ToArray());
        return path;
    }

    /// <summary>One little-endian TIFF IFD entry; its count follows from the type's size.</summary>
    internal sealed record Entry(ushort Tag, ushort Type, byte[] Data)
    {
        public int Count => Data.Length / (Type switch { 3 => 2, 4 => 4, 5 or 10 => 8, _ => 1 });
    }

    internal static Entry Long(ushort tag, params uint[] v) => new(tag, 4, v.SelectMany(BitConverter.GetBytes).ToArray());
    internal static Entry Short(ushort tag, params ushort[] v) => new(tag, 3, v.SelectMany(BitConverter.GetBytes).ToArray());
    internal static Entry Ascii(ushort tag, string v) => new(tag, 2, [.. Encoding.ASCII.GetBytes(v), 0]);
    internal static Entry Bytes(ushort tag, params byte[] v) => new(tag, 1, v);
    /// <summary>RATIONAL (type 5) or SRATIONAL (type 10) values, as numerator, denominator pairs.</summary>
    internal static Entry Ratio(ushort tag, ushort type, params int[] v) => new(tag, type, v.SelectMany(BitConverter.GetBytes).ToArray());
    static Entry Rational(ushort tag, (uint N, uint D) value) => Ratio(tag, 5, (int)value.N, (int)value.D);

    internal static int IfdSize(List<Entry> entries) => 2 + entries.Count * 12 + 4 + entries.Sum(e => e.Data.Length > 4 ? e.Data.Length + e.Data.Length % 2 : 0);

    /// <summary>
    /// Writes an IFD in tag order at the stream's position (an offset from the TIFF header), its
    /// long values after the entries.
    /// </summary>
    internal static void WriteIfd(Stream stream, List<Entry> entries)
    {
        long data = stream.Position + 2 + entries.Count * 12 + 4;
        var extra = new MemoryStream();
        stream.Write(BitConverter.GetBytes((ushort)entries.Count));
        foreach (var entry in entries.OrderBy(e => e.Tag))
        {
            stream.Write(BitConverter.GetBytes(entry.Tag)); stream.Write(BitConverter.GetBytes(entry.Type)); stream.Write(BitConverter.GetBytes(entry.Count));
            if (entry.Data.Length <= 4) { stream.Write(entry.Data); stream.Write(new byte[4 - entry.Data.Length]); }
            else
            {
                stream.Write(BitConverter.GetBytes((uint)(data + extra.Length)));
                extra.Write(entry.Data); if (entry.Data.Length % 2 == 1) extra.WriteByte(0);
            }
        }
        stream.Write(BitConverter.GetBytes(0u));
        extra.Position = 0; extra.CopyTo(stream);
    }
}
