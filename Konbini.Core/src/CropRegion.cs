namespace Konbini.Core;

/// <summary>
/// Crop rectangle in fractions of the rotated frame; (0, 0, 1, 1) keeps the whole frame.
/// </summary>
public sealed record CropRegion(float X, float Y, float Width, float Height)
{
    /// <summary>
    /// Smallest side kept, so a crop never collapses to nothing.
    /// </summary>
    const float MinimumSize = .01f;

    /// <summary>
    /// Returns a copy clamped into the unit square; a non-finite value throws rather than being
    /// guessed.
    /// </summary>
    public CropRegion Validate()
    {
        if (!float.IsFinite(X) || !float.IsFinite(Y) || !float.IsFinite(Width) || !float.IsFinite(Height))
            throw new InvalidDataException("invalid non-finite crop");
        var x = Math.Clamp(X, 0, 1 - MinimumSize);
        var y = Math.Clamp(Y, 0, 1 - MinimumSize);
        // 1 - x can fall a rounding step below MinimumSize, and Clamp throws when its bounds cross.
        return new(x, y, Math.Clamp(Width, MinimumSize, Math.Max(MinimumSize, 1 - x)), Math.Clamp(Height, MinimumSize, Math.Max(MinimumSize, 1 - y)));
    }

    /// <summary>
    /// The same area after a clockwise quarter turn of the frame, as ImageEngine.Geometry's
    /// rotation 1 turns pixels: the old left edge becomes the top.
    /// </summary>
    public CropRegion RotateClockwise() => new(1 - Y - Height, X, Height, Width);
}
