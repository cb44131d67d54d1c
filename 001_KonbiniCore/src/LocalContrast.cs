namespace Konbini.Core;

// SKELETON (issue 4): replace with the real implementation.
internal static class LocalContrast
{
    internal static void Apply(PixelImage image, float texture, float clarity, CancellationToken token) => throw new NotImplementedException();
    internal static void AddHaze(PixelImage image, float haze, CancellationToken token) => throw new NotImplementedException();
}
