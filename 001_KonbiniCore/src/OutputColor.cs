using System.Reflection;
using System.IO;

namespace Konbini.Core;

public static class OutputColor
{
    static readonly byte[] Profile = Load();
    static byte[] Load()
    {
        using var resource = typeof(OutputColor).Assembly.GetManifestResourceStream("Konbini.Core.srgb.icc")
            ?? throw new InvalidOperationException("sRGB output profile is missing");
        using var buffer = new MemoryStream(); resource.CopyTo(buffer); return buffer.ToArray();
    }
    /// <summary>
    /// Returns a copy so callers cannot alter the shared profile bytes.
    /// </summary>
    public static byte[] IccProfile() => (byte[])Profile.Clone();

    /// <summary>
    /// Writes a PNG chunk: big-endian length, type, payload, then a CRC-32 over type and payload
    /// but not the length.
    /// </summary>
    static void WriteChunk(Stream destination, ReadOnlySpan<byte> type, byte[] payload)
    {
        Span<byte> header = stackalloc byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(header, (uint)payload.Length);
        destination.Write(header); destination.Write(type); destination.Write(payload);
        uint crc = uint.MaxValue;
        foreach (byte value in type)
        {
            crc ^= value;
            // Bitwise reflected CRC-32 with polynomial 0xEDB88320, starting from all ones and
            // inverted at the end, as PNG requires.
            for (int bit = 0; bit < 8; bit++) crc = (crc >> 1) ^ ((crc & 1) != 0 ? 0xedb88320 : 0);
        }
        foreach (byte value in payload)
        {
            crc ^= value;
            for (int bit = 0; bit < 8; bit++) crc = (crc >> 1) ^ ((crc & 1) != 0 ? 0xedb88320 : 0);
        }
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(header, ~crc);
        destination.Write(header);
    }

    // SKELETON (issue 7): replace with the real implementation.
    public static void Write(SkiaSharp.SKData encoded, Stream destination, ExportFormat format, byte[]? exif) => throw new NotImplementedException();
}
