using System.Numerics;

namespace Konbini.Core;

/// <summary>
/// Independent reconstruction of a film-style look, sampled once into a 3D
/// lookup table over encoded RGB and applied to linear pixels.
/// </summary>
public sealed class RefinedUsualLook : IPhotoLook
{
    /// <summary>
    /// 65 points per axis gives 274,625 samples, spaced 1/64 apart in encoded RGB.
    /// </summary>
    const int Resolution = 65;
    static readonly Lazy<RefinedUsualLook> Shared = new(() => new RefinedUsualLook());
    public static RefinedUsualLook Instance => Shared.Value;
    public const string Fidelity = "independent reconstruction v2: shared tone/color " +
        "controls and measured RAF exposure-bias compensation; camera color, " +
        "clipped highlights, lens geometry, texture and noise remain approximate";

    /// <summary>
    /// Bumps when a tone value, preset, shader port or cache-affecting gate
    /// target changes. Store this beside render digests whenever matching
    /// developed pixels to a result or manifest.
    /// </summary>
    public const int Revision = 2;

    /// <summary>Preset dehaze amount.</summary>
    public const float PresetDehaze = -0.05f;

    /// <summary>Preset texture amount.</summary>
    public const float PresetTexture = 0.2f;

    /// <summary>Preset clarity amount.</summary>
    public const float PresetClarity = 0f;

    /// <summary>
    /// The layout is r-major then g then b, so index = (r * 65 + g) * 65 + b. InterpolateRgb must
    /// use the same order.
    /// </summary>
    readonly Vector3[] samples = new Vector3[Resolution * Resolution * Resolution];

    RefinedUsualLook()
    {
        for (var r = 0; r < Resolution; r++)
            for (var g = 0; g < Resolution; g++)
                for (var b = 0; b < Resolution; b++)
                {
                    // Grid points run from 0 to 1 inclusive, so encoded 1.0 hits the last sample
                    // exactly.
                    var encoded = Evaluate(new Vector3(r, g, b) / (Resolution - 1));
                    samples[(r * Resolution + g) * Resolution + b] =
                        new Vector3(
                            ColorMath.Decode(encoded.X),
                            ColorMath.Decode(encoded.Y),
                            ColorMath.Decode(encoded.Z));
                }
    }

    /// <summary>
    /// Lookup happens in encoded space, matching how the table was sampled. The stored values are
    /// already linear.
    /// </summary>
    public Vector3 Apply(Vector3 linearRgb) =>
        ColorMath.InterpolateRgb(
            samples,
            Resolution,
            new Vector3(
                ColorMath.Encode(linearRgb.X),
                ColorMath.Encode(linearRgb.Y),
                ColorMath.Encode(linearRgb.Z)));

    /// <summary>String identity used by capabilities, recipes and plugin user data.</summary>
    public string Id => "the-usual-native-v2";

    /// <summary>Positive scene-linear multiplier while preserving black.</summary>
    public static float ExposureGain(float? rawExposureBias)
    {
        // Only finite biases from -4 to 0 EV are undone. Positive, out-of-range or missing values
        // give a gain of 1.
        if (rawExposureBias is not { } bias || !float.IsFinite(bias) || bias is < -4 or > 0)
            return 1;
        // Negative stored compensation, such as -0.5 EV, is undone by a
        // positive gain.
        return MathF.Pow(2, -bias);
    }

    /// <summary>
    /// Gain applies fully at black and fades to 1 at a peak channel of 1, so white never clips. For
    /// example, gain 1.414 at peak 0.5 multiplies by 1.414 / 1.207 = 1.172.
    /// </summary>
    public static Vector3 CompensateExposure(Vector3 linearRgb, float gain)
    {
        var peak = Math.Clamp(Math.Max(linearRgb.X, Math.Max(linearRgb.Y, linearRgb.Z)), 0f, 1f);
        return linearRgb * (gain / (1 + (gain - 1) * peak));
    }

    /// <summary>
    /// Applies the spatial part of the look: texture, clarity and haze,
    /// selected by mode and scaled by the given amount.
    /// </summary>
    public static void ApplySpatial(PixelImage image, float amount,
        UsualSpatialMode mode = UsualSpatialMode.Preset, CancellationToken token = default)
    {
        var texture = mode is UsualSpatialMode.Preset or UsualSpatialMode.MatchObservedRaf
            or UsualSpatialMode.TextureOnly ? PresetTexture * amount : 0;
        var clarity = mode == UsualSpatialMode.ClaritySensitivity ? 0.1f * amount : 0;
        var haze = mode is UsualSpatialMode.Preset or UsualSpatialMode.HazeOnly
            or UsualSpatialMode.ClaritySensitivity ? -PresetDehaze * amount : 0;
        LocalContrast.Apply(image, texture, clarity, token);
        // Haze is clamped to 0 to 1 after scaling, so a large amount cannot push it out of range.
        LocalContrast.AddHaze(image, Math.Clamp(haze, 0, 1), token);
    }

    /// <summary>Applies the committed Usual look to an encoded display value.</summary>
    static Vector3 Evaluate(Vector3 encoded)
    {
        var hsv = ColorMath.RgbToHsv(encoded);
        var hue = hsv.X;
        // The hue shift is scaled by saturation and reaches full strength at saturation 1/3, so
        // greys and near-greys keep their hue.
        hsv.X = ColorMath.Wrap(hue + Math.Clamp(hsv.Y * 3, 0, 1) *
            (5.526f * Band(hue, 125, 60) + 19.563f * Band(hue, 310, 60)) / 360);
        var rgb = ColorMath.HsvToRgb(hsv);
        rgb = new Vector3(Tone.At(rgb.X), Tone.At(rgb.Y), Tone.At(rgb.Z));
        hsv = ColorMath.RgbToHsv(rgb);
        // Global saturation is 0.9913; highlights reduce saturation by up to
        // 46.43%; green is lifted while blue, magenta and yellow are reduced.
        hsv.Y *= 0.9913f * (1 - 0.4643f * Math.Clamp((hsv.Z - 0.55f) / 0.45f, 0, 1));
        hsv.Y *= 1f + 0.072f * Band(hsv.X, 125, 60) - 0.4f * Band(hsv.X, 235, 55) -
            0.188f * Band(hsv.X, 310, 55) - 0.3f * Band(hsv.X, 62, 35);
        rgb = ColorMath.HsvToRgb(hsv);
        // Split toning weighted toward the midtones: a green-blue shift in the
        // shadows, a constant green lift, and a cool shift in the highlights.
        var luma = Vector3.Dot(rgb, new Vector3(0.2126f, 0.7152f, 0.0722f));
        var shadow = Math.Clamp(1 - luma * 2, 0, 1);
        var highlight = Math.Clamp((luma - 0.45f) / 0.55f, 0, 1);
        // split peaks at 1 for luma 0.5 and falls to 0 at black and white, so pure black and white
        // are not tinted.
        var split = 4 * luma * (1 - luma);
        rgb += split * (shadow * new Vector3(-0.03067f, 0.009201f, 0.03067f) +
            new Vector3(0, 0.02535f, 0) +
            highlight * new Vector3(-0.035f, -0.007f, 0.035f));
        // The final clamp keeps the table's encoded output within 0 to 1 before decoding.
        return Vector3.Clamp(rgb, Vector3.Zero, Vector3.One);
    }

    /// <summary>
    /// Hue is given in 0 to 1 turns, and center and width in degrees. Distance wraps around 360
    /// degrees and is smoothstepped. For example, 30 degrees off a width-60 band gives 0.5.
    /// </summary>
    static float Band(float hue, float center, float width)
    {
        var difference = Math.Abs(hue * 360 - center);
        difference = Math.Min(difference, 360 - difference);
        var value = Math.Clamp(1 - difference / width, 0, 1);
        return value * value * (3 - 2 * value);
    }

    public float Grain => 0.28f;
    public float Blur => 0.1f;
    static readonly Curve Tone = new Curve(new[]
    {
        "0,11.4", "20.4,16.9", "51,39.9", "102,119.8", "153,157.1", "204,215.1", "255,244.5"
    });
}
