/*
 * Color helpers for a linear-light pipeline: trilinear lattice lookup, the sRGB transfer curve in
 * both directions, sRGB/ProPhoto primaries and RGB/HSV conversion. Vectors carry red, green and
 * blue in X, Y and Z, and HSV hue is a fraction of a turn in [0,1), not degrees.
 */
using System;
using System.Numerics;

namespace Konbini.Core;

public static class ColorMath
{
    /// Trilinearly interpolates an n x n x n RGB lattice. The point is
    /// clamped to the unit cube before lookup.
    public static Vector3 InterpolateRgb(Vector3[] samples, int n, Vector3 point)
    {
        // Blue varies fastest, then green, then red: with n = 17, cell (1,2,3) is at index
        // (1*17+2)*17+3 = 326.
        Vector3 At(int r, int g, int b) => samples[(r * n + g) * n + b];
        point = Vector3.Clamp(point, Vector3.Zero, Vector3.One) * (n - 1);
        var x = (int)point.X;
        var y = (int)point.Y;
        var z = (int)point.Z;
        var fraction = point - new Vector3(x, y, z);
        // Clamping the upper neighbor lets a point on the far face reuse the last cell with a zero
        // fraction instead of indexing past the lattice.
        var x1 = Math.Min(x + 1, n - 1);
        var y1 = Math.Min(y + 1, n - 1);
        var z1 = Math.Min(z + 1, n - 1);
        var a = Vector3.Lerp(
            Vector3.Lerp(At(x, y, z), At(x, y, z1), fraction.Z),
            Vector3.Lerp(At(x, y1, z), At(x, y1, z1), fraction.Z),
            fraction.Y);
        var b = Vector3.Lerp(
            Vector3.Lerp(At(x1, y, z), At(x1, y, z1), fraction.Z),
            Vector3.Lerp(At(x1, y1, z), At(x1, y1, z1), fraction.Z),
            fraction.Y);
        return Vector3.Lerp(a, b, fraction.X);
    }
    /// <summary>
    /// Encoded 0.5 decodes to about 0.214 linear; Encode clamps first and maps that back to about
    /// 0.5.
    /// </summary>
    public static float Decode(float v) => v <= 0.04045f ? v / 12.92f : MathF.Pow((v + 0.055f) / 1.055f, 2.4f);
    public static float Encode(float v)
    {
        v = Math.Clamp(v, 0, 1);
        return v <= 0.0031308f ? v * 12.92f : 1.055f * MathF.Pow(v, 1 / 2.4f) - 0.055f;
    }
    public static Vector3 Pow(Vector3 v, float p) => new(
        MathF.Pow(Math.Max(0, v.X), p),
        MathF.Pow(Math.Max(0, v.Y), p),
        MathF.Pow(Math.Max(0, v.Z), p));
    /// <summary>
    /// Wrap(-0.25) is 0.75, so hues wrap around the circle.
    /// </summary>
    public static float Wrap(float v) => v - MathF.Floor(v);

    // Linear-light conversions between sRGB and ProPhoto RGB primaries.
    public static Vector3 SrgbToProPhoto(Vector3 v) => new(
        0.5293458747f * v.X + 0.3300727799f * v.Y + 0.1405812454f * v.Z,
        0.0983744f * v.X + 0.87346107f * v.Y + 0.0281647f * v.Z,
        0.01688319f * v.X + 0.11767247f * v.Y + 0.86544424f * v.Z);

    public static Vector3 ProPhotoToSrgb(Vector3 v) => new(
        2.0340761857f * v.X - 0.7273342935f * v.Y - 0.3067416554f * v.Z,
        -0.22881348f * v.X + 1.2317301f * v.Y - 0.00291692f * v.Z,
        -0.00856975f * v.X - 0.1532866f * v.Y + 1.1618564f * v.Z);

    public static Vector3 RgbToHsv(Vector3 x)
    {
        var high = Math.Max(x.X, Math.Max(x.Y, x.Z));
        var d = high - Math.Min(x.X, Math.Min(x.Y, x.Z));
        // Hue is measured in sixths of a turn from whichever channel is largest, and grey gets 0.
        // For example (1, 0.5, 0) gives 0.5/6, about 0.083.
        var h = d <= 1e-10f ? 0 : high == x.X ? (x.Y - x.Z) / d / 6
            : high == x.Y ? (x.Z - x.X) / d / 6 + 2f / 6
            : (x.X - x.Y) / d / 6 + 4f / 6;
        return new(Wrap(h), high <= 0 ? 0 : d / high, high);
    }
    public static Vector3 HsvToRgb(Vector3 h)
    {
        var wave = Wrap(h.X) * 6;
        var hi = (int)wave;
        var f = wave - hi;
        var p = h.Z * (1 - h.Y);
        var q = h.Z * (1 - h.Y * f);
        var t = h.Z * (1 - h.Y * (1 - f));
        // If rounding makes wave exactly 6, hi % 6 maps it back to sector 0.
        return (hi % 6) switch
        {
            0 => new(h.Z, t, p),
            1 => new(q, h.Z, p),
            2 => new(p, h.Z, t),
            3 => new(p, q, h.Z),
            4 => new(t, p, h.Z),
            _ => new(h.Z, p, q),
        };
    }
}
