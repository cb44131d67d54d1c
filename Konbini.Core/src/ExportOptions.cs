using SkiaSharp;

namespace Konbini.Core;

/// <summary>
/// Export settings as the app sends and the session keeps them. LongEdge applies to
/// ExportResolution.LongEdge, FitWidth and FitHeight to FitBox; Instagram is 1080 pixels wide.
/// </summary>
public sealed record ExportOptions
{
    public const int InstagramWidth = 1080;
    const int MaximumSize = 20000;

    public ExportFormat Format { get; init; }
    public int JpegQuality { get; init; } = 92;
    public bool PreserveMetadata { get; init; } = true;
    public bool IncludeLocation { get; init; }
    public string NamePrefix { get; init; } = "";
    public ExportResolution Resolution { get; init; }
    public int LongEdge { get; init; } = 2048;
    public int FitWidth { get; init; } = 2048;
    public int FitHeight { get; init; } = 2048;

    public ExportOptions Validate()
    {
        if (!Enum.IsDefined(Format)) throw new InvalidDataException("unsupported export format");
        if (!Enum.IsDefined(Resolution)) throw new InvalidDataException("unsupported export size");
        if (JpegQuality is < 1 or > 100) throw new InvalidDataException("JPEG quality must be 1 to 100");
        if (LongEdge is < 1 or > MaximumSize || FitWidth is < 1 or > MaximumSize || FitHeight is < 1 or > MaximumSize)
            throw new InvalidDataException($"export size must be 1 to {MaximumSize} pixels");
        // The prefix is joined to the photo's name, so it must be a valid part of a file name on
        // every system the app writes to.
        if (NamePrefix is null || NamePrefix.Length > 64 || NamePrefix.IndexOfAny(['/', '\\', ':', '*', '?', '"', '<', '>', '|']) >= 0 || NamePrefix.Any(char.IsControl))
            throw new InvalidDataException("the name prefix cannot be used in a file name");
        return this;
    }

    /// <summary>
    /// A new bitmap sized per Resolution, never enlarged, in the source's colour type and colour
    /// space.
    /// </summary>
    public SKBitmap Resize(SKBitmap source)
    {
        var scale = Resolution switch
        {
            ExportResolution.LongEdge => LongEdge / (double)Math.Max(source.Width, source.Height),
            ExportResolution.FitBox => Math.Min(FitWidth / (double)source.Width, FitHeight / (double)source.Height),
            ExportResolution.Instagram => InstagramWidth / (double)source.Width,
            _ => 1,
        };
        scale = Math.Min(1, scale);
        var info = source.Info.WithSize(Math.Max(1, (int)Math.Round(source.Width * scale)), Math.Max(1, (int)Math.Round(source.Height * scale)));
        var target = new SKBitmap(info);
        if (!source.ScalePixels(target, new SKSamplingOptions(SKCubicResampler.Mitchell)))
        {
            target.Dispose();
            throw new IOException("resizing the export failed");
        }
        return target;
    }
}
