using System.Numerics;

namespace Konbini.Core;

/// <summary>
/// Texture, clarity and haze of the usual looks. Detail is changed on luminance and applied to
/// all channels as one ratio, as ImageAdjustments.Sharpen does, so colour is kept.
/// </summary>
internal static class LocalContrast
{
    static readonly Vector3 Luma = new(0.2126f, 0.7152f, 0.0722f);

    /// <summary>
    /// texture and clarity are fractions (0.2 is a slider of 20); negative values soften. Texture
    /// works at about 0.2% of the long edge, clarity at about 1.5%, on encoded luminance so
    /// shadows and highlights get a perceptually even change.
    /// </summary>
    internal static void Apply(PixelImage image, float texture, float clarity, CancellationToken token)
    {
        if (texture == 0 && clarity == 0) return;
        int w = image.Width, h = image.Height;
        var luma = new float[w * h];
        var encoded = new float[w * h];
        for (var i = 0; i < luma.Length; i++)
        {
            luma[i] = Vector3.Dot(new(image.Pixels[i * 3], image.Pixels[i * 3 + 1], image.Pixels[i * 3 + 2]), Luma);
            encoded[i] = ColorMath.Encode(Math.Clamp(luma[i], 0, 1));
        }
        var longEdge = Math.Max(w, h);
        var fine = texture != 0 ? FloatFilters.Blur(encoded, w, h, Math.Max(1, (int)Math.Round(longEdge * .002f)), token) : encoded;
        var broad = clarity != 0 ? FloatFilters.Blur(encoded, w, h, Math.Max(2, (int)Math.Round(longEdge * .015f)), token) : encoded;
        Parallel.For(0, h, new ParallelOptions { CancellationToken = token, MaxDegreeOfParallelism = Math.Min(8, Environment.ProcessorCount) }, y =>
        {
            for (var x = 0; x < w; x++)
            {
                var index = y * w + x;
                var e = encoded[index];
                // Clarity is weighted to the midtones (1 at 0.5, 0 at black and white) so it does
                // not crush shadows or clip highlights.
                var midtone = 4 * e * (1 - e);
                var target = Math.Clamp(e + texture * 1.5f * (e - fine[index]) + clarity * midtone * (e - broad[index]), 0, 1);
                // Same cap as Sharpen: at most 2x brighter or half as bright.
                var ratio = Math.Clamp(ColorMath.Decode(target) / Math.Max(1e-6f, luma[index]), 0.5f, 2);
                var i = index * 3;
                for (var c = 0; c < 3; c++) image.Pixels[i + c] = Math.Clamp(image.Pixels[i + c] * ratio, 0, 1);
            }
        });
    }

    /// <summary>
    /// Haze (0 to 1) blends each pixel toward a light neutral veil, the haze model
    /// I = J·(1 - haze) + A·haze that Dehaze inverts. The veil is neutral so white balance is
    /// kept, and it is lifted more where the neighbourhood is bright, since haze scatters the
    /// light around it.
    /// </summary>
    internal static void AddHaze(PixelImage image, float haze, CancellationToken token)
    {
        if (haze <= 0) return;
        haze = Math.Min(haze, 1);
        int w = image.Width, h = image.Height;
        var luma = new float[w * h];
        for (var i = 0; i < luma.Length; i++)
            luma[i] = Vector3.Dot(new(image.Pixels[i * 3], image.Pixels[i * 3 + 1], image.Pixels[i * 3 + 2]), Luma);
        var surround = FloatFilters.Blur(luma, w, h, Math.Max(2, (int)Math.Round(Math.Max(w, h) * .02f)), token);
        Parallel.For(0, h, new ParallelOptions { CancellationToken = token, MaxDegreeOfParallelism = Math.Min(8, Environment.ProcessorCount) }, y =>
        {
            for (var x = 0; x < w; x++)
            {
                var index = y * w + x;
                // Veil from 0.7 (dark surround) to 0.9 (bright surround), linear.
                var air = .7f + .2f * Math.Clamp(surround[index], 0, 1);
                var i = index * 3;
                for (var c = 0; c < 3; c++) image.Pixels[i + c] = Math.Clamp(image.Pixels[i + c] + (air - image.Pixels[i + c]) * haze, 0, 1);
            }
        });
    }
}
