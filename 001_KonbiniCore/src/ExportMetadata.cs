namespace Konbini.Core;

// SKELETON (issue 7): replace with the real implementation.
public sealed class ExportMetadata
{
    public string Warning { get; } = "";
    public static ExportMetadata Read(string path, bool includeLocation) => throw new NotImplementedException();
    public byte[]? Exif(int width, int height) => throw new NotImplementedException();
    public void ApplyTiff(Stream stream, int width, int height) => throw new NotImplementedException();
}
