/*
 * Turns a source PixelImage and an EditRecipe into a rendered PixelImage and supplies geometry,
 * resizing and SkiaSharp bitmap conversions around it. Render validates the recipe and runs one
 * parallel per-pixel pass for white balance, exposure, tone and contrast. It then applies the
 * spatial adjustments, the look, grain and blur, halation, chromatic aberration, HSL, geometry,
 * vignette and the optional tone curve, in that order. AutoWhiteBalance and NeutralWhiteBalance
 * produce temperature and tint in the same log model that WhiteBalanceGains turns back into
 * channel gains.
 */
using System;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using SkiaSharp;

namespace Konbini.Core;

public static class ImageEngine
{
    /// <summary>
    /// The log ratio of temperature to the base temperature pushes red and blue in opposite
    /// directions, while tint raises both of them and lowers green. At the base temperature with
    /// tint 0 every gain is 1; doubling the temperature gives red about 1.52 and blue about 0.66.
    /// </summary>
    public static Vector3 WhiteBalanceGains(EditRecipe e, PhotoMetadata metadata)
    {
        if (e.AsShot) return Vector3.One;
        var delta = MathF.Log(e.Temperature / metadata.BaseTemperature);
        var tint = e.Tint / 100;
        var red = MathF.Exp(delta * .6f + tint * .12f);
        var green = MathF.Exp(-tint * .24f);
        var blue = MathF.Exp(-delta * .6f + tint * .12f);
        return new(red, green, blue);
    }

    public static PixelImage Render(PixelImage source, EditRecipe recipe, PhotoMetadata metadata, IPhotoLook? installedLook,
        CancellationToken cancellation = default, UsualSpatialMode usualSpatial = UsualSpatialMode.Preset, Action<PixelImage>? beforeToneCurve = null)
    {
        // Validation comes first, so every later step reads normalized recipe values.
        recipe = recipe.Validate();
        var look = LookCatalog.Resolve(recipe.LookId, installedLook);
        // Exposure is in stops and folded into the gains, so +1 doubles every channel.
        var gains = WhiteBalanceGains(recipe, metadata) * MathF.Pow(2, recipe.Exposure);
        var pixels = new float[source.Pixels.Length];
        // The look runs only when it is enabled, resolved and given a positive amount; every later
        // look step keys off use.
        var use = recipe.UseLook && look != null && recipe.LookAmount > 0;
        var parallel = new ParallelOptions { CancellationToken = cancellation, MaxDegreeOfParallelism = Math.Min(8, Environment.ProcessorCount) };
        var isUsualLook = use && look is RefinedUsualLook or ShadowUsualLook;
        // Only the two usual looks derive a gain from the raw exposure bias. Every other look
        // passes 1, which makes ApplyLook skip compensation.
        var rawGain = isUsualLook ? RefinedUsualLook.ExposureGain(metadata.RawExposureBias) : 1;
        // Dehaze and sharpen are spatial; when either is set, the look is
        // applied in a second pass after them.
        var spatial = recipe.Dehaze != 0 || recipe.Sharpness > 0;
        // Contrast maps to an exponent: +100 gives 2 and -100 gives 0.5.
        var contrast = MathF.Pow(2, recipe.Contrast / 100f);
        var captureHighlights = use && look is NightCityLook
            && recipe.Halation > 0;
        // Highlight energy is stored per pixel only for NightCityLook with halation set, and
        // Halate consumes it near the end.
        var highlights = captureHighlights ? new float[source.Width * source.Height] : null;
        Parallel.For(0, source.Height, parallel, y =>
        {
            for (var x = 0; x < source.Width; x++)
            {
                var i = (y * source.Width + x) * 3;
                var v = new Vector3(source.Pixels[i], source.Pixels[i + 1], source.Pixels[i + 2]) * gains;
                // Numerical epsilon only, not a tone parameter.
                var luma = MathF.Max(1e-6f, Vector3.Dot(v, new(.2126f, .7152f, .0722f)));
                // Shadow and black terms are weighted by powers of (1 - luma), highlight and white
                // terms by powers of luma, and their sum rescales all three channels. At luma 0.2
                // with Shadows at +100 the lift is 0.23 * 0.64 * 0.447, about 0.066.
                var shadow = Math.Clamp(1 - luma, 0, 1);
                var highlight = Math.Clamp(luma, 0, 1);
                var shadowsLift = recipe.Shadows / 100 * .23f * shadow * shadow * MathF.Sqrt(luma);
                var highlightPull = recipe.Highlights / 100 * .30f * highlight * highlight;
                var blacksLift = recipe.Blacks / 100 * .1f * shadow * shadow * shadow;
                var whitesLift = recipe.Whites / 100 * .22f * highlight * highlight * highlight;
                var toned = Math.Max(0f, luma + shadowsLift + highlightPull + blacksLift + whitesLift);
                // The tone ratio is skipped when a custom tone curve is set.
                if (recipe.ToneCurve == null) v *= toned / luma;
                if (recipe.Contrast != 0) v = ImageAdjustments.Contrast(v, contrast);
                // Without spatial steps, highlight capture and the look happen in this pass;
                // otherwise both wait for the second pass after dehaze and sharpen.
                if (!spatial && highlights != null)
                    highlights[y * source.Width + x] = NightCityLook.HighlightEnergy(v);
                // In this pass, highlight energy is taken before the clamp and the look receives
                // values in [0,1].
                v = Vector3.Clamp(v, Vector3.Zero, Vector3.One);
                if (!spatial && use) v = ApplyLook(v, look!, recipe.LookAmount, rawGain);
                pixels[i] = v.X; pixels[i + 1] = v.Y; pixels[i + 2] = v.Z;
            }
        });
        var image = new PixelImage(source.Width, source.Height, pixels, source.OriginalWidth, source.OriginalHeight);
        if (spatial)
        {
            // Dehaze runs before Sharpen, and each returns early at zero strength, so only the
            // adjustments that are set take effect.
            ImageAdjustments.Dehaze(image, recipe.Dehaze / 100f, cancellation);
            ImageAdjustments.Sharpen(image, recipe.Sharpness / 100f, cancellation);
            if (use)
            {
                Parallel.For(0, source.Height, parallel, y =>
                {
                    for (var x = 0; x < source.Width; x++)
                    {
                        var i = (y * source.Width + x) * 3;
                        var v = new Vector3(pixels[i], pixels[i + 1], pixels[i + 2]);
                        if (highlights != null)
                            highlights[y * source.Width + x] = NightCityLook.HighlightEnergy(v);
                        v = ApplyLook(v, look!, recipe.LookAmount, rawGain);
                        pixels[i] = v.X; pixels[i + 1] = v.Y; pixels[i + 2] = v.Z;
                    }
                });
            }
        }
        // The usual looks add their own spatial pass.
        if (isUsualLook)
        {
            RefinedUsualLook.ApplySpatial(image, recipe.LookAmount / 100f, usualSpatial, cancellation);
        }
        // Grain is hashed from the pixel coordinates and the recipe seed so
        // renders are reproducible.
        var grain = (look?.Grain ?? 0) * (recipe.Grain / 100f);
        if (use && (look!.Blur > 0 || grain > 0))
        {
            var filtered = new float[pixels.Length];
            // blend is the share of a 3x3 blur that replaces each pixel, capped at 1.
            var blend = Math.Clamp(look.Blur * recipe.LookAmount / 100f, 0f, 1f);
            Parallel.For(0, source.Height, parallel, y =>
            {
                for (var x = 0; x < source.Width; x++)
                {
                    // unchecked lets the multiplications wrap. Sixteen bits of the mixed hash give
                    // a value in [0,1], and the noise is centered on zero and shared by all three
                    // channels.
                    var hash = unchecked(x * 73856093 ^ y * 19349663 ^ recipe.Seed);
                    hash = unchecked((hash ^ (hash >>> 13)) * 0x4BF19F61);
                    var value = ((hash ^ (hash >>> 16)) & 0xffff) / 65535f;
                    var noise = (value - .5f) * grain * recipe.LookAmount / 100f * .032f;
                    for (var channel = 0; channel < 3; channel++)
                    {
                        var blurred = 0f;
                        if (blend > 0)
                        {
                            // The kernel weights are 1-2-1 in each direction, 16 in total, and
                            // neighbors past the border are clamped to the edge pixel.
                            for (var dy = -1; dy <= 1; dy++)
                            for (var dx = -1; dx <= 1; dx++)
                            {
                                var sx = Math.Clamp(x + dx, 0, source.Width - 1);
                                var sy = Math.Clamp(y + dy, 0, source.Height - 1);
                                blurred += pixels[(sy * source.Width + sx) * 3 + channel]
                                    * (dx == 0 ? 2 : 1) * (dy == 0 ? 2 : 1);
                            }
                        }
                        var i = (y * source.Width + x) * 3 + channel;
                        // Results go to a separate buffer, so neighbors are always read
                        // unmodified.
                        filtered[i] = Math.Clamp(pixels[i] * (1 - blend)
                            + blurred / 16f * blend + noise, 0, 1);
                    }
                }
            });
            image = new PixelImage(source.Width, source.Height, filtered, source.OriginalWidth, source.OriginalHeight);
        }
        if (use && look is ShadowUsualLook)
            ShadowUsualLook.Finish(image, recipe.LookAmount / 100, cancellation);
        // Halation uses the energy captured before the look, scaled by both the look amount and
        // the halation percentage.
        if (highlights != null)
        {
            image = NightCityLook.Halate(image, highlights, recipe.LookAmount / 100f * recipe.Halation / 100f, cancellation);
        }
        // The aberration amount counts the look amount only up to 100%.
        if (use && look is NightCityLook)
        {
            // Chromatic aberration follows halation.
            ChromaticAberration.Apply(image, recipe.ChromaticAberration / 100f * Math.Min(1, recipe.LookAmount / 100f), cancellation);
        }
        // HSL, then geometry, then vignette.
        recipe.Hsl.Apply(image, cancellation);
        // Geometry may return a smaller, rotated image, so the vignette is centered on the cropped
        // frame.
        image = Geometry(image, recipe, cancellation);
        ImageAdjustments.Vignette(image, recipe.Vignette / 100f, cancellation);
        // Callers may observe the image before the tone curve is applied.
        beforeToneCurve?.Invoke(image);
        recipe.ToneCurve?.Apply(image, cancellation);
        return image;
    }
    static Vector3 ApplyLook(Vector3 v, IPhotoLook look, float amount, float rawGain)
    {
        // Raw exposure compensation is applied only when rawGain differs from 1.
        var full = look.Apply(rawGain == 1 ? v : RefinedUsualLook.CompensateExposure(v, rawGain));
        // For TripleXLook, amounts above 100 return the full look with extra contrast instead of a
        // blend: an amount of 350 gives exponent 2^(250/250) = 2.
        if (look is TripleXLook && amount > 100) return ImageAdjustments.Contrast(full, MathF.Pow(2, (amount - 100) / 250));
        // Otherwise the amount is a percentage mix: 40 keeps 60% of the input and adds 40% of the
        // look.
        return Vector3.Clamp(Vector3.Lerp(v, full, amount / 100), Vector3.Zero, Vector3.One);
    }

    /// Straighten and perspective corrections go through the alignment
    /// transform; otherwise a plain rotate and crop is applied.
    public static PixelImage Geometry(PixelImage source, EditRecipe recipe, CancellationToken cancellation = default)
    {
        recipe = recipe.Validate();
        if (recipe.Straighten != 0 || recipe.Horizontal != 0 || recipe.Vertical != 0)
            return AlignmentEngine.Transform(source, recipe, cancellation);
        return Geometry(source, recipe.Rotation, recipe.Crop, cancellation);
    }


    public static PixelImage ResizePreview(PixelImage source, int longEdge, CancellationToken cancellation = default)
    {
        // The image is only ever shrunk: a long edge at or above the current size returns the same
        // instance.
        if (longEdge < 1) throw new ArgumentOutOfRangeException(nameof(longEdge));
        var scale = Math.Min(1, longEdge / (float)Math.Max(source.Width, source.Height));
        if (scale == 1) return source;
        // A 6000x4000 image at long edge 1200 gives a scale of 0.2 and an output of 1200x800.
        var w = Math.Max(1, (int)Math.Round(source.Width * scale));
        var h = Math.Max(1, (int)Math.Round(source.Height * scale));
        var pixels = new float[w * h * 3];
        Parallel.For(0, h, new ParallelOptions { CancellationToken = cancellation, MaxDegreeOfParallelism = Math.Min(8, Environment.ProcessorCount) }, y =>
        {
            // Output pixel centers map onto source coordinates clamped to the image, and bilinear
            // weights come from their fractional parts, so each output pixel reads four source
            // pixels.
            var sy = Math.Clamp((y + .5f) * source.Height / h - .5f, 0, source.Height - 1);
            var y0 = (int)sy;
            var y1 = Math.Min(y0 + 1, source.Height - 1);
            var fy = sy - y0;
            for (var x = 0; x < w; x++)
            {
                var sx = Math.Clamp((x + .5f) * source.Width / w - .5f, 0, source.Width - 1);
                var x0 = (int)sx;
                var x1 = Math.Min(x0 + 1, source.Width - 1);
                var fx = sx - x0;
                for (var c = 0; c < 3; c++)
                {
                    var top = source.Pixels[(y0 * source.Width + x0) * 3 + c] * (1 - fx) + source.Pixels[(y0 * source.Width + x1) * 3 + c] * fx;
                    var bottom = source.Pixels[(y1 * source.Width + x0) * 3 + c] * (1 - fx) + source.Pixels[(y1 * source.Width + x1) * 3 + c] * fx;
                    pixels[(y * w + x) * 3 + c] = top * (1 - fy) + bottom * fy;
                }
            }
        });
        return new(w, h, pixels, source.OriginalWidth, source.OriginalHeight);
    }

    public static PixelImage Geometry(PixelImage source, int rotation, CropRegion crop, CancellationToken cancellation = default)
    {
        // Normalizes to quarter turns from 0 to 3, so -1 becomes 3 and 5 becomes 1.
        rotation = ((rotation % 4) + 4) % 4;
        crop = crop.Validate();
        // With no rotation and a full-frame crop, the source itself is returned.
        if (rotation == 0 && crop == new CropRegion(0, 0, 1, 1)) return source;
        // The crop fractions refer to the rotated frame, so odd quarter turns swap width and
        // height.
        var sourceWidth = rotation % 2 == 0 ? source.Width : source.Height;
        var sourceHeight = rotation % 2 == 0 ? source.Height : source.Width;
        // Clamping keeps left and top inside the frame and gives at least one pixel in each
        // direction without running past the far edge.
        var left = Math.Clamp((int)Math.Round(crop.X * sourceWidth), 0, sourceWidth - 1);
        var top = Math.Clamp((int)Math.Round(crop.Y * sourceHeight), 0, sourceHeight - 1);
        var width = Math.Clamp((int)Math.Round(crop.Width * sourceWidth), 1, sourceWidth - left);
        var height = Math.Clamp((int)Math.Round(crop.Height * sourceHeight), 1, sourceHeight - top);
        var pixels = new float[checked(width * height * 3)];
        for (var y = 0; y < height; y++)
        {
            cancellation.ThrowIfCancellationRequested();
            for (var x = 0; x < width; x++)
            {
                var cropX = x + left;
                var cropY = y + top;
                // Maps a rotated pixel back to the source; each step is a clockwise quarter turn.
                // For rotation 1 on a 4x3 source, output (0,0) reads source (0,2).
                var (sourceX, sourceY) = rotation switch
                {
                    1 => (cropY, source.Height - 1 - cropX),
                    2 => (source.Width - 1 - cropX, source.Height - 1 - cropY),
                    3 => (source.Width - 1 - cropY, cropX),
                    _ => (cropX, cropY),
                };
                Array.Copy(source.Pixels, (sourceY * source.Width + sourceX) * 3, pixels, (y * width + x) * 3, 3);
            }
        }
        // Original dimensions are scaled by the same crop fractions in the rotated frame, tracking
        // the crop's size at full resolution.
        var originalWidth = rotation % 2 == 0 ? source.OriginalWidth : source.OriginalHeight;
        var originalHeight = rotation % 2 == 0 ? source.OriginalHeight : source.OriginalWidth;
        return new(width, height, pixels,
            Math.Max(1, (int)Math.Round(crop.Width * originalWidth)),
            Math.Max(1, (int)Math.Round(crop.Height * originalHeight)));
    }
    public static unsafe SKBitmap ToBitmap(PixelImage source)
    {
        // The 8-bit output is encoded with the sRGB curve, tagged as sRGB and fully opaque.
        var bitmap = new SKBitmap(new SKImageInfo(source.Width, source.Height, SKColorType.Rgba8888, SKAlphaType.Opaque, SKColorSpace.CreateSrgb()));
        var bytes = (byte*)bitmap.GetPixels();
        for (var y = 0; y < source.Height; y++)
        for (var x = 0; x < source.Width; x++)
        {
            var s = (y * source.Width + x) * 3;
            // Offsets use RowBytes because bitmap rows may be padded beyond width * 4 bytes.
            var o = y * bitmap.RowBytes + x * 4;
            bytes[o] = (byte)Math.Clamp((int)Math.Round(ColorMath.Encode(source.Pixels[s]) * 255), 0, 255);
            bytes[o + 1] = (byte)Math.Clamp((int)Math.Round(ColorMath.Encode(source.Pixels[s + 1]) * 255), 0, 255);
            bytes[o + 2] = (byte)Math.Clamp((int)Math.Round(ColorMath.Encode(source.Pixels[s + 2]) * 255), 0, 255);
            bytes[o + 3] = 255;
        }
        return bitmap;
    }
    public static unsafe SKBitmap ToFloatBitmap(PixelImage source)
    {
        // Values are stored linear, without encoding or clamping, and tagged with linear sRGB.
        var bitmap = new SKBitmap(new SKImageInfo(source.Width, source.Height, SKColorType.RgbaF32,
            SKAlphaType.Opaque, SKColorSpace.CreateSrgbLinear()));
        var bytes = (float*)bitmap.GetPixels();
        for (var y = 0; y < source.Height; y++)
        for (var x = 0; x < source.Width; x++)
        {
            var s = (y * source.Width + x) * 3;
            var o = y * bitmap.RowBytes / sizeof(float) + x * 4;
            bytes[o] = source.Pixels[s];
            bytes[o + 1] = source.Pixels[s + 1];
            bytes[o + 2] = source.Pixels[s + 2];
            bytes[o + 3] = 1;
        }
        return bitmap;
    }
    public static unsafe PixelImage FromFloatBitmap(SKBitmap bitmap)
    {
        // Only RGBA float bitmaps are accepted; alpha is dropped.
        if (bitmap.ColorType != SKColorType.RgbaF32)
            throw new InvalidDataException("expected linear floating-point image");
        var pixels = new float[checked(bitmap.Width * bitmap.Height * 3)];
        var bytes = (float*)bitmap.GetPixels();
        for (var y = 0; y < bitmap.Height; y++)
        for (var x = 0; x < bitmap.Width; x++)
        {
            var d = (y * bitmap.Width + x) * 3;
            var s = y * bitmap.RowBytes / sizeof(float) + x * 4;
            pixels[d] = bytes[s];
            pixels[d + 1] = bytes[s + 1];
            pixels[d + 2] = bytes[s + 2];
        }
        return new(bitmap.Width, bitmap.Height, pixels, 0, 0);
    }
    public static (float Temperature, float Tint) AutoWhiteBalance(PixelImage source, PhotoMetadata metadata)
    {
        var sum = Vector3.Zero;
        var count = 0;
        // The stride of 39 floats is a multiple of 3, so it always lands on the red channel of
        // every 13th pixel.
        for (var i = 0; i < source.Pixels.Length; i += 39)
        {
            if (i + 2 >= source.Pixels.Length) break;
            var pixel = new Vector3(source.Pixels[i], source.Pixels[i + 1], source.Pixels[i + 2]);
            // Near-black and near-clipped samples are skipped so noise and clipped channels don't
            // skew the average.
            if (pixel.X > .005 && pixel.Y > .005 && pixel.Z > .005 && Math.Max(pixel.X, Math.Max(pixel.Y, pixel.Z)) < .95)
            {
                sum += pixel;
                count++;
            }
        }
        return count == 0 ? (metadata.BaseTemperature, 0) : NeutralWhiteBalance(sum / count, metadata);
    }
    public static (float Temperature, float Tint) NeutralWhiteBalance(Vector3 p, PhotoMetadata metadata)
    {
        var r = Math.Max(1e-3f, p.X);
        var g = Math.Max(1e-3f, p.Y);
        var b = Math.Max(1e-3f, p.Z);
        // Inverts the WhiteBalanceGains model: delta equalizes red and blue after the gains, and
        // tint brings green to their geometric mean. For an average of (0.5, 0.5, 0.25), delta is
        // ln 0.5 / 1.2, about -0.578, so the temperature is about 0.56 times the base. Tint is
        // ln(0.5 / 0.354) / 0.36, about 0.96, which is returned as 96.
        var delta = MathF.Log(b / r) / 1.2f;
        var tint = MathF.Log(g / MathF.Sqrt(r * b)) / .36f;
        return (Math.Clamp(metadata.BaseTemperature * MathF.Exp(delta), 2000, 12000),
            Math.Clamp(tint * 100, -100, 100));
    }
}
