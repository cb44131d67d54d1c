/*
 * Adjustment steps for linear RGB images stored as interleaved float triples, three floats per
 * pixel in row order. Contrast transforms a single color value, while Sharpen, Dehaze and Vignette
 * rewrite a PixelImage's Pixels in place and check the cancellation token per row or through
 * Parallel.For. Sharpen and Dehaze build luminance maps with the weights in Luma and use
 * FloatFilters for blurring, minimum filtering and bilinear sampling. Dehaze solves its haze model
 * on a downscaled grid and samples the result back at full resolution.
 */
using System;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;

namespace Konbini.Core;

internal static class ImageAdjustments
{
    /// <summary>
    /// Rec. 709 luminance weights; they sum to 1, so a grey pixel's luminance equals its channel
    /// value.
    /// </summary>
    static readonly Vector3 Luma = new(0.2126f, 0.7152f, 0.0722f);

    internal static Vector3 Contrast(Vector3 linearRgb, float exponent)
    {
        // An S-curve in the encoded domain: x^p / (x^p + (1-x)^p) keeps 0.5 fixed, steepens the
        // midtones when the exponent exceeds 1 and flattens them below 1. With exponent 2, encoded
        // 0.75 becomes 0.5625 / 0.625 = 0.9.
        static float Channel(float value, float exponent)
        {
            // Endpoints stay fixed, otherwise lifting the black point would
            // wash out the image as contrast increases.
            if (value <= 0 || value >= 1) return Math.Clamp(value, 0, 1);
            var x = ColorMath.Encode(value);
            var a = MathF.Pow(x, exponent);
            var b = MathF.Pow(1 - x, exponent);
            return ColorMath.Decode(a / (a + b));
        }
        return new(Channel(linearRgb.X, exponent), Channel(linearRgb.Y, exponent), Channel(linearRgb.Z, exponent));
    }

    internal static void Sharpen(PixelImage image, float strength, CancellationToken token)
    {
        // Zero or negative strength leaves the pixels untouched.
        if (strength <= 0) return;
        // Luminance is computed for the whole image before the parallel pass, so that pass reads a
        // stable copy while it rewrites Pixels.
        var luma = new float[image.Width * image.Height];
        for (var y = 0; y < image.Height; y++)
        {
            token.ThrowIfCancellationRequested();
            for (var x = 0; x < image.Width; x++)
            {
                var i = (y * image.Width + x) * 3;
                luma[y * image.Width + x] = Vector3
                    .Dot(new(image.Pixels[i], image.Pixels[i + 1], image.Pixels[i + 2]), Luma);
            }
        }
        // A radius-1 blur gives the local mean; luminance minus this mean is the detail that gets
        // boosted.
        var blurred = FloatFilters.Blur(luma, image.Width, image.Height, 1, token, 1);
        Parallel.For(0, image.Height,
            new ParallelOptions { CancellationToken = token, MaxDegreeOfParallelism = Math.Min(8, Environment.ProcessorCount) },
            y =>
            {
                for (var x = 0; x < image.Width; x++)
                {
                    var index = y * image.Width + x;
                    var i = index * 3;
                    var high = luma[index] - blurred[index];
                    // Detail below 0.0015 in magnitude is dropped and larger detail shrinks by
                    // that amount, so faint noise is not amplified: 0.004 becomes 0.0025 and
                    // -0.001 becomes 0.
                    high = MathF.CopySign(MathF.Max(0, MathF.Abs(high) - 0.0015f), high);
                    // Luminance detail is applied as a ratio (capped at 2x)
                    // so chrominance is preserved.
                    var ratio = Math.Clamp((luma[index] + high * strength * 1.6f) / Math.Max(1e-6f, luma[index]), 0.5f, 2);
                    for (var c = 0; c < 3; c++) image.Pixels[i + c] = Math.Clamp(image.Pixels[i + c] * ratio, 0, 1);
                }
            });
    }

    internal static void Dehaze(PixelImage image, float strength, CancellationToken token)
    {
        // Zero is a no-op; positive strength removes haze and negative strength adds it.
        if (strength == 0) return;
        // The scene model is solved at most 1024px on the long edge.
        var work = Math.Min(1, 1024f / Math.Max(image.Width, image.Height));
        var w = Math.Max(1, (int)Math.Round(image.Width * work));
        var h = Math.Max(1, (int)Math.Round(image.Height * work));
        var colors = new Vector3[w * h];
        var counts = new int[colors.Length];
        for (var y = 0; y < image.Height; y++)
        {
            token.ThrowIfCancellationRequested();
            // Each source pixel is summed into the grid cell that covers it, chosen by integer
            // division and clamped to the last row or column, so each cell becomes a box average.
            var sy = Math.Min(h - 1, y * h / image.Height) * w;
            for (var x = 0; x < image.Width; x++)
            {
                var index = sy + Math.Min(w - 1, x * w / image.Width);
                var i = (y * image.Width + x) * 3;
                colors[index] += new Vector3(image.Pixels[i], image.Pixels[i + 1], image.Pixels[i + 2]);
                counts[index]++;
            }
        }
        var minimum = new float[colors.Length];
        var luminance = new float[colors.Length];
        var lowest = 1f;
        var highest = 0f;
        for (var i = 0; i < colors.Length; i++)
        {
            // Sums become cell averages; the Max guards against dividing by a zero count.
            colors[i] /= Math.Max(1, counts[i]);
            minimum[i] = Math.Min(colors[i].X, Math.Min(colors[i].Y, colors[i].Z));
            luminance[i] = Vector3.Dot(colors[i], Luma);
            lowest = Math.Min(lowest, luminance[i]);
            highest = Math.Max(highest, luminance[i]);
        }
        // Low-contrast scenes have no reliable airlight.
        if (highest - lowest < 0.015f) return;

        // The neighborhood radius is 0.75% of the grid's long edge and at least 1, so a 1024-cell
        // edge gives a radius of 8.
        var radius = Math.Max(1, (int)Math.Round(Math.Max(w, h) * 0.0075f));
        minimum = FloatFilters.Minimum(minimum, w, h, radius, token);

        // Airlight is the most luminous cell among the brightest 0.1% of the
        // minimum-channel map.
        var sorted = (float[])minimum.Clone();
        Array.Sort(sorted);
        token.ThrowIfCancellationRequested();
        // The threshold is the smallest value in the top 0.1%, counting at least one cell; for
        // 786,432 cells it is the 787th largest value. Because the threshold is taken from the
        // same array, at least one cell meets it.
        var threshold = sorted[Math.Max(0, sorted.Length
            - Math.Max(1, (int)Math.Ceiling(sorted.Length * 0.001)))];
        var air = Vector3.One;
        var bestLuminance = -1f;
        for (var i = 0; i < minimum.Length; i++)
        {
            if (minimum[i] >= threshold && luminance[i] > bestLuminance)
            {
                bestLuminance = luminance[i];
                air = colors[i];
            }
        }
        // Each airlight channel is held at 0.15 or more, so the divisions by air below stay away
        // from zero.
        air = Vector3.Clamp(air, new(0.15f), Vector3.One);

        var slope = default(float[]);
        var offset = default(float[]);
        // Negative strength is applied per pixel without the guided filter.
        if (strength > 0)
        {
            // The minimum channel after dividing by the airlight estimates haze. Transmission is
            // then 1 minus 0.9 of the filtered estimate, and the 0.25 floor limits the recovery
            // step to at most 4x amplification of the difference from the airlight.
            for (var i = 0; i < minimum.Length; i++)
            {
                var normalized = colors[i] / air;
                minimum[i] = Math.Min(normalized.X, Math.Min(normalized.Y, normalized.Z));
            }
            var transmission = FloatFilters.Minimum(minimum, w, h, radius, token);
            for (var i = 0; i < transmission.Length; i++) transmission[i] = Math.Clamp(1 - 0.9f * transmission[i], 0.25f, 1);

            // Guided filtering uses the local mean of transmission and luminance
            // and their covariance.
            var eps = 0.001f;
            // The guided filter uses a window twice the min-filter radius. eps keeps the slope
            // bounded in flat regions, where the luminance variance is near zero.
            var radius2 = Math.Max(1, radius * 2);
            var meanLuminance = FloatFilters.Blur(luminance, w, h, radius2, token, 1);
            var meanTransmission = FloatFilters.Blur(transmission, w, h, radius2, token, 1);
            var squared = new float[luminance.Length];
            var product = new float[luminance.Length];
            for (var i = 0; i < luminance.Length; i++)
            {
                squared[i] = luminance[i] * luminance[i];
                product[i] = luminance[i] * transmission[i];
            }
            squared = FloatFilters.Blur(squared, w, h, radius2, token, 1);
            product = FloatFilters.Blur(product, w, h, radius2, token, 1);
            for (var i = 0; i < luminance.Length; i++)
            {
                // Per window, the slope is cov(luminance, transmission) / (var(luminance) + eps)
                // and the offset is mean transmission minus slope times mean luminance. This
                // models transmission as a linear function of luminance, and the squared and
                // product buffers are reused to hold the two coefficients.
                squared[i] = (product[i] - meanLuminance[i] * meanTransmission[i])
                    / (MathF.Max(0, squared[i] - meanLuminance[i] * meanLuminance[i]) + eps);
                product[i] = meanTransmission[i] - squared[i] * meanLuminance[i];
            }
            // Averaging the coefficients before use is the second smoothing step of the guided
            // filter; slope and offset are only filled when strength is positive.
            slope = FloatFilters.Blur(squared, w, h, radius2, token, 1);
            offset = FloatFilters.Blur(product, w, h, radius2, token, 1);
        }

        Parallel.For(0, image.Height,
            new ParallelOptions { CancellationToken = token, MaxDegreeOfParallelism = Math.Min(8, Environment.ProcessorCount) },
            y =>
            {
                // Full-resolution pixel centers map to grid coordinates; with 4000 pixels over
                // 1024 cells, pixel 0 maps to about -0.37.
                var sy = (y + 0.5f) * h / image.Height - 0.5f;
                for (var x = 0; x < image.Width; x++)
                {
                    var i = (y * image.Width + x) * 3;
                    var source = new Vector3(image.Pixels[i], image.Pixels[i + 1], image.Pixels[i + 2]);
                    Vector3 output;
                    // At strength -1 each pixel moves 35% of the way toward the airlight.
                    if (strength < 0)
                    {
                        // Negative strength blends toward the airlight.
                        output = Vector3.Lerp(source, air, -strength * 0.35f);
                    }
                    else
                    {
                        var sx = (x + 0.5f) * w / image.Width - 0.5f;
                        // Transmission is rebuilt from the upsampled coefficients using this
                        // pixel's own luminance, so it follows full-resolution edges. It is
                        // clamped to the same [0.25, 1] range as the grid estimate.
                        var a = Math.Clamp(FloatFilters.Sample(slope, w, h, sx, sy) * Vector3.Dot(source, Luma)
                            + FloatFilters.Sample(offset, w, h, sx, sy), 0.25f, 1);
                        // Inverts the haze model I = J*t + A*(1-t) as J = (I - A)/t + A, clamps
                        // the result to [0,1] and blends it with the source by strength.
                        output = Vector3.Lerp(source, Vector3.Clamp((source - air) / a + air, Vector3.Zero, Vector3.One), strength);
                    }
                    image.Pixels[i] = output.X;
                    image.Pixels[i + 1] = output.Y;
                    image.Pixels[i + 2] = output.Z;
                }
            });
    }

    internal static void Vignette(PixelImage image, float strength, CancellationToken token)
    {
        if (strength == 0) return;
        Parallel.For(0, image.Height,
            new ParallelOptions { CancellationToken = token, MaxDegreeOfParallelism = Math.Min(8, Environment.ProcessorCount) },
            y =>
            {
                // dx and dy run from -1 to 1 across pixel centers, so corners reach a squared
                // radius of about 2.
                var dy = 2 * (y + 0.5f) / image.Height - 1;
                for (var x = 0; x < image.Width; x++)
                {
                    var dx = 2 * (x + 0.5f) / image.Width - 1;
                    // Points with a squared radius up to 0.4 are untouched, and smoothstep eases
                    // the falloff. At dx = 1, dy = 0 the distance is (0.5 - 0.2) / 0.8 = 0.375,
                    // giving a falloff of 0.1406 * 2.25, about 0.316.
                    var distance = Math.Clamp(((dx * dx + dy * dy) * 0.5f - 0.2f) / 0.8f, 0, 1);
                    var falloff = distance * distance * (3 - 2 * distance);
                    var i = (y * image.Width + x) * 3;
                    // Negative strength multiplies by 2^(2.5 * strength * falloff), about 0.18x at
                    // -1 and full falloff. Positive strength moves each channel toward white by up
                    // to 55% of its remaining headroom.
                    for (var c = 0; c < 3; c++)
                        image.Pixels[i + c] = strength < 0
                            ? image.Pixels[i + c] * MathF.Pow(2, strength * 2.5f * falloff)
                            : image.Pixels[i + c] + (1 - image.Pixels[i + c]) * strength * 0.55f * falloff;
                }
            });
    }
}
