using System.Numerics;

namespace Konbini.Core;

/// <summary>
/// The full geometry of a recipe when it straightens or corrects perspective: quarter turns, then
/// keystone and straighten in the turned frame, then the crop in fractions of that result.
/// </summary>
public static class AlignmentEngine
{
    /// <summary>
    /// Keystone strength at a slider of 100: the edge being enlarged is divided by 1 - 0.35. Both
    /// axes at full strength still leave every corner's divisor positive (0.3).
    /// </summary>
    const float Keystone = .35f;

    /// <summary>
    /// Renders source through the recipe's rotation, Straighten (degrees, positive turns the
    /// picture clockwise), Horizontal (positive enlarges the left edge), Vertical (positive
    /// enlarges the top edge), ConstrainAlignment and Crop. The signs keep the "rotate" command's
    /// swap of the axes (new Horizontal = -old Vertical) an identity on the picture.
    /// </summary>
    public static PixelImage Transform(PixelImage source, EditRecipe recipe, CancellationToken cancellation = default)
    {
        recipe = recipe.Validate();
        var rotation = recipe.Rotation;
        // The turned frame, whose sides swap on odd turns, as in ImageEngine.Geometry.
        var frameWidth = rotation % 2 == 0 ? source.Width : source.Height;
        var frameHeight = rotation % 2 == 0 ? source.Height : source.Width;
        var half = new Vector2(frameWidth / 2f, frameHeight / 2f);
        var k = new Vector2(recipe.Horizontal, recipe.Vertical) / 100f * Keystone;
        var angle = recipe.Straighten * MathF.PI / 180;
        var (sin, cos) = MathF.SinCos(angle);

        // Forward map from the turned frame (centred pixel units) to the aligned plane. With
        // n = p / half, the homography is n / (1 + k·n): the edge where k·n is negative grows.
        Vector2 Forward(Vector2 p)
        {
            var n = p / half;
            var q = n / (1 + Vector2.Dot(k, n)) * half;
            return new(q.X * cos - q.Y * sin, q.X * sin + q.Y * cos);
        }

        // The source's outline in the aligned plane is a convex quadrilateral around the origin
        // (the centre is a fixed point), so a centred rectangle fits inside it when its corners
        // do. Constrained output zooms to the largest such rectangle of the frame's shape;
        // otherwise the aligned plane is shown at scale 1 and uncovered area stays black.
        var scale = 1f;
        if (recipe.ConstrainAlignment)
        {
            Vector2[] quad = [Forward(-half), Forward(new(half.X, -half.Y)), Forward(half), Forward(new(-half.X, half.Y))];
            scale = float.MaxValue;
            foreach (var corner in new[] { -half, new(half.X, -half.Y), half, new(-half.X, half.Y) })
                for (var e = 0; e < 4; e++)
                    scale = Math.Min(scale, Exit(corner, quad[e], quad[(e + 1) % 4]));
        }

        var crop = recipe.Crop;
        var left = Math.Clamp((int)Math.Round(crop.X * frameWidth), 0, frameWidth - 1);
        var top = Math.Clamp((int)Math.Round(crop.Y * frameHeight), 0, frameHeight - 1);
        var width = Math.Clamp((int)Math.Round(crop.Width * frameWidth), 1, frameWidth - left);
        var height = Math.Clamp((int)Math.Round(crop.Height * frameHeight), 1, frameHeight - top);

        // FloatFilters.Sample reads one plane at a time.
        var planes = new float[3][];
        for (var c = 0; c < 3; c++)
        {
            planes[c] = new float[source.Width * source.Height];
            for (var i = 0; i < planes[c].Length; i++) planes[c][i] = source.Pixels[i * 3 + c];
        }
        var pixels = new float[checked(width * height * 3)];
        Parallel.For(0, height, new ParallelOptions { CancellationToken = cancellation, MaxDegreeOfParallelism = Math.Min(8, Environment.ProcessorCount) }, y =>
        {
            for (var x = 0; x < width; x++)
            {
                // Output pixel centre in the aligned plane, then back through the straighten and
                // the keystone to the turned frame.
                var q = (new Vector2(x + left + .5f, y + top + .5f) - half) * scale;
                var r = new Vector2(q.X * cos + q.Y * sin, -q.X * sin + q.Y * cos) / half;
                var w = 1 - Vector2.Dot(k, r);
                var n = r / w;
                // Points beyond the keystone's horizon (w <= 0) or outside the frame have no
                // source; the tolerance only absorbs rounding on the constrained edge.
                if (w <= 0 || MathF.Abs(n.X) > 1.0001f || MathF.Abs(n.Y) > 1.0001f) continue;
                // Pixel-centre coordinates in the turned frame, then Geometry's quarter-turn cases.
                var px = (n.X + 1) * half.X - .5f;
                var py = (n.Y + 1) * half.Y - .5f;
                var (sx, sy) = rotation switch
                {
                    1 => (py, source.Height - 1 - px),
                    2 => (source.Width - 1 - px, source.Height - 1 - py),
                    3 => (source.Width - 1 - py, px),
                    _ => (px, py),
                };
                var o = (y * width + x) * 3;
                for (var c = 0; c < 3; c++) pixels[o + c] = FloatFilters.Sample(planes[c], source.Width, source.Height, sx, sy);
            }
        });
        var originalWidth = rotation % 2 == 0 ? source.OriginalWidth : source.OriginalHeight;
        var originalHeight = rotation % 2 == 0 ? source.OriginalHeight : source.OriginalWidth;
        return new(width, height, pixels,
            Math.Max(1, (int)Math.Round(crop.Width * originalWidth)),
            Math.Max(1, (int)Math.Round(crop.Height * originalHeight)));
    }

    /// <summary>
    /// The factor t at which the ray t·direction from the origin crosses the edge a–b, or
    /// MaxValue when it does not.
    /// </summary>
    static float Exit(Vector2 direction, Vector2 a, Vector2 b)
    {
        static float Cross(Vector2 u, Vector2 v) => u.X * v.Y - u.Y * v.X;
        var edge = b - a;
        var denominator = Cross(direction, edge);
        if (MathF.Abs(denominator) < 1e-9f) return float.MaxValue;
        var t = Cross(a, edge) / denominator;
        var u = Cross(a, direction) / denominator;
        return t > 0 && u >= -1e-6f && u <= 1 + 1e-6f ? t : float.MaxValue;
    }
}
