using SkiaSharp;

namespace Konbini.Core;

/// <summary>
/// Draws the exported photo on a matte with its caption, or cuts a wide photo into carousel pages.
/// </summary>
public static class FrameEngine
{
    /// <summary>
    /// Pages for a photo of this size: one, except Panorama (and Smart on a 2:1 or wider photo),
    /// which gives the width over the height, rounded, so each slice is near square; at least 1.
    /// </summary>
    public static int PageCount(int width, int height, FrameMode mode)
    {
        if (width <= 0 || height <= 0) throw new InvalidDataException("empty image");
        return Panoramic(width, height, mode) ? Math.Max(1, (int)Math.Round((double)width / height, MidpointRounding.AwayFromZero)) : 1;
    }

    /// <summary>
    /// Whether the photo is cut into slices: always under Panorama, under Smart only when it is wide.
    /// </summary>
    static bool Panoramic(int width, int height, FrameMode mode) =>
        mode == FrameMode.Panorama || (mode == FrameMode.Smart && width >= 2L * height);

    static readonly SKColor Green = SKColor.Parse("#08775e"), Red = SKColor.Parse("#d8443e");

    /// <summary>
    /// Draws one page with its long edge at longEdge, in the colour type and colour space of the
    /// photo. originalWidth and originalHeight (0: the photo's own size) give the full-size
    /// dimensions, which the page split and the layout follow so a reduced preview page matches
    /// the exported one.
    /// </summary>
    public static SKBitmap Render(SKBitmap photo, PhotoMetadata metadata, EditRecipe recipe, int page, int longEdge, int originalWidth = 0, int originalHeight = 0)
    {
        if (photo.Width <= 0 || photo.Height <= 0) throw new InvalidDataException("empty image");
        if (longEdge <= 0) throw new InvalidDataException("page size must be positive");
        var width = originalWidth > 0 ? originalWidth : photo.Width;
        var height = originalHeight > 0 ? originalHeight : photo.Height;
        var pages = PageCount(width, height, recipe.Frame);
        if (page < 0 || page >= pages) throw new InvalidDataException($"page {page} is outside 0 to {pages - 1}");
        // The slice is cut in the photo's own pixels, in proportion, so the slices side by side
        // rebuild it whatever its reduction.
        var source = new SKRect((float)Math.Round((double)page * photo.Width / pages), 0,
            (float)Math.Round((double)(page + 1) * photo.Width / pages), photo.Height);
        if (recipe.Frame == FrameMode.None)
        {
            var scale = (double)longEdge / Math.Max(photo.Width, photo.Height);
            var plain = NewPage(photo, Math.Max(1, (int)Math.Round(photo.Width * scale)), Math.Max(1, (int)Math.Round(photo.Height * scale)));
            using var canvas = new SKCanvas(plain);
            DrawPhoto(canvas, photo, source, new SKRect(0, 0, plain.Width, plain.Height));
            return plain;
        }

        // The layout is worked out in full-size units (u: the slice's long edge) and scaled
        // once, so margins and text keep their proportion at any output size.
        var sliceWidth = (double)width / pages;
        var u = Math.Max(sliceWidth, height);
        var margin = .05 * u;
        var mono = recipe.Matte == MatteStyle.Receipt;
        var lines = new List<(string Text, double Size)>();
        if (recipe.CameraText && metadata.Camera.Trim().Length > 0) lines.Add((metadata.Camera.Trim(), .032 * u));
        if (recipe.LensText && metadata.Lens.Trim().Length > 0) lines.Add((metadata.Lens.Trim(), .024 * u));
        if (recipe.ExposureText && metadata.Exposure.Trim().Length > 0) lines.Add((metadata.Exposure.Trim(), .024 * u));
        var mark = recipe.ManufacturerLogo ? CameraMarks.Resolve(metadata) : null;
        var markSize = .028 * u;
        var bottomMark = mark is not null && recipe.LogoCorner is LogoCorner.BottomLeft or LogoCorner.BottomRight;
        var textHeight = lines.Sum(l => l.Size * 1.45);
        if (bottomMark) textHeight = Math.Max(textHeight, markSize * 1.45);
        // The bottom band holds the caption between two margins, plus the stripes of the fascia.
        var stripes = recipe.Matte == MatteStyle.StoreFascia ? .03 * u : 0;
        var band = (textHeight > 0 ? textHeight + margin : 0) + margin + stripes;
        var pageWidth = sliceWidth + 2 * margin;
        var pageHeight = height + margin + band;
        var s = longEdge / Math.Max(pageWidth, pageHeight);
        var result = NewPage(photo, Math.Max(1, (int)Math.Round(pageWidth * s)), Math.Max(1, (int)Math.Round(pageHeight * s)));
        using (var canvas = new SKCanvas(result))
        {
            var (matte, ink) = recipe.Matte switch
            {
                MatteStyle.NightWindow => (new SKColor(0x12, 0x12, 0x14), new SKColor(0xe6, 0xe6, 0xe6)),
                MatteStyle.Receipt => (new SKColor(0xf6, 0xf3, 0xea), new SKColor(0x2a, 0x2a, 0x2a)),
                _ => (SKColors.White, new SKColor(0x1c, 0x1c, 0x1c)),
            };
            canvas.Clear(matte);
            float P(double v) => (float)Math.Round(v * s);
            // Whole-pixel edges keep the matte from bleeding into the photo's border.
            var photoRect = new SKRect(P(margin), P(margin), P(margin + sliceWidth), P(margin + height));
            DrawPhoto(canvas, photo, source, photoRect);
            if (stripes > 0)
            {
                // As on the app icon: a green band above a thinner red one at the very bottom.
                using var paint = new SKPaint { Color = Green };
                canvas.DrawRect(SKRect.Create(0, P(pageHeight - stripes), result.Width, result.Height), paint);
                paint.Color = Red;
                canvas.DrawRect(SKRect.Create(0, P(pageHeight - stripes * 4 / 13), result.Width, result.Height), paint);
            }
            using var text = new SKPaint { Color = ink, IsAntialias = true };
            // Receipt sets every line in the monospaced face; the others use the default face,
            // with the camera line and the mark in its bold.
            using var monoFace = mono ? SKTypeface.FromFamilyName("monospace") : null;
            using var boldFace = mono ? null : SKTypeface.FromFamilyName(null, SKFontStyle.Bold);
            var typeface = monoFace ?? SKTypeface.Default;
            var bold = boldFace ?? typeface;
            var left = photoRect.Left; var right = photoRect.Right;
            var markWidth = 0f;
            if (mark is not null)
            {
                using var font = new SKFont(bold, (float)(markSize * s)) { Edging = SKFontEdging.Antialias };
                Fit(font, mark.Name, right - left);
                markWidth = font.MeasureText(mark.Name);
                var atLeft = recipe.LogoCorner is LogoCorner.BottomLeft or LogoCorner.TopLeft;
                // A top mark is centred in the top margin (cap height about 0.7 of the size).
                var baseline = bottomMark ? height + 2 * margin + (lines.Count > 0 ? lines[0].Size : markSize) : margin / 2 + markSize * .35;
                canvas.DrawText(mark.Name, atLeft ? left : right, P(baseline), atLeft ? SKTextAlign.Left : SKTextAlign.Right, font, text);
            }
            // A bottom-left mark moves the caption to the right side.
            var captionRight = bottomMark && recipe.LogoCorner == LogoCorner.BottomLeft;
            var room = right - left;
            var y = height + 2 * margin;
            for (var i = 0; i < lines.Count; i++)
            {
                y += lines[i].Size * (i == 0 ? 1 : 1.45);
                using var font = new SKFont(i == 0 ? bold : typeface, (float)(lines[i].Size * s)) { Edging = SKFontEdging.Antialias };
                // Only the first line shares its row with a bottom mark.
                Fit(font, lines[i].Text, i == 0 && bottomMark ? room - markWidth - (float)(margin * s) : room);
                canvas.DrawText(lines[i].Text, captionRight ? right : left, P(y), captionRight ? SKTextAlign.Right : SKTextAlign.Left, font, text);
            }
        }
        return result;
    }

    /// <summary>
    /// A blank page of the photo's colour type and colour space, so a linear float photo gives a
    /// linear float page.
    /// </summary>
    static SKBitmap NewPage(SKBitmap photo, int width, int height) =>
        new(new SKImageInfo(width, height, photo.ColorType, SKAlphaType.Opaque, photo.ColorSpace));

    static void DrawPhoto(SKCanvas canvas, SKBitmap photo, SKRect source, SKRect target)
    {
        // The slice is cut out first so filtering never blends in the next page's pixels, and
        // mipmaps keep a large reduction (a full-size photo to a 1600 preview) from aliasing.
        using var whole = SKImage.FromBitmap(photo);
        using var image = whole.Subset(SKRectI.Round(source)) ?? throw new InvalidDataException("empty page slice");
        canvas.DrawImage(image, target, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
    }

    /// <summary>
    /// Shrinks the font so a long line (a lens name on a narrow portrait page) stays inside room.
    /// </summary>
    static void Fit(SKFont font, string text, float room)
    {
        var measured = font.MeasureText(text);
        if (measured > room && room > 0) font.Size *= room / measured;
    }
}
