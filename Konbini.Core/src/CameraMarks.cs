namespace Konbini.Core;

/// <summary>
/// A camera maker's mark as the frame draws it: its display name, set as a word mark.
/// </summary>
public sealed record CameraMark(string Name);

public static class CameraMarks
{
    /// <summary>
    /// EXIF Make values, matched by prefix ignoring case, to the maker's display name.
    /// </summary>
    static readonly (string Make, string Name)[] Makers =
    [
        ("FUJIFILM", "FUJIFILM"), ("Canon", "Canon"), ("NIKON", "Nikon"), ("SONY", "SONY"),
        ("OLYMPUS", "OLYMPUS"), ("OM Digital Solutions", "OM SYSTEM"), ("Panasonic", "Panasonic"),
        ("LEICA", "Leica"), ("RICOH", "RICOH"), ("PENTAX", "PENTAX"), ("Apple", "Apple"),
    ];

    /// <summary>
    /// The mark for the photo's maker, from Manufacturer or, when that is empty, the camera name;
    /// null for an unknown maker.
    /// </summary>
    public static CameraMark? Resolve(PhotoMetadata metadata)
    {
        var make = (metadata.Manufacturer.Length > 0 ? metadata.Manufacturer : metadata.Camera).Trim();
        foreach (var (prefix, name) in Makers)
            if (make.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return new(name);
        return null;
    }
}
