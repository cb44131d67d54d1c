namespace Konbini.Core;

/// <summary>
/// Lateral colour fringing as an effect: red is magnified and blue shrunk about the centre, so
/// edges toward the corners split into red and blue fringes while the centre stays sharp.
/// </summary>
internal static class ChromaticAberration
{
    /// <summary>
    /// Magnification of red (and shrink of blue) at a corner for amount 1; 0.6% is about 6 pixels
    /// at the corner of an 1800-pixel preview.
    /// </summary>
    const float CornerScale = .006f;

    internal static void Apply(PixelImage image, float amount, CancellationToken token)
    {
        // Zero (or negative) amount leaves the image untouched.
        if (amount <= 0) return;
        int w = image.Width, h = image.Height;
        // Red and blue are read from copies so moved samples never read already-moved ones.
        var red = new float[w * h];
        var blue = new float[w * h];
        for (var i = 0; i < red.Length; i++) { red[i] = image.Pixels[i * 3]; blue[i] = image.Pixels[i * 3 + 2]; }
        float cx = (w - 1) / 2f, cy = (h - 1) / 2f;
        var corner = cx * cx + cy * cy;
        var strength = Math.Min(amount, 1) * CornerScale;
        Parallel.For(0, h, new ParallelOptions { CancellationToken = token, MaxDegreeOfParallelism = Math.Min(8, Environment.ProcessorCount) }, y =>
        {
            var dy = y - cy;
            for (var x = 0; x < w; x++)
            {
                var dx = x - cx;
                // The scale grows with the squared radius, so the shift (scale times radius)
                // grows faster than linearly toward the corners, as a lens's lateral error does.
                var s = strength * (dx * dx + dy * dy) / Math.Max(1, corner);
                var i = (y * w + x) * 3;
                // Reading red nearer the centre magnifies it; reading blue farther out shrinks it.
                image.Pixels[i] = FloatFilters.Sample(red, w, h, cx + dx * (1 - s), cy + dy * (1 - s));
                image.Pixels[i + 2] = FloatFilters.Sample(blue, w, h, cx + dx * (1 + s), cy + dy * (1 + s));
            }
        });
    }
}
