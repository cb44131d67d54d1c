/*
 * Filters for single-channel float planes stored row-major as w × h values: repeated box blur, a
 * minimum filter and bilinear sampling. Blur and Minimum run a horizontal pass over rows, then a
 * vertical pass over columns, and check the token once per row or column. Reads past an edge are
 * clamped to the nearest pixel.
 */
using SkiaSharp;
namespace Konbini.Core;

internal static class FloatFilters
{
    /// <summary>
    /// Returns a new array and leaves source untouched; each pass is a (2·radius+1)-wide box in
    /// both directions, and three passes approach a Gaussian.
    /// </summary>
    internal static float[] Blur(float[] source, int w, int h, int radius, CancellationToken token, int passes = 3)
    {
        var current = (float[])source.Clone();
        var temporary = new float[current.Length];
        for (var pass = 0; pass < passes; pass++)
        {
            for (var y = 0; y < h; y++)
            {
                token.ThrowIfCancellationRequested();
                double sum = 0;
                var row = y * w;
                // Seeds the running sum with clamped edge pixels. Example: radius 1 on row [0,3,6]
                // gives sum 0+0+3, so the first output is 1.
                for (var x = -radius; x <= radius; x++) sum += current[row + Math.Clamp(x, 0, w - 1)];
                for (var x = 0; x < w; x++)
                {
                    temporary[row + x] = (float)(sum / (radius * 2 + 1));
                    // Slides the window by adding the entering pixel and removing the leaving one,
                    // both clamped; in the example the sum becomes 3+6-0=9, so the next output is
                    // 3.
                    sum += current[row + Math.Min(x + radius + 1, w - 1)] - current[row + Math.Max(x - radius, 0)];
                }
            }
            for (var x = 0; x < w; x++)
            {
                token.ThrowIfCancellationRequested();
                double sum = 0;
                for (var y = -radius; y <= radius; y++) sum += temporary[Math.Clamp(y, 0, h - 1) * w + x];
                for (var y = 0; y < h; y++)
                {
                    current[y * w + x] = (float)(sum / (radius * 2 + 1));
                    sum += temporary[Math.Min(y + radius + 1, h - 1) * w + x] - temporary[Math.Max(y - radius, 0) * w + x];
                }
            }
        }
        return current;
    }
    /// <summary>
    /// Each output is the minimum over a (2·radius+1) square, found with a monotonic index queue
    /// per line, so the cost per line does not grow with the radius.
    /// </summary>
    internal static float[] Minimum(float[] source, int w, int h, int radius, CancellationToken token)
    {
        var temporary = new float[source.Length];
        var result = new float[source.Length];
        // Sized for the longer dimension so one buffer serves every row and column.
        var queue = new int[Math.Max(w, h)];
        void Line(float[] input, float[] output, int start, int stride, int length)
        {
            int head = 0, tail = 0, right = 0;
            for (var center = 0; center < length; center++)
            {
                var limit = Math.Min(length - 1, center + radius);
                while (right <= limit)
                {
                    while (tail > head && input[start + queue[tail - 1] * stride] >= input[start + right * stride]) tail--;
                    queue[tail++] = right++;
                }
                while (queue[head] < center - radius) head++;
                output[start + center * stride] = input[start + queue[head] * stride];
            }
        }
        for (var y = 0; y < h; y++) { token.ThrowIfCancellationRequested(); Line(source, temporary, y * w, 1, w); }
        for (var x = 0; x < w; x++) { token.ThrowIfCancellationRequested(); Line(temporary, result, x, w, h); }
        return result;
    }
    /// <summary>
    /// Clamps the coordinates to the grid, then blends the four neighbours. Example: x=1.25, y=0
    /// gives 0.75·field[1] + 0.25·field[2].
    /// </summary>
    internal static float Sample(float[] field, int w, int h, float x, float y)
    {
        x = Math.Clamp(x, 0, w - 1);
        y = Math.Clamp(y, 0, h - 1);
        var x0 = (int)x; var y0 = (int)y; var x1 = Math.Min(x0 + 1, w - 1); var y1 = Math.Min(y0 + 1, h - 1);
        var tx = x - x0; var ty = y - y0;
        return (field[y0 * w + x0] * (1 - tx) + field[y0 * w + x1] * tx) * (1 - ty) +
            (field[y1 * w + x0] * (1 - tx) + field[y1 * w + x1] * tx) * ty;
    }
}
