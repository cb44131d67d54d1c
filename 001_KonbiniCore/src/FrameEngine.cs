using SkiaSharp;

namespace Konbini.Core;

// SKELETON (issue 5): replace with the real implementation.
public static class FrameEngine
{
    public static int PageCount(int width, int height, FrameMode mode) => throw new NotImplementedException();
    public static SKBitmap Render(SKBitmap photo, PhotoMetadata metadata, EditRecipe recipe, int page, int longEdge, int originalWidth = 0, int originalHeight = 0) => throw new NotImplementedException();
}
