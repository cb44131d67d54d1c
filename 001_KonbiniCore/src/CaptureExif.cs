namespace Konbini.Core;

// SKELETON (issue 6): replace with the real implementation.
internal sealed class CaptureExif(IReadOnlyList<MetadataExtractor.Directory> directories)
{
    public string Description(int tag) => throw new NotImplementedException();
    public string RationalDescription(int tag) => throw new NotImplementedException();
    public bool TryIso(out int iso) => throw new NotImplementedException();
}
