/*
 * Applies a look to each pixel directly, with no table, and adds a red halation pass around bright
 * areas. Apply scales the channels in linear light, encodes them, adds a cool tint to shadows,
 * raises saturation and runs a gentle S-curve before decoding. Halate averages a per-pixel
 * highlight array onto a smaller grid and blurs it. It then adds a mostly red glow into the
 * image's own pixel buffer and returns that same image.
 */
using System.Numerics;
using System.Threading.Tasks;

namespace Konbini.Core;

public sealed class NightCityLook : IPhotoLook
{
    public static NightCityLook Instance { get; } = new();
    public string Id => "night-city";
    public float Grain => .17f;
    public float Blur => 0;

    NightCityLook() { }

    public Vector3 Apply(Vector3 v)
    {
        // The S-curve keeps 0.5 fixed and maps 0 to 0.008 and 1 to 0.992, slightly lifting blacks
        // and lowering whites; the cubic term is zero at 0, 0.5 and 1.
        float Curve(float x) { x = Math.Clamp(x, 0, 1); return Math.Clamp(.008f + .984f * (x + .15f * x * (1 - x) * (2 * x - 1)), 0, 1); }
        var output = new Vector3(ColorMath.Encode(v.X * .88f), ColorMath.Encode(v.Y * 1.01f), ColorMath.Encode(v.Z * 1.12f));
        float luma = Vector3.Dot(output, new(.2126f, .7152f, .0722f));
        // The squared falloff keeps the tint mostly in shadows: luma 0.2 gives weight 0.64, while
        // luma 0.8 gives 0.04.
        float shadow = MathF.Pow(1 - luma, 2);
        output += new Vector3(-.016f, .013f, .023f) * shadow;
        // A lerp with t = 1.055 extrapolates away from the pixel's grey, raising saturation by
        // 5.5%.
        output = Vector3.Lerp(new(luma), output, 1.055f);
        return new(ColorMath.Decode(Curve(output.X)), ColorMath.Decode(Curve(output.Y)), ColorMath.Decode(Curve(output.Z)));
    }

    internal static float HighlightEnergy(Vector3 v)
    {
        float luma = Vector3.Dot(v, new(.2126f, .7152f, .0722f));
        float max = Math.Max(v.X, Math.Max(v.Y, v.Z));
        // The score rises from luma 0.55 or from a brightest channel of 0.8, whichever is further
        // along. White gives max(1, 0.7) = 1 and energy 1, and clamping at 2 caps the result at 4.
        float x = Math.Clamp(Math.Max((luma - .55f) / .45f, (max - .8f) / .2f * .7f), 0, 2);
        return x * x;
    }

    internal static PixelImage Halate(PixelImage image, float[] highlights, float strength, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (strength <= 0) return image;
        // Works with at most 1600 pixels on the longer side: a 4000×3000 image gives scale 0.4, a
        // 1600×1200 grid, a tight radius of round(2.88) = 3 and a broad radius of 9.
        float scale = Math.Min(1, 1600f / Math.Max(image.Width, image.Height));
        int w = Math.Max(1, (int)Math.Round(image.Width * scale));
        int h = Math.Max(1, (int)Math.Round(image.Height * scale));
        var small = new float[w * h];
        var counts = new int[w * h];
        bool any = false;
        for (int y = 0; y < image.Height; y++)
        {
            token.ThrowIfCancellationRequested();
            int row = Math.Min(h - 1, y * h / image.Height) * w;
            for (int x = 0; x < image.Width; x++)
            {
                int i = row + Math.Min(w - 1, x * w / image.Width);
                // highlights is read once per image pixel, so it needs at least Width × Height
                // values.
                float value = highlights[y * image.Width + x];
                small[i] += value; counts[i]++; any |= value > 0;
            }
        }
        if (!any) return image;
        for (int i = 0; i < small.Length; i++) small[i] /= Math.Max(1, counts[i]);
        int tightRadius = Math.Max(1, (int)Math.Round(Math.Max(w, h) * .0018f));
        var tight = Gaussian(small, w, h, tightRadius, token);
        var broad = Gaussian(small, w, h, Math.Max(2, tightRadius * 3), token);
        for (int i = 0; i < small.Length; i++)
            tight[i] = Math.Max(0, .78f * tight[i] + .22f * broad[i] - small[i]);
        var result = image.Pixels;
        var options = new ParallelOptions { CancellationToken = token, MaxDegreeOfParallelism = Math.Min(8, Environment.ProcessorCount) };
        // Each row writes only its own slice of Pixels, which lets the rows run in parallel; the
        // map is sampled bilinearly at pixel centres.
        Parallel.For(0, image.Height, options, y =>
        {
            float sy = Math.Clamp((y + .5f) * h / image.Height - .5f, 0, h - 1);
            int y0 = (int)sy; int y1 = Math.Min(y0 + 1, h - 1); float fy = sy - y0;
            for (int x = 0; x < image.Width; x++)
            {
                float sx = Math.Clamp((x + .5f) * w / image.Width - .5f, 0, w - 1);
                int x0 = (int)sx; int x1 = Math.Min(x0 + 1, w - 1); float fx = sx - x0;
                float top = tight[y0 * w + x0] * (1 - fx) + tight[y0 * w + x1] * fx;
                float bottom = tight[y1 * w + x0] * (1 - fx) + tight[y1 * w + x1] * fx;
                float bloom = Math.Clamp((top * (1 - fy) + bottom * fy) * strength * .9f, 0, 1);
                int o = (y * image.Width + x) * 3;
                // Each channel moves toward 1 by bloom scaled by 1, 0.13 and 0.018 for red, green
                // and blue. The halo is therefore red-orange and, for inputs at or below 1, never
                // exceeds 1.
                result[o] += (1 - result[o]) * bloom;
                result[o + 1] += (1 - result[o + 1]) * bloom * .13f;
                result[o + 2] += (1 - result[o + 2]) * bloom * .018f;
            }
        });
        return image;
    }

    static float[] Gaussian(float[] source, int w, int h, int radius, CancellationToken token)
    {
        // Blurs a copy because the caller still needs the unblurred source for its subtraction.
        // Three box passes, each a horizontal then a vertical running sum over 2r+1 samples,
        // approximate a Gaussian; reads past an edge repeat the edge value.
        var a = (float[])source.Clone(); var t = new float[a.Length];
        for (int pass = 0; pass < 3; pass++)
        {
            for (int y = 0; y < h; y++)
            {
                token.ThrowIfCancellationRequested(); float sum = 0; int o = y * w;
                for (int dx = -radius; dx <= radius; dx++) sum += a[o + Math.Clamp(dx, 0, w - 1)];
                for (int x = 0; x < w; x++) { t[o + x] = sum / (radius * 2 + 1); sum += a[o + Math.Min(x + radius + 1, w - 1)] - a[o + Math.Max(x - radius, 0)]; }
            }
            for (int x = 0; x < w; x++)
            {
                token.ThrowIfCancellationRequested(); float sum = 0;
                for (int dy = -radius; dy <= radius; dy++) sum += t[Math.Clamp(dy, 0, h - 1) * w + x];
                for (int y = 0; y < h; y++) { a[y * w + x] = sum / (radius * 2 + 1); sum += t[Math.Min(y + radius + 1, h - 1) * w + x] - t[Math.Max(y - radius, 0) * w + x]; }
            }
        }
        return a;
    }
}
