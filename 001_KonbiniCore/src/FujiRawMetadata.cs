namespace Konbini.Core;

// SKELETON (issue 6): replace with the real implementation.
public static class FujiRawMetadata
{
    public static float? ExposureBias(string path) => null;
}
