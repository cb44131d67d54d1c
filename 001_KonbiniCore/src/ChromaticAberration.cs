namespace Konbini.Core;

// SKELETON (issue 4): replace with the real implementation.
internal static class ChromaticAberration
{
    internal static void Apply(PixelImage image, float amount, CancellationToken token) => throw new NotImplementedException();
}
