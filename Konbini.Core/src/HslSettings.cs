using System.Numerics;

namespace Konbini.Core;

/// <summary>
/// Colour mix: hue, saturation and luminance shifts from -100 to 100 for each of the eight bands.
/// </summary>
public sealed record HslSettings
{
    /// <summary>
    /// Band-major, indexed as band * 3 + channel, in ColorBand and HslChannel order.
    /// </summary>
    public float[] Values { get; init; } = new float[Bands * 3];

    const int Bands = 8;

    public HslSettings With(ColorBand band, HslChannel channel, float value)
    {
        // The host casts the channel from a number, and an undefined one would index another band.
        if (!Enum.IsDefined(band) || !Enum.IsDefined(channel)) throw new InvalidDataException("unsupported HSL band or channel");
        var values = (float[])Values.Clone();
        values[(int)band * 3 + (int)channel] = value;
        return new() { Values = values };
    }

    public HslSettings Validate()
    {
        if (Values is null || Values.Length != Bands * 3) throw new InvalidDataException("invalid HSL settings");
        if (Values.Any(v => !float.IsFinite(v))) throw new InvalidDataException("invalid non-finite HSL value");
        return new() { Values = Values.Select(v => Math.Clamp(v, -100, 100)).ToArray() };
    }

    /// <summary>
    /// Shifts each pixel by its bands' weighted adjustments, through the same step that the
    /// legacy look uses, in sRGB-encoded values.
    /// </summary>
    public void Apply(PixelImage image, CancellationToken token = default)
    {
        if (Values.All(v => v == 0)) return;
        var values = Values;
        Parallel.For(0, image.Height, new ParallelOptions { CancellationToken = token, MaxDegreeOfParallelism = Math.Min(8, Environment.ProcessorCount) }, y =>
        {
            // The step files a grey pixel under red (hue 0), so luminance is weighted by the
            // pixel's saturation: greys belong to no band and keep their brightness.
            var saturation = 0f;
            Func<int, int, float> adjustment = (band, channel) => values[band * 3 + channel] * (channel == (int)HslChannel.Luminance ? saturation : 1);
            for (var i = y * image.Width * 3; i < (y + 1) * image.Width * 3; i += 3)
            {
                var encoded = new Vector3(ColorMath.Encode(image.Pixels[i]), ColorMath.Encode(image.Pixels[i + 1]), ColorMath.Encode(image.Pixels[i + 2]));
                saturation = ColorMath.RgbToHsv(encoded).Y;
                var shifted = UsualLook.Hsl(encoded, adjustment);
                image.Pixels[i] = ColorMath.Decode(shifted.X);
                image.Pixels[i + 1] = ColorMath.Decode(shifted.Y);
                image.Pixels[i + 2] = ColorMath.Decode(shifted.Z);
            }
        });
    }

    // Recipes are compared by value (undo history, the active preset, session restore), so the
    // array is compared element by element.
    public bool Equals(HslSettings? other) => other is not null && Values.AsSpan().SequenceEqual(other.Values);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var value in Values) hash.Add(value);
        return hash.ToHashCode();
    }
}
