using System.Buffers.Binary;
using Konbini.Core;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;

namespace Konbini.Tests;

public class MetadataTests
{
    [Fact]
    public void RafHeaderGivesItsExposureBias()
    {
        var folder = HostDriver.TempFolder();
        // Magic, the directory offset at 0x5C, then at 0x64 two entries: another tag, then
        // RawExposureBias -2/3.
        var raf = new byte[0x64 + 4 + 8 + 8];
        "FUJIFILMCCD-RAW "u8.CopyTo(raf);
        BinaryPrimitives.WriteUInt32BigEndian(raf.AsSpan(0x5C), 0x64);
        BinaryPrimitives.WriteUInt32BigEndian(raf.AsSpan(0x64), 2);
        BinaryPrimitives.WriteUInt16BigEndian(raf.AsSpan(0x68), 0x0100);
        BinaryPrimitives.WriteUInt16BigEndian(raf.AsSpan(0x6A), 4);
        BinaryPrimitives.WriteUInt16BigEndian(raf.AsSpan(0x70), 0x9650);
        BinaryPrimitives.WriteUInt16BigEndian(raf.AsSpan(0x72), 4);
        BinaryPrimitives.WriteInt16BigEndian(raf.AsSpan(0x74), -2);
        BinaryPrimitives.WriteInt16BigEndian(raf.AsSpan(0x76), 3);
        var good = Path.Combine(folder, "good.raf");
        File.WriteAllBytes(good, raf);
        // The bias reaches the record although the general parse of this header-only file fails.
        Assert.Equal(-0.6667f, PhotoReader.ReadMetadata(good).RawExposureBias!.Value, 4);
        var truncated = Path.Combine(folder, "truncated.raf");
        File.WriteAllBytes(truncated, raf[..0x75]);
        Assert.Null(FujiRawMetadata.ExposureBias(truncated));
        Assert.Null(FujiRawMetadata.ExposureBias(TestPhotos.Save(Path.Combine(folder, "plain.jpg"))));
        Assert.Null(FujiRawMetadata.ExposureBias(Path.Combine(folder, "missing.raf")));
    }

    [Fact]
    public void ExposureLineForms()
    {
        var path = TestPhotos.JpegWithExif(Path.Combine(HostDriver.TempFolder(), "b.jpg"),
            new(ExposureTime: (2, 1), FNumber: (56, 10), FocalLength: (185, 10)));
        Assert.Equal("18.5mm  f/5.6  2 sec  ISO 400", PhotoReader.ReadMetadata(path).Exposure);
        // Tags only in IFD0: a zero f-number gives way to the APEX aperture, 0.8 s reads as a
        // fraction, and a saturated ISO gives way to the recommended exposure index.
        var ifd0 = new ExifIfd0Directory();
        ifd0.Set(ExifDirectoryBase.TagFNumber, new Rational(0, 1));
        ifd0.Set(ExifDirectoryBase.TagAperture, new Rational(497, 100));
        ifd0.Set(ExifDirectoryBase.TagExposureTime, new Rational(8, 10));
        ifd0.Set(ExifDirectoryBase.TagIsoEquivalent, (ushort)65535);
        ifd0.Set(ExifDirectoryBase.TagRecommendedExposureIndex, 102400u);
        Assert.Equal("f/5.6  1/1.3 sec  ISO 102400", PhotoReader.ReadMetadata([ifd0]).Exposure);
    }
}
