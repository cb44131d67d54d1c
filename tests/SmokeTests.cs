namespace Konbini.Tests;

public class SmokeTests
{
    [Fact]
    public void ExifJpegReadsBack()
    {
        var root = HostDriver.TempFolder();
        var path = TestPhotos.JpegWithExif(Path.Combine(root, "a.jpg"), new(Gps: true));
        var dirs = MetadataExtractor.ImageMetadataReader.ReadMetadata(path);
        var all = string.Join("\n", dirs.SelectMany(d => d.Tags).Select(t => $"{t.DirectoryName}|{t.Name}|{t.Description}"));
        Assert.Contains("X100V", all);
        Assert.Contains("GPS Latitude", all);
        Assert.Contains("1/250", all);
        Assert.Contains("23mm F2", all);
        using var driver = new HostDriver();
        var state = driver.Result(new { op = "open", paths = new[] { path } });
        Assert.Equal(1, state.GetProperty("session").GetProperty("Photos").GetArrayLength());
    }
}
