/*
 * Bakes a colour look into a lookup table with 65 points per axis, then answers each pixel by
 * interpolating in that table. The constructor samples Evaluate on an evenly spaced grid of
 * encoded values and stores the results decoded. Apply can therefore take and return linear RGB:
 * it encodes the input, and ColorMath.InterpolateRgb reads the table. Evaluate works on encoded
 * values: hue-band shifts and saturation cuts in HSV, then the Tone curve on each channel, then a
 * small tint that depends on luma.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Konbini.Core;

public sealed class NativeUsualLook : IPhotoLook
{
    public const string Fidelity = "independent reconstruction: color and spatial behavior differ from the purchased profile and Lightroom; camera baseline, noise, texture and lens corrections remain unqualified";
    public const int Revision = 1;
    const int Resolution = 65;
    static readonly Curve Tone = new(["0,3", "28,27", "64,68", "128,145", "192,212", "232,239", "255,250"]);
    /// <summary>
    /// Lazy defers building the table, which takes 65³ = 274,625 Evaluate calls, until Instance is
    /// first read.
    /// </summary>
    static readonly Lazy<NativeUsualLook> Shared = new(() => new());
    public static NativeUsualLook Instance => Shared.Value;
    public string Id => "the-usual-native-v1";
    public float Grain => 0.28f;
    public float Blur => 0.1f;
    readonly Vector3[] samples = new Vector3[Resolution * Resolution * Resolution];

    NativeUsualLook()
    {
        for (int r = 0; r < Resolution; r++)
        for (int g = 0; g < Resolution; g++)
        for (int b = 0; b < Resolution; b++)
        {
            // Grid index i maps to i / 64, so the 65 points span 0 to 1 inclusive.
            var output = Evaluate(new Vector3(r, g, b) / (Resolution - 1));
            // In this flat index, red is the slowest-varying axis and blue the fastest.
            samples[(r * Resolution + g) * Resolution + b] = new(
                ColorMath.Decode(output.X), ColorMath.Decode(output.Y), ColorMath.Decode(output.Z));
        }
    }

    public Vector3 Apply(Vector3 linearRgb) => ColorMath.InterpolateRgb(samples, Resolution, new(
        ColorMath.Encode(linearRgb.X), ColorMath.Encode(linearRgb.Y), ColorMath.Encode(linearRgb.Z)));

    static Vector3 Evaluate(Vector3 encoded)
    {
        var hsv = ColorMath.RgbToHsv(encoded);
        float red = Band(hsv.X, 0, 42), orange = Band(hsv.X, 32, 30), yellow = Band(hsv.X, 62, 34);
        float green = Band(hsv.X, 125, 60), aqua = Band(hsv.X, 185, 38), blue = Band(hsv.X, 235, 48);
        // Hue shifts fade in with saturation so that near-grey colours keep their hue: S = 0.1
        // gives strength 0.4, and any S of 0.25 or more gives full strength.
        float strength = Math.Clamp(hsv.Y * 4, 0, 1);
        hsv.X = ColorMath.Wrap(hsv.X + strength * (2 * red - 2 * orange + 4 * yellow + 6 * green - 4 * blue) / 360);
        // Bright, saturated colours are spared up to 30% of the saturation cut below; for example
        // V = 1 and S = 1 gives skyProtect = 0.3.
        float skyProtect = 0.3f * Math.Clamp((hsv.Z - 0.6f) / 0.4f, 0, 1) * hsv.Y;
        hsv.Y *= 1 - (0.05f * red + 0.02f * orange + 0.1f * yellow + 0.1f * green + 0.1f * aqua + 0.12f * blue) * (1 - skyProtect);
        hsv.Z *= 1 + strength * (0.02f * orange - 0.03f * green - 0.04f * blue);
        var rgb = ColorMath.HsvToRgb(hsv);
        rgb = new(Tone.At(rgb.X), Tone.At(rgb.Y), Tone.At(rgb.Z));
        float luma = Vector3.Dot(rgb, new(.2126f, .7152f, .0722f));
        float shadow = Math.Clamp(1 - luma * 2, 0, 1), highlight = Math.Clamp((luma - .45f) / .55f, 0, 1);
        float midtoneArch = 4 * luma * (1 - luma);
        rgb += midtoneArch * (new Vector3(0, .006f, 0) + shadow * new Vector3(-.006f, .003f, .01f) + highlight * new Vector3(.008f, .002f, -.006f));
        return Vector3.Clamp(rgb, Vector3.Zero, Vector3.One);
    }

    /// <summary>
    /// Weight of a hue band: 1 at the centre, falling by smoothstep to 0 at width degrees away. For
    /// hue 0.1 (36°), centre 32 and width 30: distance 4, unit 0.867, weight about 0.95.
    /// </summary>
    static float Band(float hue, float center, float width)
    {
        float distance = Math.Abs(hue * 360 - center);
        // Takes the shorter way round the hue circle, so 350° is 10° from a band centred at 0.
        distance = Math.Min(distance, 360 - distance);
        float unit = Math.Clamp(1 - distance / width, 0, 1);
        return unit * unit * (3 - 2 * unit);
    }
}
