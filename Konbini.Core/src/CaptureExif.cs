using System.Globalization;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;

namespace Konbini.Core;

/// <summary>
/// Capture facts from the Exif SubIFD directory, falling back to IFD0 where a camera stores them
/// there.
/// </summary>
internal sealed class CaptureExif(IReadOnlyList<MetadataExtractor.Directory> directories)
{
    /// <summary>ISOSpeed of EXIF 2.3, which MetadataExtractor 2.4.3 has no constant for.</summary>
    const int TagIsoSpeed = 0x8833;

    readonly MetadataExtractor.Directory?[] sources =
        [directories.OfType<ExifSubIfdDirectory>().FirstOrDefault(), directories.OfType<ExifIfd0Directory>().FirstOrDefault()];

    /// <summary>The trimmed description of the first directory holding the tag, or "".</summary>
    public string Description(int tag) =>
        sources.Select(d => PhotoReader.TrimmedDescription(d, tag)).FirstOrDefault(s => s.Length > 0) ?? "";

    /// <summary>
    /// The short form of the exposure line: "23mm", "f/2" or "f/5.6", "1/250 sec" or "2 sec"; ""
    /// when absent.
    /// </summary>
    public string RationalDescription(int tag)
    {
        // A directory whose value is unusable does not hide a usable one in the next directory.
        foreach (var directory in sources)
        {
            if (directory is null || !directory.TryGetRational(tag, out var value) || value.Denominator == 0) continue;
            var x = value.ToDouble();
            // Cameras write 0 for the focal length, f-number or time a manual lens cannot report;
            // that is absent, so ReadMetadata can still fall back to the APEX aperture.
            if (x <= 0 && tag != ExifDirectoryBase.TagAperture) continue;
            return tag switch
            {
                ExifDirectoryBase.TagFocalLength => Number(x) + "mm",
                ExifDirectoryBase.TagFNumber => "f/" + Number(x),
                // The APEX aperture value Av gives the f-number as 2^(Av/2).
                ExifDirectoryBase.TagAperture => "f/" + Number(Math.Pow(2, x / 2)),
                ExifDirectoryBase.TagExposureTime => Shutter(x),
                _ => Number(x),
            };
        }
        return "";
    }

    /// <summary>One decimal at most, halves rounded up as displays do (0.8 s is "1/1.3").</summary>
    static string Number(double x) => Math.Round(x, 1, MidpointRounding.AwayFromZero).ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>
    /// Times under a second read as a fraction of one, as cameras display them: whole from 1/3 sec
    /// on, one decimal slower ("1/2.5 sec", "1/1.3 sec" for 0.8 s); a time that would read
    /// "1/1" is "1 sec".
    /// </summary>
    static string Shutter(double seconds)
    {
        var reciprocal = 1 / seconds;
        if (Math.Round(reciprocal, 1, MidpointRounding.AwayFromZero) <= 1) return Number(seconds) + " sec";
        return "1/" + (reciprocal >= 3 ? Math.Round(reciprocal, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture) : Number(reciprocal)) + " sec";
    }

    /// <summary>From the ISO speed tag, or the sensitivity tags that newer cameras write.</summary>
    public bool TryIso(out int iso)
    {
        // ISOSpeedRatings is a 16-bit value that stops at 65535, so from there on the EXIF 2.3
        // sensitivity tags hold the real speed.
        iso = FirstPositive(ExifDirectoryBase.TagIsoEquivalent);
        if (iso is > 0 and < 65535) return true;
        foreach (var tag in new[] { ExifDirectoryBase.TagStandardOutputSensitivity, ExifDirectoryBase.TagRecommendedExposureIndex, TagIsoSpeed })
        {
            var value = FirstPositive(tag);
            if (value > 0) { iso = value; return true; }
        }
        return iso > 0;
    }

    /// <summary>
    /// The first positive integer of the tag across the sources, or 0. ISOSpeedRatings may be a
    /// list, whose first value is the speed.
    /// </summary>
    int FirstPositive(int tag)
    {
        foreach (var directory in sources)
        {
            if (directory is null) continue;
            var value = directory.TryGetInt32(tag, out var single) ? single
                : directory.GetObject(tag) is Array ? directory.GetInt32Array(tag)?.FirstOrDefault() ?? 0 : 0;
            if (value > 0) return value;
        }
        return 0;
    }
}
