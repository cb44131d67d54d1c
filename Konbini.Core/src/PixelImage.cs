/*
 * Holds an image as interleaved RGB floats, three per pixel and row by row, together with the size
 * it was derived from.
 */
using System.IO;

namespace Konbini.Core;

public sealed class PixelImage
{
    public int Width { get; }
    public int Height { get; }
    public int OriginalWidth { get; }
    public int OriginalHeight { get; }
    public float[] Pixels { get; }

    /// <summary>
    /// Accepts 1 to 200 million pixels with exactly width × height × 3 floats, and the checked
    /// product throws on overflow. An original size of zero or less falls back to the current size.
    /// </summary>
    public PixelImage(int width, int height, float[] pixels, int originalWidth = 0, int originalHeight = 0)
    {
        if (width < 1 || height < 1 || (long)width * height > 200_000_000L || pixels.Length != checked(width * height * 3))
            throw new InvalidDataException("unsupported image dimensions");
        Width = width; Height = height; Pixels = pixels;
        OriginalWidth = originalWidth > 0 ? originalWidth : width;
        OriginalHeight = originalHeight > 0 ? originalHeight : height;
    }
}
