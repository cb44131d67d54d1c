/*
 * Describes a tone curve as four movable points between fixed points at (0,0), (0.5,0.5) and
 * (1,1). Every edit returns a validated copy made with `with`. Sliders from −100 to 100 offset a
 * point vertically from the diagonal, scaled by the room left toward black or white. Apply builds
 * a lookup table on encoded luma and rescales each pixel's RGB to the new luma. It then pulls
 * out-of-gamut colors toward gray.
 */
using System.IO;
using System.Text.Json.Serialization;
namespace Konbini.Core;
/// <summary>Normalized 0–1 tone coordinate.</summary>
public sealed record TonePoint(float X, float Y);
/// <summary>
/// Nondestructive RGB tone curve driven by <see cref="EditRecipe"/>'s
/// Blacks/Shadows/Highlights/Whites controls. Points are fractions of the
/// perceptual tone range and remain independent of photo resolution.
/// </summary>
public sealed record ToneCurveSettings
{
    public int Version { get; init; } = 1;
    /// <summary>
    /// All default points lie on the diagonal, so a fresh instance is an identity curve.
    /// </summary>
    public TonePoint Blacks { get; init; } = new(.05f, .05f);
    public TonePoint Shadows { get; init; } = new(.2f, .2f);
    public TonePoint Highlights { get; init; } = new(.8f, .8f);
    public TonePoint Whites { get; init; } = new(.95f, .95f);
    public TonePoint Point(ToneRegion region) => region switch
    {
        ToneRegion.Blacks => Blacks, ToneRegion.Shadows => Shadows,
        ToneRegion.Highlights => Highlights, ToneRegion.Whites => Whites,
        _ => throw new InvalidDataException("unsupported tone region")
    };
    public ToneCurveSettings Validate()
    {
        if (Version != 1) throw new InvalidDataException("unsupported tone curve version");
        // The fixed anchors take part in the checks, so the movable points must also respect 0,
        // the midpoint and 1.
        TonePoint[] points = [new(0, 0), Blacks, Shadows, new(.5f, .5f), Highlights, Whites, new(1, 1)];
        // Null is checked because an init accessor can set a point to null.
        if (points.Any(p => p is null || !float.IsFinite(p.X) || !float.IsFinite(p.Y) || p.X < 0 || p.X > 1 || p.Y < 0 || p.Y > 1))
            throw new InvalidDataException("invalid tone point");
        // X must rise by about 0.01 per step and Y must never fall, which keeps the curve
        // monotonic. The 0.0099 threshold accepts points that Move placed 0.01 from a neighbor
        // despite float rounding.
        for (int i = 1; i < points.Length; i++)
            if (points[i].X - points[i - 1].X < .0099f || points[i].Y < points[i - 1].Y) throw new InvalidDataException("tone points must remain ordered");
        return this;
    }
    public ToneCurveSettings Move(ToneRegion region, float x, float y)
    {
        Validate();
        if (!float.IsFinite(x) || !float.IsFinite(y)) throw new InvalidDataException("invalid tone point");
        var (left, right) = Bounds(region);
        // X stays 0.01 inside the neighbors and Y between their Y values; for Shadows with default
        // Blacks, x is limited to 0.06..0.49.
        TonePoint point = new(Math.Clamp(x, left.X + .01f, right.X - .01f), Math.Clamp(y, left.Y, right.Y));
        return (region switch
        {
            ToneRegion.Blacks => this with { Blacks = point },
            ToneRegion.Shadows => this with { Shadows = point },
            ToneRegion.Highlights => this with { Highlights = point },
            ToneRegion.Whites => this with { Whites = point },
            _ => throw new InvalidDataException("unsupported tone region")
        }).Validate();
    }
    private (TonePoint Left, TonePoint Right) Bounds(ToneRegion region) => region switch
    {
        ToneRegion.Blacks => (new(0, 0), Shadows),
        ToneRegion.Shadows => (Blacks, new(.5f, .5f)),
        ToneRegion.Highlights => (new(.5f, .5f), Whites),
        ToneRegion.Whites => (Highlights, new(1, 1)),
        _ => throw new InvalidDataException("unsupported tone region")
    };
    /// <summary>Returns the span available from a coordinate toward white
    /// (positive) or toward black (negative), so a full slider reaches the
    /// corresponding endpoint.</summary>
    private static float Reach(float x, bool positive) => positive ? 1 - x : x;
    public float Slider(ToneRegion region)
    {
        var point = Point(region); float delta = point.Y - point.X;
        // This is the inverse of WithSlider. Shadows at (0.2, 0.3) gives 0.1 / 0.8 · 100 = 12.5.
        return Math.Clamp(delta / Reach(point.X, delta >= 0) * 100, -100, 100);
    }
    /// <summary>Applies an EditRecipe slider to its control point while leaving the
    /// rest of the independent tone curve untouched.</summary>
    public ToneCurveSettings WithSlider(ToneRegion region, float value)
    {
        if (!float.IsFinite(value)) throw new InvalidDataException("invalid tone value");
        var point = Point(region); value = Math.Clamp(value, -100, 100);
        // Move's clamping can cap the result. A slider of 50 on the default Shadows asks for y =
        // 0.6 but gets 0.5, so Slider will not read 50 back.
        return Move(region, point.X, point.X + value / 100 * Reach(point.X, value >= 0));
    }
    /// <summary>Resets only selected region to its default control point.</summary>
    public ToneCurveSettings Reset(ToneRegion region)
    {
        var original = new ToneCurveSettings(); var point = original.Point(region);
        // Move clamps against the current neighbors, so the default point may be shifted if the
        // neighbors have moved.
        return Move(region, point.X, point.Y);
    }
    /// <summary>EditRecipe's four Edit-panel controls expressed as an explicit tone curve.</summary>
    public static ToneCurveSettings FromControls(EditRecipe recipe) => new ToneCurveSettings()
        .WithSlider(ToneRegion.Blacks, recipe.Blacks).WithSlider(ToneRegion.Shadows, recipe.Shadows)
        .WithSlider(ToneRegion.Highlights, recipe.Highlights).WithSlider(ToneRegion.Whites, recipe.Whites);
    /// <summary>Compiles the fixed endpoints, midpoint and four control points into a curve.</summary>
    public Curve Compile()
    {
        Validate();
        return new([(0,0), (Blacks.X,Blacks.Y), (Shadows.X,Shadows.Y), (.5f,.5f), (Highlights.X,Highlights.Y), (Whites.X,Whites.Y), (1,1)]);
    }
    /// <summary>
    /// JsonIgnore keeps this derived flag out of serialized settings.
    /// </summary>
    [JsonIgnore] public bool IsIdentity => Enum.GetValues<ToneRegion>().All(r => Point(r).X == Point(r).Y);
    public void Apply(PixelImage image, CancellationToken token = default)
    {
        Validate(); token.ThrowIfCancellationRequested(); if (IsIdentity) return;
        // There are 4097 entries so index i+1 exists for i = 4095. Entry i holds the linear output
        // luma for encoded input i/4096.
        var curve = Compile(); var table = new float[4097];
        for (int i = 0; i < table.Length; i++) table[i] = ColorMath.Decode(curve.At(i / 4096f));
        var luma = new System.Numerics.Vector3(.2126f, .7152f, .0722f);
        System.Threading.Tasks.Parallel.For(0, image.Height, new() { CancellationToken = token, MaxDegreeOfParallelism = Math.Min(8, Environment.ProcessorCount) }, y =>
        {
            for (int x = 0; x < image.Width; x++)
            {
                int o = (y * image.Width + x) * 3;
                var color = new System.Numerics.Vector3(image.Pixels[o], image.Pixels[o + 1], image.Pixels[o + 2]);
                // Zero or negative luma is skipped, which avoids dividing by zero.
                float oldLuma = System.Numerics.Vector3.Dot(color, luma); if (oldLuma <= 0) continue;
                // Encoded luma at or above 1 stays on the last segment and is extrapolated along
                // it.
                float p = ColorMath.Encode(oldLuma) * 4096; int i = Math.Min(4095, (int)p);
                float newLuma = table[i] + (table[i + 1] - table[i]) * (p - i);
                // One factor scales all channels, so channel ratios are kept.
                color *= newLuma / oldLuma;
                float max = Math.Max(color.X, Math.Max(color.Y, color.Z));
                // This pulls the color toward gray at newLuma just enough that the largest channel
                // reaches 1. With newLuma 0.8 and max 1.2, the factor is 0.2/0.4 = 0.5, bringing
                // max to 1.0.
                if (max > 1) color = new System.Numerics.Vector3(newLuma) + (color - new System.Numerics.Vector3(newLuma)) * Math.Clamp((1 - newLuma) / (max - newLuma), 0, 1);
                // The final clamp covers newLuma at or above 1 and any negative channels.
                color = System.Numerics.Vector3.Clamp(color, System.Numerics.Vector3.Zero, System.Numerics.Vector3.One);
                image.Pixels[o] = color.X; image.Pixels[o + 1] = color.Y; image.Pixels[o + 2] = color.Z;
            }
        });
    }
}
