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

    /// <summary>
    /// Writes Skia's encoded JPEG or PNG into destination with the sRGB profile as its only colour
    /// profile and, when given, the TIFF-structured EXIF block. Any profile, colour chunk or EXIF
    /// the encoder wrote is dropped, so the file ends with exactly one of each.
    /// </summary>
    public static void Write(SkiaSharp.SKData encoded, Stream destination, ExportFormat format, byte[]? exif)
    {
        switch (format)
        {
            case ExportFormat.Jpeg: WriteJpeg(encoded.AsSpan(), destination, exif); break;
            case ExportFormat.Png: WritePng(encoded.AsSpan(), destination, exif); break;
            default: throw new InvalidDataException("only JPEG and PNG are written here; TiffCodec writes TIFF");
        }
    }

    /// <summary>
    /// SOI, a leading JFIF APP0 if there is one, then APP1 "Exif\0\0" and the APP2 "ICC_PROFILE"
    /// segments, then the encoder's other segments and the scan data unchanged.
    /// </summary>
    static void WriteJpeg(ReadOnlySpan<byte> jpeg, Stream destination, byte[]? exif)
    {
        if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8) throw new InvalidDataException("the encoder did not produce a JPEG");
        // The segment length field is 16 bits and counts itself and the 6-byte header.
        if (exif is not null && exif.Length > ushort.MaxValue - 2 - 6) throw new InvalidDataException("the EXIF block is too large for a JPEG");
        destination.Write(jpeg[..2]);
        int position = 2;
        bool inserted = false;
        while (true)
        {
            if (position + 4 > jpeg.Length || jpeg[position] != 0xFF) throw new InvalidDataException("the encoded JPEG is truncated");
            byte marker = jpeg[position + 1];
            // Start of scan ends the header segments; what follows is copied as it is.
            if (marker == 0xDA) break;
            int end = position + 2 + ((jpeg[position + 2] << 8) | jpeg[position + 3]);
            if (end < position + 4 || end > jpeg.Length) throw new InvalidDataException("the encoded JPEG is truncated");
            var body = jpeg[(position + 4)..end];
            // JFIF readers expect APP0 directly after SOI, so the new segments go after it.
            if (!inserted && !(marker == 0xE0 && body.StartsWith("JFIF\0"u8))) { JpegMetadata(destination, exif); inserted = true; }
            bool replaced = (marker == 0xE2 && body.StartsWith("ICC_PROFILE\0"u8)) || (marker == 0xE1 && body.StartsWith("Exif\0\0"u8));
            if (!replaced) destination.Write(jpeg[position..end]);
            position = end;
        }
        if (!inserted) JpegMetadata(destination, exif);
        destination.Write(jpeg[position..]);
    }

    static void JpegMetadata(Stream destination, byte[]? exif)
    {
        if (exif is not null) JpegSegment(destination, 0xE1, "Exif\0\0"u8, exif);
        // A profile larger than one segment is split into numbered chunks, as ICC.1 Annex B.4
        // describes: "ICC_PROFILE\0", the 1-based sequence number, the chunk count, then the data.
        const int chunk = ushort.MaxValue - 2 - 14;
        int count = (Profile.Length + chunk - 1) / chunk;
        if (count > byte.MaxValue) throw new InvalidDataException("the colour profile is too large for a JPEG");
        for (int i = 0; i < count; i++)
        {
            byte[] header = [.. "ICC_PROFILE\0"u8, (byte)(i + 1), (byte)count];
            JpegSegment(destination, 0xE2, header, Profile.AsSpan(i * chunk, Math.Min(chunk, Profile.Length - i * chunk)));
        }
    }

    static void JpegSegment(Stream destination, byte marker, ReadOnlySpan<byte> header, ReadOnlySpan<byte> payload)
    {
        int length = 2 + header.Length + payload.Length;
        destination.Write([0xFF, marker, (byte)(length >> 8), (byte)length]);
        destination.Write(header); destination.Write(payload);
    }

    /// <summary>
    /// Signature and IHDR, then iCCP (the profile zlib-compressed) and eXIf, then the encoder's
    /// other chunks; its own iCCP, sRGB and eXIf chunks are dropped, since PNG allows only one
    /// of iCCP and sRGB.
    /// </summary>
    static void WritePng(ReadOnlySpan<byte> png, Stream destination, byte[]? exif)
    {
        ReadOnlySpan<byte> signature = [137, 80, 78, 71, 13, 10, 26, 10];
        if (!png.StartsWith(signature) || png.Length < 16 || !png.Slice(12, 4).SequenceEqual("IHDR"u8))
            throw new InvalidDataException("the encoder did not produce a PNG");
        destination.Write(signature);
        int position = signature.Length;
        while (position < png.Length)
        {
            if (position + 12 > png.Length) throw new InvalidDataException("the encoded PNG is truncated");
            long end = position + 12L + System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(png[position..]);
            if (end > png.Length) throw new InvalidDataException("the encoded PNG is truncated");
            var type = png.Slice(position + 4, 4);
            if (!(type.SequenceEqual("iCCP"u8) || type.SequenceEqual("sRGB"u8) || type.SequenceEqual("eXIf"u8)))
                destination.Write(png[position..(int)end]);
            if (type.SequenceEqual("IHDR"u8))
            {
                WriteChunk(destination, "iCCP"u8, CompressedProfile());
                if (exif is not null) WriteChunk(destination, "eXIf"u8, exif);
            }
            position = (int)end;
        }
    }

    /// <summary>iCCP payload: profile name, NUL, compression method 0, zlib data.</summary>
    static byte[] CompressedProfile()
    {
        using var payload = new MemoryStream();
        payload.Write("sRGB\0\0"u8);
        using (var zlib = new System.IO.Compression.ZLibStream(payload, System.IO.Compression.CompressionLevel.Optimal, true)) zlib.Write(Profile);
        return payload.ToArray();
    }
}
