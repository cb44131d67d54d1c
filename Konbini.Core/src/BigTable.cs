/*
 * Turns a base-85 text blob into one of three color-adjustment tables and applies those tables to
 * colors. Decode strips whitespace, decodes the base-85 digits, and inflates the zlib data that
 * follows a four-byte size header. Parse checks the MD5 of the result against the expected
 * fingerprint, reads a type/version header, and fills either an RGB lattice, an HSV delta table,
 * or a filter flag from an XML block. Parse fails if any bytes are left unread. ApplyRgb and
 * ApplyHsv then look colors up in the Samples and lattice sizes that Parse filled in.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Xml;
using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace Konbini.Core;

public sealed class BigTable
{
    public int Type { get; private init; }
    public int Dimensions { get; private init; }
    public int Divisions { get; private init; }
    public Vector3[] Samples { get; private set; } = [];
    public int Primaries { get; private init; }
    public int Gamma { get; private init; }
    public bool DisabledFilter { get; private set; }
    /// <summary>
    /// Lattice sizes along value, hue and saturation, plus the encoding switch; only the HSV branch
    /// of Parse sets them, and ApplyHsv reads them.
    /// </summary>
    private int hue, sat, val, encoding;

    public static byte[] Decode(string text)
    {
        // Caps the input at 32 Mi characters before any work; whitespace counts toward this cap
        // even though it is skipped below.
        if (text.Length > 32 * 1024 * 1024)
        {
            throw new InvalidDataException("color table too large");
        }

        using var decoded = new MemoryStream();
        ulong acc = 0;
        ulong multiplier = 1;
        int digits = 0;
        const string digitText = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ.-:+=^!/*?`'|()[]{}@%$#";
        foreach (char ch in text)
        {
            if (char.IsWhiteSpace(ch))
            {
                continue;
            }

            // A digit's value is its position in digitText, which holds exactly 85 characters.
            int digit = digitText.IndexOf(ch);
            if (digit < 0)
            {
                throw new InvalidDataException("invalid color-table character");
            }

            // Digits are little-endian: acc = d0 + 85·d1 + 85²·d2 + 85³·d3 + 85⁴·d4.
            acc += (ulong)digit * multiplier;
            multiplier *= 85;
            digits++;
            if (digits == 5)
            {
                // Five digits can reach 85⁵ − 1, about 4.44 billion, which is above uint.MaxValue,
                // so such groups are rejected.
                if (acc > uint.MaxValue)
                {
                    throw new InvalidDataException("color-table overflow");
                }
                for (int i = 0; i < 4; i++)
                {
                    decoded.WriteByte((byte)(acc >> (i * 8)));
                }
                acc = 0;
                multiplier = 1;
                digits = 0;
            }
        }
        // A trailing group of k digits carries k − 1 bytes, so three digits give two bytes; a lone
        // digit carries none and is rejected.
        if (digits == 1)
        {
            throw new InvalidDataException("truncated color table");
        }
        for (int i = 0; i < digits - 1; i++)
        {
            decoded.WriteByte((byte)(acc >> (i * 8)));
        }

        byte[] bytes = decoded.ToArray();
        // Needs the four-byte size header plus at least one byte of zlib data.
        if (bytes.Length < 5)
        {
            throw new InvalidDataException("empty color table");
        }
        // The header is the inflated size, read in machine byte order by BitConverter and capped
        // at 16 MiB before the buffer is allocated.
        uint output = BitConverter.ToUInt32(bytes);
        if (output > 16 * 1024 * 1024)
        {
            throw new InvalidDataException("inflated color table too large");
        }

        using var compressed = new MemoryStream(bytes, 4, bytes.Length - 4);
        using var inflate = new ZLibStream(compressed, CompressionMode.Decompress);
        byte[] plain = new byte[(int)output];
        inflate.ReadExactly(plain);
        // ReadExactly throws if the stream ends early; this check rejects data that inflates to
        // more than the header states.
        if (inflate.ReadByte() != -1)
        {
            throw new InvalidDataException("color-table size mismatch");
        }
        return plain;
    }

    public static BigTable Parse(string text, string fingerprint)
    {
        byte[] data = Decode(text);
        // Compares the uppercase hex MD5 of the inflated bytes with the fingerprint, ignoring
        // case.
        string actual = Convert.ToHexString(MD5.HashData(data));
        if (!actual.Equals(fingerprint, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("color-table fingerprint mismatch");
        }
        using var stream = new MemoryStream(data);
        using var input = new BinaryReader(stream);
        // Type and version pick the layout: 1/1 is an RGB lattice, 0/1 and 0/2 are an HSV table,
        // and 3/1 is a filter block. Short data makes BinaryReader throw EndOfStreamException.
        int type = input.ReadInt32();
        int dimension = input.ReadInt32();
        var table = new BigTable { Type = type };
        if (type == 1 && dimension == 1)
        {
            int dim = input.ReadInt32();
            int divisions = input.ReadInt32();
            static int spread(int line, int n) => (line * 65535 + (n >> 1)) / (n - 1);
            if (dim != 3 || divisions is < 2 or > 32)
            {
                throw new InvalidDataException("unsupported RGB table dimensions");
            }
            var rgb = new Vector3[divisions * divisions * divisions];
            for (int r = 0; r < divisions; r++)
            {
                for (int g = 0; g < divisions; g++)
                {
                    for (int b = 0; b < divisions; b++)
                    {
                        // Stored values are offsets from the identity lattice, added modulo 65536
                        // and scaled to 0..1, so all-zero data reads back as the identity. Blue
                        // varies fastest, then green, then red.
                        rgb[(r * divisions + g) * divisions + b] = new Vector3(
                            (input.ReadUInt16() + spread(r, divisions)) & 0xffff,
                            (input.ReadUInt16() + spread(g, divisions)) & 0xffff,
                            (input.ReadUInt16() + spread(b, divisions)) & 0xffff) / 65535f;
                    }
                }
            }
            // Replaces the first instance; initializers run in order, so Primaries is read before
            // Gamma.
            table = new BigTable
            {
                Type = type,
                Dimensions = dim,
                Divisions = divisions,
                Samples = rgb,
                Primaries = input.ReadInt32(),
                Gamma = input.ReadInt32(),
            };
            int component = input.ReadInt32();
            double low = input.ReadDouble(), high = input.ReadDouble();
            // The trailing component index and range must be exactly 0, 0 and 2.
            if (component != 0 || low != 0 || high != 2)
            {
                throw new InvalidDataException("unsupported RGB table semantics");
            }
        }
        else if (type == 0 && dimension is 1 or 2)
        {
            table.hue = input.ReadInt32();
            table.sat = input.ReadInt32();
            table.val = input.ReadInt32();
            // Multiplies in long so that three large sizes cannot overflow int before the
            // million-sample cap is checked.
            if (table.hue < 2 || table.sat < 2 || table.val < 2 || table.hue * (long)table.sat * table.val > 1_000_000)
            {
                throw new InvalidDataException("unsupported HSV table dimensions");
            }
            // Samples are stored value-major, then hue, with saturation fastest, which matches At
            // in ApplyHsv.
            var samples = new Vector3[table.hue * table.sat * table.val];
            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] = new Vector3(input.ReadSingle(), input.ReadSingle(), input.ReadSingle());
            }
            table.Samples = samples;
            table.encoding = input.ReadInt32();
            // Version 2 appends two doubles that must both equal 1.
            if (dimension == 2 && (input.ReadDouble() != 1 || input.ReadDouble() != 1))
            {
                throw new InvalidDataException("unsupported HSV amount semantics");
            }
        }
        else if (type == 3 && dimension == 1)
        {
            int filterVersion = input.ReadInt32();
            int filterLength = input.ReadInt32();
            // The declared length must cover exactly the rest of the data, so the flag check below
            // never finds four bytes left in this branch.
            if (filterVersion != 1 || filterLength != stream.Length - stream.Position)
            {
                throw new InvalidDataException("unknown filter block");
            }
            var filter = new MemoryStream(input.ReadBytes(filterLength));
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using var reader = XmlReader.Create(filter, settings);
            // Gathers attributes in one namespace from every element, keyed by local name;
            // ToDictionary throws if two attributes share a name.
            var fields = XDocument.Load(reader).Descendants().SelectMany(e => e.Attributes())
                .Where(a => a.Name.NamespaceName == "http://ns.adobe.com/camera-raw-settings/1.0/")
                .ToDictionary(a => a.Name.LocalName, a => a.Value);
            // A missing attribute yields null, which leaves DisabledFilter false.
            table.DisabledFilter = fields.GetValueOrDefault("Details") == "False" &&
                fields.GetValueOrDefault("Denoise") == "False" &&
                fields.GetValueOrDefault("SuperResolution") == "1/1";
        }
        else
        {
            throw new InvalidDataException("unsupported embedded table type/version");
        }
        // Exactly four leftover bytes are read as a flags word that must be zero; any other
        // leftover count fails the next check.
        if (stream.Length - stream.Position == 4 && input.ReadInt32() != 0)
        {
            throw new InvalidDataException("unsupported table flags");
        }
        if (stream.Position != stream.Length)
        {
            throw new InvalidDataException("unparsed table data");
        }
        // RGB samples are finite by construction, so this check catches NaN or infinity in HSV
        // floats; filter tables have no samples.
        if (table.Samples.Any(v => !float.IsFinite(v.X) || !float.IsFinite(v.Y) || !float.IsFinite(v.Z)))
        {
            throw new InvalidDataException("invalid table samples");
        }
        return table;
    }

    public Vector3 ApplyRgb(Vector3 x)
    {
        // Uses Divisions as the lattice side; Divisions stays zero on tables not parsed as RGB.
        return Interpolate(Samples, Divisions, x);
    }

    public Vector3 ApplyHsv(Vector3 x)
    {
        // With encoding 1 the lookup runs on ColorMath.Encode values, and the result goes back
        // through ColorMath.Decode.
        if (encoding == 1)
        {
            x = new Vector3(ColorMath.Encode(x.X), ColorMath.Encode(x.Y), ColorMath.Encode(x.Z));
        }

        Vector3 hsv = ColorMath.RgbToHsv(x);
        // Hue scales by hue rather than hue − 1 because that axis wraps; value and saturation stop
        // at their last index. Example: hue = 6 and hsv.X = 0.95 give fh = 5.7 and h0 = 5, and
        // column 5 is blended with column 0 at weight 0.7.
        float fv = hsv.Z * (val - 1), fh = hsv.X * hue, fs = hsv.Y * (sat - 1);
        int v0 = Math.Min(val - 1, (int)fv), h0 = (int)fh % hue;
        int s0 = Math.Min(sat - 1, (int)fs);
        Vector3 At(int v, int hu, int sa) => Samples[(v * hue + (hu % hue)) * sat + sa];
        // Blends across saturation, then hue, at value row v0; b repeats this at the next row,
        // clamped, and the two rows are blended by the value fraction.
        Vector3 a = Vector3.Lerp(Vector3.Lerp(At(v0, h0, s0), At(v0, h0, Math.Min(s0 + 1, sat - 1)), fs - s0),
            Vector3.Lerp(At(v0, h0 + 1, s0), At(v0, h0 + 1, Math.Min(s0 + 1, sat - 1)), fs - s0), fh - (int)fh);
        int v1 = Math.Min(v0 + 1, val - 1);
        Vector3 b = Vector3.Lerp(Vector3.Lerp(At(v1, h0, s0), At(v1, h0, Math.Min(s0 + 1, sat - 1)), fs - s0),
            Vector3.Lerp(At(v1, h0 + 1, s0), At(v1, h0 + 1, Math.Min(s0 + 1, sat - 1)), fs - s0), fh - (int)fh);
        Vector3 delta = Vector3.Lerp(a, b, fv - v0);
        // The blended sample is a delta: X shifts hue by degrees, and Y and Z scale saturation and
        // value, clamped to 0..1.
        hsv = new Vector3(ColorMath.Wrap(hsv.X + delta.X / 360), Math.Clamp(hsv.Y * delta.Y, 0, 1),
            Math.Clamp(hsv.Z * delta.Z, 0, 1));
        x = ColorMath.HsvToRgb(hsv);
        return encoding != 1 ? x : new Vector3(ColorMath.Decode(x.X), ColorMath.Decode(x.Y), ColorMath.Decode(x.Z));
    }

    /// <summary>
    /// Static form of the same lattice lookup that ApplyRgb uses.
    /// </summary>
    public static Vector3 Interpolate(Vector3[] samples, int n, Vector3 point)
        => ColorMath.InterpolateRgb(samples, n, point);
}
