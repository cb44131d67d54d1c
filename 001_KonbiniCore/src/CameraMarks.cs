namespace Konbini.Core;

// SKELETON (issue 5): replace with the real implementation.
public sealed record CameraMark(string Name);

public static class CameraMarks
{
    public static CameraMark? Resolve(PhotoMetadata metadata) => throw new NotImplementedException();
}
