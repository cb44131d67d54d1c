/*
 * Contract for decoding a photo at a requested long edge, and for thumbnail bytes at 240 by
 * default.
 */
namespace Konbini.Core;

public interface IPhotoDecoder
{
    PixelImage Decode(string path, int longEdge, CancellationToken cancellation = default);
    byte[] Thumbnail(string path, int longEdge = 240);
}
