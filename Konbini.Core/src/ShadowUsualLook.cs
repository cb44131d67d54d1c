/*
 * Turns linear RGB into the look's output color through a 65×65×65 table that the constructor
 * fills once, so each Apply call is a single table lookup instead of the full color math. Each
 * table entry takes a grid point in encoded space and decodes it to linear. It then runs that
 * point through RefinedUsualLook.Instance and RefineColor. Finish is a separate, optional pass
 * that only darkens shadows, in place, on a whole image. Grain and Blur come straight from the
 * inner look.
 */
using System.Numerics;
using System.Threading.Tasks;

namespace Konbini.Core;

public sealed class ShadowUsualLook : IPhotoLook
{
    public const int Revision = 3;

    public const string Fidelity =
        "independent reconstruction v3: refined midtone body, neutral shoulder, warm hue/red separation and shadow finishing; camera color, highlights, geometry and spatial noise remain approximate";

    public const float ShadowAnchor = 0.35f;
    public const float ShadowContrast = 0.4f;
    public const float BodyLift = 0.039f;
    public const float BodyContrast = 0.08f;
    public const float NeutralShoulder = 0.094f;
    public const float WarmHue = -10.1f;
    public const float RedChroma = 0.107f;

    private const int Resolution = 65;
    private readonly RefinedUsualLook color = RefinedUsualLook.Instance;
    /// <summary>
    /// Flattened grid of linear output colors with b varying fastest, filled once by the
    /// constructor and only read afterwards.
    /// </summary>
    private readonly Vector3[] samples = new Vector3[Resolution * Resolution * Resolution];

    private ShadowUsualLook()
    {
        for (int r = 0; r < Resolution; r++)
            for (int g = 0; g < Resolution; g++)
                for (int b = 0; b < Resolution; b++)
                {
                    // Grid indices become encoded coordinates in 0..1; for example, index 32 gives
                    // 32/64 = 0.5.
                    Vector3 encoded = new(r, g, b); encoded /= Resolution - 1;
                    Vector3 linear = new(ColorMath.Decode(encoded.X), ColorMath.Decode(encoded.Y),
                        ColorMath.Decode(encoded.Z));
                    samples[(r * Resolution + g) * Resolution + b] = RefineColor(color.Apply(linear));
                }
    }

    private static readonly float LinearAnchor = ColorMath.Decode(ShadowAnchor);

    public static ShadowUsualLook Instance { get; } = new();

    public string Id => "the-usual-native-v3";
    public float Grain => color.Grain;
    public float Blur => color.Blur;

    /// <summary>
    /// The input is encoded first because the table's axes are encoded values, not linear ones.
    /// </summary>
    public Vector3 Apply(Vector3 linearRgb) =>
        ColorMath.InterpolateRgb(samples, Resolution, new Vector3(
            ColorMath.Encode(linearRgb.X), ColorMath.Encode(linearRgb.Y), ColorMath.Encode(linearRgb.Z)));

    public static Vector3 RefineColor(Vector3 linearRgb)
    {
        Vector3 encoded = new(ColorMath.Encode(linearRgb.X), ColorMath.Encode(linearRgb.Y), ColorMath.Encode(linearRgb.Z));
        Vector3 hsv = ColorMath.RgbToHsv(encoded);
        // Rec. 709 weights applied to encoded values, so luma here is perceptual rather than
        // linear.
        float luma = Vector3.Dot(encoded, new Vector3(0.2126f, 0.7152f, 0.0722f));
        // A parabola that is 1 at luma 0.5 and 0 at black and white; at luma 0.25 it is
        // 4·0.25·0.75 = 0.75.
        float bodyDistance = 4f * luma * (1f - luma);
        // Equals 1 for gray and falls to 0 at saturation 0.4; squaring it narrows the shoulder to
        // near-neutral colors.
        float protectedShadow = Math.Clamp(1f - hsv.Y / ShadowContrast, 0f, 1f); protectedShadow *= protectedShadow;
        // The lift peaks in the midtones. At luma 0.5 it is 0.039·1·0.5 + 0.08·0.05·1 ≈ 0.0235.
        float lift = BodyLift * bodyDistance * (1f - luma) + BodyContrast * (luma - .45f) * bodyDistance;
        float highlight = Math.Clamp((luma - .5f) / .5f, 0f, 1f);
        // Scaling every channel by this ratio moves the luma to the target exactly, because luma
        // is linear in encoded RGB. Pure white gray ends at 1 − 0.094 = 0.906, and black stays
        // black because both lift and shoulder are zero there.
        float neutralMass = Math.Max(0f, luma + lift - NeutralShoulder * highlight * highlight * protectedShadow) / Math.Max(luma, 1e-12f);
        encoded *= neutralMass;
        // Scaling can push channels past 1, so they are clamped before the HSV conversion.
        hsv = ColorMath.RgbToHsv(Vector3.Clamp(encoded, Vector3.Zero, Vector3.One));
        float hue = hsv.X;
        // Hue is a 0..1 fraction. Near 35° it is rotated by up to −10.1°, fully once saturation
        // reaches 1/3, with the weight fading to zero 55° away.
        hsv.X = ColorMath.Wrap(hue + (WarmHue / 360f) * Band(hue, 35f, 55f) * Math.Clamp(hsv.Y * 3f, 0f, 1f));
        // The band check uses the original hue, so a color the warm shift moves still gets the red
        // boost, up to +10.7% saturation near 5°.
        hsv.Y = Math.Clamp(hsv.Y * (1f + RedChroma * Band(hue, 5f, 35f)), 0f, 1f);
        encoded = ColorMath.HsvToRgb(hsv);
        return new Vector3(ColorMath.Decode(encoded.X), ColorMath.Decode(encoded.Y), ColorMath.Decode(encoded.Z));
    }

    private static float Band(float hue, float center, float width)
    {
        // Takes the shortest distance around the hue circle; hue 350° against center 5° gives 15°,
        // not 345°.
        float arc = Math.Abs(hue * 360f - center); arc = Math.Min(arc, 360f - arc);
        float linear = Math.Clamp(1f - arc / width, 0f, 1f);
        // A smoothstep on the linear falloff, so the weight has no kinks at the band edge or its
        // center.
        return linear * linear * (3f - 2f * linear);
    }

    public static void Finish(PixelImage image, float amount, CancellationToken token = default)
    {
        if (!float.IsFinite(amount)) throw new ArgumentOutOfRangeException(nameof(amount));
        amount = Math.Clamp(amount, 0f, 2f);
        if (amount == 0f) return;
        Vector3 weights = new(0.2126f, 0.7152f, 0.0722f);
        Parallel.For(0, image.Height, new ParallelOptions
            { CancellationToken = token, MaxDegreeOfParallelism = Math.Min(8, Environment.ProcessorCount) }, y =>
        {
            for (int x = 0; x < image.Width; x++)
            {
                int offset = (y * image.Width + x) * 3;
                float luma = Vector3.Dot(new Vector3(image.Pixels[offset], image.Pixels[offset + 1], image.Pixels[offset + 2]), weights);
                if (luma <= 0 || luma >= LinearAnchor) continue;
                // z is the encoded luma relative to the anchor, in (0,1). The exponent exceeds 1,
                // so the target never exceeds the luma, and it tends to 1 at the anchor for a
                // seamless join. With amount 1 and z 0.5, the exponent is 1.1, giving 0.5^1.1 ≈
                // 0.467.
                float z = ColorMath.Encode(luma) / ShadowAnchor, inverse = 1 - z, target = ColorMath.Decode(ShadowAnchor * MathF.Pow(z, 1 + ShadowContrast * amount * inverse * inverse));
                // Min keeps the pass darken-only, and one shared factor for all three channels
                // keeps their ratios.
                float factor = Math.Min(luma, target) / luma;
                for (int index = 0; index < 3; index++) image.Pixels[offset + index] *= factor;
            }
        });
    }
}
