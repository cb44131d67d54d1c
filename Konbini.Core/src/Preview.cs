/*
 * Builds 256-bin luminance and optional per-channel histograms from a sample of an image's linear
 * RGB pixels, and defines one look that maps colour to gray through a tone curve.
 */
using System;
using System.Threading;

namespace Konbini.Core
{
    public sealed record PhotoHistogram(
        int[] Luminance, int[] Red, int[] Green, int[] Blue, int Samples)
    {
        public static PhotoHistogram Create(
            PixelImage image, bool rgb = false, CancellationToken token = default)
        {
            // Encodes a linear value, scales it to 0–255 and rounds it, so an encoded 0.5 lands in
            // bin 128.
            static int Bin(float v) => Math.Clamp((int)(ColorMath.Encode(v) * 255f + 0.5f), 0, 255);
            var luminance = new int[256];
            var red = rgb ? new int[256] : null;
            var green = rgb ? new int[256] : null;
            var blue = rgb ? new int[256] : null;
            // The stride keeps the sample count near 262,144. For 12,000,000 pixels the stride is
            // 12,262,143 / 262,144 = 46, which samples 260,870 pixels.
            int pixels = image.Width * image.Height, stride = Math.Max(1, (pixels + 262_143) / 262_144), samples = 0;
            for (int pixel = 0; pixel < pixels; pixel += stride)
            {
                // Checks for cancellation once every 1024 samples.
                if ((samples & 0x3ff) == 0) token.ThrowIfCancellationRequested();
                int i = pixel * 3;
                var r = image.Pixels[i]; var g = image.Pixels[i + 1]; var b = image.Pixels[i + 2];
                // The luminance weights are the Rec. 709 coefficients, and the sum is clamped to
                // 0–1.
                luminance[Bin(Math.Clamp(.2126f * r + .7152f * g + .0722f * b, 0f, 1f))]++;
                if (rgb)
                {
                    red![Bin(r)]++; green![Bin(g)]++; blue![Bin(b)]++;
                }
                samples++;
            }
            // When rgb is false, Red, Green and Blue are null.
            return new PhotoHistogram(luminance, red!, green!, blue!, samples);
        }
    }

    public sealed class TripleXLook : IPhotoLook
    {
        public string Id => "triple-x";
        public float Grain => .42f;
        public float Blur => 0f;

        public static TripleXLook Instance { get; } = new TripleXLook();

        private static readonly Curve PrintCurve = new(
        [
            "0,0", "20,9", "52,41", "96,91",
            "144,157", "193,209", "229,241", "255,252"
        ]);

        private TripleXLook() { }

        public System.Numerics.Vector3 Apply(System.Numerics.Vector3 linearRgb)
        {
            var luma = System.Numerics.Vector3.Dot(linearRgb, new(.27f, .59f, .14f));
            // The curve is applied to the encoded luma, and the result is decoded back to linear.
            // The single-value Vector3 constructor sets all three channels to it, so the output is
            // gray.
            return new(ColorMath.Decode(PrintCurve.At(ColorMath.Encode(luma))));
        }
    }
}
