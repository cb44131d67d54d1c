namespace Konbini.Core;

// SKELETON (issue 4): replace with the real implementation.
public static class AlignmentEngine
{
    public static PixelImage Transform(PixelImage source, EditRecipe recipe, CancellationToken cancellation = default) => throw new NotImplementedException();
}
