/*
 * Reads capture metadata and decodes photos into linear RGB PixelImage buffers. RAW files go to
 * RawNative; everything else is decoded by a Skia codec, or by TiffCodec for TIFF files Skia
 * cannot open. Decoded bitmaps are then rotated to their orientation, scaled down and linearized.
 * Thumbnail reuses those steps and returns JPEG bytes. ReadMetadata reduces a list of metadata
 * directories to one PhotoMetadata record. RefreshMetadata merges a fresh read into a cached
 * record and keeps cached values wherever the new read came back empty.
 */
using System.Collections.Concurrent;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Exif.Makernotes;
using SkiaSharp;
using System.IO;

namespace Konbini.Core;

/// <summary>
/// One boundary for RAW and non-RAW photos. The RAW decoder deliberately uses
/// as-shot white balance and linear output: any look is applied later as
/// a separately described, cancellable operation.
/// </summary>
public sealed class PhotoReader : IPhotoDecoder
{
    /// <summary>File extensions decoded through the RAW decoder.</summary>
    static readonly HashSet<string> RawExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".raf", ".dng", ".arw", ".nef", ".cr2", ".cr3",
        ".rw2", ".orf", ".pef", ".srw", ".raw"
    };

    /// <summary>Returns true when the file extension names a RAW image.</summary>
    public static bool IsRaw(string path) => RawExtensions.Contains(System.IO.Path.GetExtension(path));

    /// <summary>Returns whether the application intends to read the file format.</summary>
    public static bool Supported(string path) => IsRaw(path) ||
        new[] { ".jpg", ".jpeg", ".png", ".webp", ".tif", ".tiff" }.Contains(System.IO.Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>Reads the capture facts shown and recorded by the application.</summary>
    public static PhotoMetadata ReadMetadata(string path)
    {
        // The RAW exposure bias is read separately and kept even when the
        // general metadata cannot be parsed.
        var rawBias = FujiRawMetadata.ExposureBias(path);
        // Any exception from the metadata library falls back to a neutral record: empty strings,
        // orientation 1, 5500 K marked as not known, and the separately read bias.
        try { return ReadMetadata(ImageMetadataReader.ReadMetadata(path), rawBias); }
        catch { return new PhotoMetadata("", "", "", 1, 5500f, false, "", rawBias); }
    }

    internal static PhotoMetadata ReadMetadata(IReadOnlyList<MetadataExtractor.Directory> directories,
        float? rawExposureBias = null)
    {
        // A missing IFD0 directory leaves ifd0 null, which gives an empty make and model and
        // orientation 1.
        var ifd0 = directories.OfType<ExifIfd0Directory>().FirstOrDefault();
        var capture = new CaptureExif(directories);
        var manufacturer = TrimmedDescription(ifd0, ExifDirectoryBase.TagMake);
        var camera = TrimmedDescription(ifd0, ExifDirectoryBase.TagModel);
        var lens = capture.Description(ExifDirectoryBase.TagLensModel);
        // When the standard lens tag is empty, the first tag named "Lens Model" in any directory
        // is used.
        if (lens.Length == 0) lens = directories.SelectMany(d => d.Tags).FirstOrDefault(t => t.Name == "Lens Model")?.Description ?? "";
        var shutter = capture.RationalDescription(ExifDirectoryBase.TagExposureTime);
        var aperture = capture.RationalDescription(ExifDirectoryBase.TagFNumber);
        if (aperture.Length == 0) aperture = capture.RationalDescription(ExifDirectoryBase.TagAperture);
        string iso = capture.TryIso(out var iv) ? iv.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
        var focalLength = capture.RationalDescription(ExifDirectoryBase.TagFocalLength);
        // Empty parts are dropped before joining with two spaces, so a file with only ISO 400
        // yields just "ISO 400".
        var exposure = string.Join("  ", new[] { focalLength, aperture, shutter, iso.Length > 0 ? "ISO " + iso : "" }.Where(s => s.Length > 0));
        var orientation = ifd0?.ContainsTag(ExifDirectoryBase.TagOrientation) == true
            ? ifd0.GetInt32(ExifDirectoryBase.TagOrientation) : 1;

        // Directories are scanned in order, so the last in-range value wins. Values outside
        // 2000–12000 K, or values that cannot be read as integers, leave the 5500 K default and
        // TemperatureKnown false.
        var baseTemperature = 5500f; var temperatureKnown = false;
        foreach (var directory in directories)
        {
            foreach (var tag in directory.Tags.Where(t =>
                t.Name is "Color Temperature" or "White Balance Temperature"))
            {
                if (directory.TryGetInt32(tag.Type, out var value) && value is >= 2000 and <= 12000)
                { baseTemperature = value; temperatureKnown = true; }
            }
        }
        return new PhotoMetadata(camera, lens, exposure, orientation, baseTemperature, temperatureKnown,
            manufacturer, rawExposureBias);
    }

    /// <summary>Updates capture facts while preserving user labels and ratings.</summary>
    public static PhotoMetadata RefreshMetadata(string path, PhotoMetadata cached)
    {
        // Properties not listed in the with-expression, including Orientation and any user labels
        // or ratings, keep their cached values.
        var updated = ReadMetadata(path);
        return cached with
        {
            Camera = updated.Camera.Length > 0 ? updated.Camera : cached.Camera,
            Lens = updated.Lens.Length > 0 ? updated.Lens : cached.Lens,
            Exposure = updated.Exposure.Length > 0 ? updated.Exposure : cached.Exposure,
            Manufacturer = updated.Manufacturer.Length > 0 ? updated.Manufacturer : cached.Manufacturer,
            RawExposureBias = updated.RawExposureBias ?? cached.RawExposureBias,
            // A newly absent camera value cannot be distinguished from a
            // cancelled display parser. Never discard a previously observed
            // value in favor of the generic fallback.
            BaseTemperature = updated.TemperatureKnown ? updated.BaseTemperature : cached.BaseTemperature,
            TemperatureKnown = updated.TemperatureKnown || cached.TemperatureKnown
        };
    }

    /// <summary>Decodes a display-size working image.</summary>
    public PixelImage Decode(string path, int longEdge, CancellationToken cancellation = default)
    {
        // Cancellation is checked before any file is opened. After that, RAW decoding polls the
        // token itself and FromBitmap checks it on every row.
        cancellation.ThrowIfCancellationRequested();
        if (IsRaw(path)) return RawNative.Decode(path, longEdge, cancellation);
        using var stream = File.OpenRead(path);
        // SKCodec.Create returns null for data it cannot identify. That case alone takes the TIFF
        // fallback; the ".tif" prefix matches both .tif and .tiff.
        using var codec = SKCodec.Create(stream);
        // Some valid TIFF files are outside Skia's codec matrix; route TIFF
        // through its own reader.
        if (codec is null)
        {
            if (System.IO.Path.GetExtension(path).StartsWith(".tif", StringComparison.OrdinalIgnoreCase))
                return TiffCodec.Read(path, longEdge);
            throw new InvalidDataException("could not decode this photo");
        }
        // The buffer is unpremultiplied RGBA8888 in sRGB, which matches the 4-byte RGB-first
        // layout FromBitmap reads.
        var bitmap = new SKBitmap(new SKImageInfo(codec.Info.Width, codec.Info.Height,
            SKColorType.Rgba8888, SKAlphaType.Unpremul, SKColorSpace.CreateSrgb()));
        try
        {
            if (codec.GetPixels(bitmap.Info, bitmap.GetPixels()) != SKCodecResult.Success)
                throw new InvalidDataException("photo decoding failed");
            // Skia's encoded origin uses the same 1–8 numbering as EXIF orientation, so it can be
            // passed straight to Orient.
            using var display = Orient(bitmap, (int)codec.EncodedOrigin);
            return FromBitmap(display, longEdge, cancellation);
        }
        finally { bitmap.Dispose(); }
    }

    /// <summary>Embedded JPEG preview for RAW files; other formats reuse the display decode path.</summary>
    public byte[] Thumbnail(string path, int longEdge = 240)
    {
        if (IsRaw(path))
        {
            var embedded = RawNative.Thumbnail(path);
            // An empty preview, or one Skia cannot decode, returns an empty array rather than
            // falling back to a full RAW decode.
            if (embedded.Length > 0)
            {
                using var preview = SKBitmap.Decode(embedded);
                if (preview is not null)
                {
                    // The preview bytes are not rotated by RawNative, so the orientation comes
                    // from the file's EXIF metadata.
                    using var oriented = Orient(preview, ReadMetadata(path).Orientation);
                    using var resized = ResizeBitmap(oriented, longEdge);
                    using var image = SKImage.FromBitmap(resized);
                    // Both branches encode JPEG at quality 88.
                    using var encoded = image.Encode(SKEncodedImageFormat.Jpeg, 88);
                    return encoded.ToArray();
                }
            }
            return Array.Empty<byte>();
        }
        using var bitmap = ImageEngine.ToBitmap(Decode(path, longEdge));
        using var thumbnailImage = SKImage.FromBitmap(bitmap);
        using var data = thumbnailImage.Encode(SKEncodedImageFormat.Jpeg, 88);
        return data.ToArray();
    }

    public static SKBitmap ResizeBitmap(SKBitmap source, int longEdge)
    {
        // The scale is capped at 1, so images are only ever reduced. For example, 6000×4000 with
        // longEdge 240 gives 0.04 and 240×160. Each side is at least 1 pixel.
        var scale = Math.Min(1.0, longEdge / (double)Math.Max(source.Width, source.Height));
        var target = new SKBitmap(new SKImageInfo(
            Math.Max(1, (int)Math.Round(source.Width * scale)),
            Math.Max(1, (int)Math.Round(source.Height * scale)), SKColorType.Rgba8888, SKAlphaType.Opaque, SKColorSpace.CreateSrgb()));
        using var canvas = new SKCanvas(target);
        using var image = SKImage.FromBitmap(source);
        canvas.DrawImage(image, new SKRect(0, 0, target.Width, target.Height), SKSamplingOptions.Default);
        return target;
    }

    /// <summary>
    /// Applies the EXIF orientation transform. Values 5–8 swap the output width and height. 1 and
    /// any unrecognized value draw the source unchanged.
    /// </summary>
    public static SKBitmap Orient(SKBitmap source, int orientation)
    {
        var rotated = orientation >= 5 && orientation <= 8;
        var target = new SKBitmap(rotated ? source.Height : source.Width, rotated ? source.Width : source.Height, false);
        using var canvas = new SKCanvas(target);
        switch (orientation)
        {
            case 2: canvas.Translate(target.Width, 0); canvas.Scale(-1, 1); break;
            case 3: canvas.Translate(target.Width, target.Height); canvas.RotateDegrees(180); break;
            case 4: canvas.Translate(0, target.Height); canvas.Scale(1, -1); break;
            case 5: canvas.RotateDegrees(90); canvas.Scale(1, -1); break;
            // Translating by the target width and then rotating 90° maps the source's top-left
            // corner to the target's top-right, which turns the image clockwise.
            case 6: canvas.Translate(target.Width, 0); canvas.RotateDegrees(90); break;
            case 7: canvas.Translate(target.Width, target.Height); canvas.RotateDegrees(90); canvas.Scale(-1, 1); break;
            case 8: canvas.Translate(0, target.Height); canvas.RotateDegrees(-90); break;
        }
        canvas.DrawBitmap(source, 0, 0);
        return target;
    }

    /// <summary>Converts a decoded display bitmap into linear RGB for GPU and tests.</summary>
    public static PixelImage FromBitmap(SKBitmap bitmap, int edge, CancellationToken cancellation = default)
    {
        // ResizeBitmap always returns RGBA8888, which the 4-byte stride below depends on.
        using var scaled = ResizeBitmap(bitmap, edge);
        // checked turns an overflowing pixel count into an OverflowException rather than a wrong
        // allocation size.
        var result = new float[checked(scaled.Width * scaled.Height * 3)];
        unsafe
        {
            var pixels = (byte*)scaled.GetPixels();
            for (var y = 0; y < scaled.Height; y++)
            {
                cancellation.ThrowIfCancellationRequested();
                for (var x = 0; x < scaled.Width; x++)
                {
                    // RowBytes is used as the row stride because rows may be padded beyond Width ×
                    // 4. Alpha is skipped.
                    var src = y * scaled.RowBytes + x * 4;
                    var dst = (y * scaled.Width + x) * 3;
                    for (var c = 0; c < 3; c++)
                        result[dst + c] = ColorMath.Decode(pixels[src + c] / 255f);
                }
            }
        }
        // The original bitmap size is stored beside the scaled size.
        return new PixelImage(scaled.Width, scaled.Height, result, bitmap.Width, bitmap.Height);
    }

    /// <summary>Trimmed tag description, or an empty string when absent.</summary>
    internal static string TrimmedDescription(MetadataExtractor.Directory? directory, int tag) =>
        directory?.GetDescription(tag)?.Trim() ?? "";
}
