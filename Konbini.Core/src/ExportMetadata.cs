using System.Buffers.Binary;
using System.Text;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;

namespace Konbini.Core;

/// <summary>
/// The capture facts of a source photo that an export carries (camera, lens, date taken,
/// exposure and, when asked, location), written as a little-endian EXIF structure: IFD0, the Exif
/// IFD and the GPS IFD. Maker notes and anything else are dropped on purpose.
/// </summary>
public sealed class ExportMetadata
{
    const ushort Byte = 1, Ascii = 2, Short = 3, Long = 4, Rational = 5, Undefined = 7, SignedRational = 10;
    const ushort ExifPointer = 0x8769, GpsPointer = 0x8825;
    // The APP1 length field counts itself and the "Exif\0\0" header, within 65535 bytes.
    const int MaximumJpegExif = 65535 - 2 - 6;

    /// <summary>
    /// One IFD entry; Value holds the little-endian value bytes, or, when Raw, the entry's own
    /// 4-byte value field copied from an existing file (an offset that stays valid).
    /// </summary>
    readonly record struct Entry(ushort Tag, ushort Type, uint Count, byte[] Value, bool Raw = false);

    readonly List<Entry> camera = [], capture = [], location = [];

    /// <summary>Non-empty when the source's metadata could not be read or carried.</summary>
    public string Warning { get; private set; } = "";

    bool Empty => camera.Count + capture.Count + location.Count == 0;

    public static ExportMetadata Read(string path, bool includeLocation)
    {
        var metadata = new ExportMetadata();
        try { metadata.Collect(ImageMetadataReader.ReadMetadata(path), path, includeLocation); }
        catch (Exception error)
        {
            // A photo whose metadata cannot be parsed still exports; the result says what was lost.
            metadata.camera.Clear(); metadata.capture.Clear(); metadata.location.Clear();
            metadata.Warning = "the photo's metadata could not be read: " + error.Message;
        }
        return metadata;
    }

    void Collect(IReadOnlyList<MetadataExtractor.Directory> directories, string path, bool includeLocation)
    {
        // Sub-IFD first, IFD0 second, as CaptureExif looks them up.
        MetadataExtractor.Directory?[] sources = [directories.OfType<ExifSubIfdDirectory>().FirstOrDefault(), directories.OfType<ExifIfd0Directory>().FirstOrDefault()];
        // PhotoReader's reading gives the same make, model and lens the app shows, including a lens
        // found only in maker notes.
        var facts = PhotoReader.ReadMetadata(directories);
        if (facts.Manufacturer.Length > 0) camera.Add(Text(ExifDirectoryBase.TagMake, facts.Manufacturer));
        if (facts.Camera.Length > 0) camera.Add(Text(ExifDirectoryBase.TagModel, facts.Camera));
        if (facts.Lens.Length > 0) capture.Add(Text(ExifDirectoryBase.TagLensModel, facts.Lens));
        var taken = sources.Select(d => d?.GetString(ExifDirectoryBase.TagDateTimeOriginal)?.Trim()).FirstOrDefault(s => !string.IsNullOrEmpty(s))
            ?? sources[1]?.GetString(ExifDirectoryBase.TagDateTime)?.Trim();
        if (!string.IsNullOrEmpty(taken)) capture.Add(Text(ExifDirectoryBase.TagDateTimeOriginal, taken));
        foreach (var tag in new[] { ExifDirectoryBase.TagExposureTime, ExifDirectoryBase.TagFNumber, ExifDirectoryBase.TagFocalLength })
            if (Find(sources, tag) is { } value && Fraction(value, false) is { } bytes) capture.Add(new((ushort)tag, Rational, 1, bytes));
        if (new CaptureExif(directories).TryIso(out var iso))
            // SHORT is the tag's type; higher sensitivities are saturated rather than wrapped.
            capture.Add(new((ushort)ExifDirectoryBase.TagIsoEquivalent, Short, 1, Shorts((ushort)Math.Min(iso, ushort.MaxValue))));
        var bias = Find(sources, ExifDirectoryBase.TagExposureBias) is { } found ? Fraction(found, true) : null;
        // Fujifilm RAW files keep the bias in their own header when the EXIF has none.
        if (bias is null && PhotoReader.IsRaw(path) && FujiRawMetadata.ExposureBias(path) is { } raw)
            bias = Fraction(new MetadataExtractor.Rational((long)Math.Round(raw * 100), 100), true);
        if (bias is not null) capture.Add(new((ushort)ExifDirectoryBase.TagExposureBias, SignedRational, 1, bias));
        if (includeLocation && directories.OfType<GpsDirectory>().FirstOrDefault() is { } gps) Locate(gps);
    }

    /// <summary>
    /// Copies the position (and its altitude and time when present); a directory without both
    /// latitude and longitude carries nothing.
    /// </summary>
    void Locate(GpsDirectory gps)
    {
        var latitude = gps.GetRationalArray(GpsDirectory.TagLatitude);
        var longitude = gps.GetRationalArray(GpsDirectory.TagLongitude);
        var latitudeRef = gps.GetString(GpsDirectory.TagLatitudeRef)?.Trim();
        var longitudeRef = gps.GetString(GpsDirectory.TagLongitudeRef)?.Trim();
        if (latitude is not { Length: 3 } || longitude is not { Length: 3 } || latitudeRef is not ("N" or "S") || longitudeRef is not ("E" or "W")) return;
        var version = gps.GetByteArray(GpsDirectory.TagVersionId);
        location.Add(new(GpsDirectory.TagVersionId, Byte, 4, version is { Length: 4 } ? version : [2, 3, 0, 0]));
        location.Add(Text(GpsDirectory.TagLatitudeRef, latitudeRef));
        location.Add(Fractions(GpsDirectory.TagLatitude, latitude));
        location.Add(Text(GpsDirectory.TagLongitudeRef, longitudeRef));
        location.Add(Fractions(GpsDirectory.TagLongitude, longitude));
        if (gps.TryGetRational(GpsDirectory.TagAltitude, out var altitude) && Fraction(altitude, false) is { } height)
        {
            location.Add(new(GpsDirectory.TagAltitude, Rational, 1, height));
            location.Add(new(GpsDirectory.TagAltitudeRef, Byte, 1, [(byte)(gps.TryGetInt32(GpsDirectory.TagAltitudeRef, out var below) && below == 1 ? 1 : 0)]));
        }
        if (gps.GetRationalArray(GpsDirectory.TagTimeStamp) is { Length: 3 } time) location.Add(Fractions(GpsDirectory.TagTimeStamp, time));
        if (gps.GetString(GpsDirectory.TagDateStamp)?.Trim() is { Length: > 0 } date) location.Add(Text(GpsDirectory.TagDateStamp, date));
        // A malformed component leaves a short array; the position is then dropped whole.
        if (location.Any(e => e.Value.Length == 0)) location.Clear();
    }

    /// <summary>
    /// The TIFF-structured EXIF block (as the PNG eXIf chunk takes it) for an upright image of this
    /// pixel size, or null when there is nothing to write.
    /// </summary>
    public byte[]? Exif(int width, int height)
    {
        if (Empty) return null;
        var block = new MemoryStream();
        block.Write("II*\0"u8); block.Write(Longs(8));
        // The pixels are already upright, so the orientation is always the default.
        Layout(block, 8, [.. camera, new(ExifDirectoryBase.TagOrientation, Short, 1, Shorts(1))], ExifIfd(width, height), 0);
        if (block.Length > MaximumJpegExif)
        {
            Warning = "the photo's metadata is too large to carry";
            return null;
        }
        return block.ToArray();
    }

    /// <summary>
    /// Adds the facts to the TIFF that TiffCodec.Write has just written into the stream: the Exif
    /// and GPS IFDs and a new IFD0 (the old entries plus make, model and the pointers) are
    /// appended, then the header is pointed at the new IFD0, so the file stays valid until that
    /// last 4-byte write.
    /// </summary>
    public void ApplyTiff(Stream stream, int width, int height)
    {
        if (Empty) return;
        Span<byte> header = stackalloc byte[8];
        stream.Position = 0; stream.ReadExactly(header);
        // TiffCodec writes classic little-endian TIFF, the only layout handled here.
        long first = BinaryPrimitives.ReadUInt32LittleEndian(header[4..]);
        if (!header[..4].SequenceEqual("II*\0"u8) || first < 8 || first + 2 > stream.Length) throw new InvalidDataException("not a little-endian TIFF with an image directory");
        stream.Position = first;
        Span<byte> field = stackalloc byte[12];
        stream.ReadExactly(field[..2]);
        int count = BinaryPrimitives.ReadUInt16LittleEndian(field);
        var entries = new List<Entry>();
        for (int i = 0; i < count; i++)
        {
            stream.ReadExactly(field);
            var tag = BinaryPrimitives.ReadUInt16LittleEndian(field);
            // Entries that the facts replace are dropped so no tag appears twice.
            if (tag is ExifPointer or GpsPointer || camera.Any(e => e.Tag == tag)) continue;
            entries.Add(new(tag, BinaryPrimitives.ReadUInt16LittleEndian(field[2..]), BinaryPrimitives.ReadUInt32LittleEndian(field[4..]), field[8..].ToArray(), true));
        }
        stream.ReadExactly(field[..4]);
        uint next = BinaryPrimitives.ReadUInt32LittleEndian(field);
        // IFDs start on a word boundary.
        long start = stream.Length + stream.Length % 2;
        var tail = new MemoryStream();
        Layout(tail, (uint)start, [.. entries, .. camera], ExifIfd(width, height), next);
        if (start + tail.Length > uint.MaxValue) throw new IOException("the TIFF is too large for its metadata");
        stream.Position = stream.Length;
        if (start > stream.Length) stream.WriteByte(0);
        tail.Position = 0; tail.CopyTo(stream);
        stream.Flush();
        BinaryPrimitives.WriteUInt32LittleEndian(header[4..], (uint)start);
        stream.Position = 4; stream.Write(header[4..]);
        stream.Position = stream.Length;
    }

    List<Entry> ExifIfd(int width, int height) =>
    [
        .. capture,
        new(ExifDirectoryBase.TagExifVersion, Undefined, 4, "0232"u8.ToArray()),
        // Every export is encoded in sRGB.
        new(ExifDirectoryBase.TagColorSpace, Short, 1, Shorts(1)),
        new(ExifDirectoryBase.TagExifImageWidth, Long, 1, Longs((uint)width)),
        new(ExifDirectoryBase.TagExifImageHeight, Long, 1, Longs((uint)height)),
    ];

    /// <summary>
    /// Writes IFD0 at offset `at` (from the TIFF header, which is where the stream's position
    /// stands), then the Exif IFD, then the GPS IFD when there is a location; IFD0 links to `next`.
    /// </summary>
    void Layout(Stream stream, uint at, List<Entry> ifd0, List<Entry> exif, uint next)
    {
        // The pointer entries are sized before their values are known; a LONG fits in its field.
        var main = new List<Entry>(ifd0) { new(ExifPointer, Long, 1, Longs(0)) };
        if (location.Count > 0) main.Add(new(GpsPointer, Long, 1, Longs(0)));
        uint exifAt = at + Size(main), gpsAt = exifAt + Size(exif);
        main[main.FindIndex(e => e.Tag == ExifPointer)] = new(ExifPointer, Long, 1, Longs(exifAt));
        if (location.Count > 0) main[main.FindIndex(e => e.Tag == GpsPointer)] = new(GpsPointer, Long, 1, Longs(gpsAt));
        Ifd(stream, at, main, next);
        Ifd(stream, exifAt, exif, 0);
        if (location.Count > 0) Ifd(stream, gpsAt, location, 0);
    }

    static uint Size(List<Entry> entries) => (uint)(2 + entries.Count * 12 + 4 + entries.Sum(e => Outside(e) ? e.Value.Length + e.Value.Length % 2 : 0));

    static bool Outside(Entry entry) => !entry.Raw && entry.Value.Length > 4;

    /// <summary>
    /// One IFD in ascending tag order, as TIFF requires, followed by its out-of-line values, each on
    /// a word boundary.
    /// </summary>
    static void Ifd(Stream stream, uint at, List<Entry> entries, uint next)
    {
        var sorted = entries.OrderBy(e => e.Tag).ToList();
        uint data = at + 2 + (uint)sorted.Count * 12 + 4;
        var values = new MemoryStream();
        stream.Write(Shorts((ushort)sorted.Count));
        foreach (var entry in sorted)
        {
            stream.Write(Shorts(entry.Tag)); stream.Write(Shorts(entry.Type)); stream.Write(Longs(entry.Count));
            if (!Outside(entry)) { stream.Write(entry.Value); stream.Write(new byte[4 - entry.Value.Length]); continue; }
            stream.Write(Longs(data + (uint)values.Length));
            values.Write(entry.Value);
            if (entry.Value.Length % 2 == 1) values.WriteByte(0);
        }
        stream.Write(Longs(next));
        values.Position = 0; values.CopyTo(stream);
    }

    static MetadataExtractor.Rational? Find(MetadataExtractor.Directory?[] sources, int tag)
    {
        foreach (var directory in sources)
            if (directory is not null && directory.TryGetRational(tag, out var value)) return value;
        return null;
    }

    /// <summary>
    /// The 8 bytes of a RATIONAL or SRATIONAL, or null when the value does not fit the type or has
    /// no denominator.
    /// </summary>
    static byte[]? Fraction(MetadataExtractor.Rational value, bool signed)
    {
        long numerator = value.Numerator, denominator = value.Denominator;
        if (denominator < 0) { numerator = -numerator; denominator = -denominator; }
        if (denominator == 0) return null;
        if (signed ? numerator is < int.MinValue or > int.MaxValue || denominator > int.MaxValue : numerator is < 0 or > uint.MaxValue || denominator > uint.MaxValue) return null;
        var bytes = new byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, unchecked((uint)numerator));
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(4), (uint)denominator);
        return bytes;
    }

    static Entry Fractions(int tag, MetadataExtractor.Rational[] values)
    {
        var parts = values.Select(v => Fraction(v, false)).ToArray();
        // An empty value marks a component that could not be written.
        return new((ushort)tag, Rational, (uint)values.Length, parts.Any(p => p is null) ? [] : parts.SelectMany(p => p!).ToArray());
    }

    /// <summary>ASCII with its terminating NUL; characters outside ASCII become '?'.</summary>
    static Entry Text(int tag, string value)
    {
        var bytes = Encoding.ASCII.GetBytes(value + "\0");
        return new((ushort)tag, Ascii, (uint)bytes.Length, bytes);
    }

    static byte[] Shorts(ushort value) { var bytes = new byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(bytes, value); return bytes; }
    static byte[] Longs(uint value) { var bytes = new byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(bytes, value); return bytes; }
}
