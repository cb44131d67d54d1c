using System.Buffers.Binary;

namespace Konbini.Core;

/// <summary>Facts that Fujifilm keeps in the RAF header rather than in EXIF.</summary>
public static class FujiRawMetadata
{
    static ReadOnlySpan<byte> Magic => "FUJIFILMCCD-RAW "u8;
    /// <summary>Where the header holds the big-endian offset of its tag directory.</summary>
    const int DirectoryPointer = 0x5C;
    const ushort RawExposureBiasTag = 0x9650;
    /// <summary>More entries than there are 16-bit tags can only come from a damaged header.</summary>
    const uint MaxEntries = 0x10000;

    /// <summary>
    /// The RawExposureBias in EV of a RAF file; null for any other file, a missing entry or a
    /// damaged file. It never throws, because PhotoReader.ReadMetadata calls it outside its try.
    /// </summary>
    public static float? ExposureBias(string path)
    {
        try
        {
            // Unbuffered, so only the header and the directory are read, never the raw data.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 0);
            Span<byte> header = stackalloc byte[DirectoryPointer + 4];
            if (!Read(stream, header[..Magic.Length]) || !header[..Magic.Length].SequenceEqual(Magic)) return null;
            if (!Read(stream, header[Magic.Length..])) return null;
            stream.Position = BinaryPrimitives.ReadUInt32BigEndian(header[DirectoryPointer..]);
            Span<byte> field = stackalloc byte[4];
            if (!Read(stream, field)) return null;
            var count = BinaryPrimitives.ReadUInt32BigEndian(field);
            if (count > MaxEntries) return null;
            for (var i = 0u; i < count; i++)
            {
                // Each entry is a tag, a size and that many bytes of data.
                if (!Read(stream, field)) return null;
                var tag = BinaryPrimitives.ReadUInt16BigEndian(field);
                var size = BinaryPrimitives.ReadUInt16BigEndian(field[2..]);
                if (tag != RawExposureBiasTag) { stream.Seek(size, SeekOrigin.Current); continue; }
                // Signed numerator and denominator, in EV.
                if (size < 4 || !Read(stream, field)) return null;
                var denominator = BinaryPrimitives.ReadInt16BigEndian(field[2..]);
                return denominator == 0 ? null : BinaryPrimitives.ReadInt16BigEndian(field) / (float)denominator;
            }
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Fills the buffer, or returns false at the end of the file.</summary>
    static bool Read(Stream stream, Span<byte> buffer) =>
        stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false) == buffer.Length;
}
