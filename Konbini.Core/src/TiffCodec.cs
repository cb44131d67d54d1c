/*
 * Loads TIFF files into linear-float PixelImage values and writes them back as 16-bit files.
 * Contiguous 16-bit RGB strips are decoded directly. Any other layout is routed through libtiff's
 * 8-bit RGBA reader and SkiaSharp. Embedded ICC profiles are accepted only when they describe
 * sRGB. Orientation and downscaling to the requested edge go through PhotoReader on a bitmap.
 * Write produces 16-bit deflate-compressed RGB with an embedded output profile, and leaves the
 * caller's stream open.
 */
using BitMiracle.LibTiff.Classic;
using SkiaSharp;

namespace Konbini.Core;

public static class TiffCodec
{
    public static PixelImage Read(string path, int edge)
    {
        using var tiff = Tiff.Open(path, "r") ?? throw new InvalidDataException("could not open TIFF");
        int width = tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
        int height = tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
        int bits = tiff.GetFieldDefaulted(TiffTag.BITSPERSAMPLE)[0].ToInt();
        int samples = tiff.GetFieldDefaulted(TiffTag.SAMPLESPERPIXEL)[0].ToInt();
        // The width·height product is checked in long so large dimensions cannot overflow before
        // the 200-million-pixel cap.
        if (width < 1 || height < 1 || (long)width * height > 200_000_000) throw new InvalidDataException("TIFF dimensions are too large");
        if (bits != 16 || samples != 3 || tiff.IsTiled() || tiff.GetFieldDefaulted(TiffTag.PLANARCONFIG)[0].ToInt() != 1 ||
            tiff.GetFieldDefaulted(TiffTag.PHOTOMETRIC)[0].ToInt() != (int)Photometric.RGB)
        {
            // Any other layout that libtiff can decode is imported as 8-bit RGBA.
            var raster = new int[checked(width * height)];
            // TOPLEFT makes libtiff apply orientation itself, so this path skips
            // PhotoReader.Orient.
            if (!tiff.ReadRGBAImageOriented(width, height, raster, Orientation.TOPLEFT)) throw new InvalidDataException("TIFF decoding failed");
            using var decoded = new SKBitmap(width, height, false);
            for (int y = 0; y < height; y++) for (int x = 0; x < width; x++)
            {
                int value = raster[y * width + x];
                // Each packed value holds red in the low byte, then green and blue; alpha is
                // discarded.
                decoded.SetPixel(x, y, new((byte)value, (byte)(value >> 8), (byte)(value >> 16)));
            }
            return PhotoReader.FromBitmap(decoded, edge);
        }
        var row = new byte[(int)tiff.ScanlineSize()]; var pixels = new float[width * height * 3];
        for (int y = 0; y < height; y++)
        {
            if (!tiff.ReadScanline(row, y)) throw new InvalidDataException("truncated TIFF");
            // Each sample is two bytes scaled to 0..1 encoded, then decoded to linear; for
            // example, 32768 gives about 0.5 before decoding.
            for (int i = 0; i < width * 3; i++) pixels[y * width * 3 + i] = ColorMath.Decode(BitConverter.ToUInt16(row, i * 2) / 65535f);
        }
        var profile = tiff.GetField(TiffTag.ICCPROFILE);
        if (profile is not null)
        {
            // Index 1 carries the profile bytes. A profile that cannot be parsed or is not sRGB
            // stops the import rather than being converted.
            using var colorSpace = SKColorSpace.CreateIcc(profile[1].ToByteArray()) ?? throw new InvalidDataException("unsupported TIFF color profile");
            if (!colorSpace.IsSrgb)
                throw new InvalidDataException("this TIFF needs conversion to sRGB before importing");
        }
        var image = new PixelImage(width, height, pixels);
        int orientation = tiff.GetFieldDefaulted(TiffTag.ORIENTATION)[0].ToInt();
        // A non-default orientation is applied through a bitmap round trip, and the same call also
        // sizes the result to edge.
        if (orientation != 1)
        {
            using var unoriented = ImageEngine.ToBitmap(image);
            using var oriented = PhotoReader.Orient(unoriented, orientation);
            return PhotoReader.FromBitmap(oriented, edge);
        }
        // An image that already fits within edge is returned without the bitmap round trip.
        if (Math.Max(width, height) <= edge) return image;
        using var bitmap = ImageEngine.ToBitmap(image);
        return PhotoReader.FromBitmap(bitmap, edge);
    }

    public static void Write(Stream destination, PixelImage image, CancellationToken cancellation = default,
        Action<double>? progress = null)
    {
        // BorrowedStream makes Close a no-op, so disposing the TIFF leaves destination open for
        // the caller.
        using var tiff = Tiff.ClientOpen("konbini", "w", destination, new BorrowedStream())
                         ?? throw new IOException("could not create TIFF");
        tiff.SetField(TiffTag.IMAGEWIDTH, image.Width);
        tiff.SetField(TiffTag.IMAGELENGTH, image.Height);
        tiff.SetField(TiffTag.SAMPLESPERPIXEL, 3);
        tiff.SetField(TiffTag.BITSPERSAMPLE, 16);
        tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
        tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
        tiff.SetField(TiffTag.ORIENTATION, Orientation.TOPLEFT);
        tiff.SetField(TiffTag.COMPRESSION, Compression.ADOBE_DEFLATE);
        // Aims for about 64 KiB per strip. A 4000-pixel row takes 24000 bytes, giving 2 rows, and
        // very wide images still get at least 1 row.
        tiff.SetField(TiffTag.ROWSPERSTRIP, Math.Max(1, 1024 * 64 / (image.Width * 3 * 2)));
        tiff.SetField(TiffTag.XRESOLUTION, 300.0);
        tiff.SetField(TiffTag.YRESOLUTION, 300.0);
        tiff.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
        tiff.SetField(TiffTag.SOFTWARE, "konbini");
        byte[] profile = OutputColor.IccProfile();
        tiff.SetField(TiffTag.ICCPROFILE, profile.Length, profile);
        var row = new byte[image.Width * 6];
        for (int y = 0; y < image.Height; y++)
        {
            cancellation.ThrowIfCancellationRequested();
            for (int i = 0; i < image.Width * 3; i++)
            {
                // Linear values are encoded, scaled and rounded, and out-of-range values are
                // clamped to 0..65535.
                ushort value = (ushort)Math.Clamp((int)Math.Round(
                    ColorMath.Encode(image.Pixels[y * image.Width * 3 + i]) * 65535f), 0, 65535);
                // Writes the low byte first.
                row[i * 2] = (byte)value; row[i * 2 + 1] = (byte)(value >> 8);
            }
            if (!tiff.WriteScanline(row, y)) throw new IOException("TIFF write failed");
            // Reports the fraction of rows written every 32 rows and on the last row, so the final
            // report is 1.0.
            if (y % 32 == 0 || y == image.Height - 1) progress?.Invoke((y + 1.0) / image.Height);
        }
        // The directory must be written before disposal for the file to be complete; failure
        // surfaces as IOException.
        if (!tiff.WriteDirectory()) throw new IOException("TIFF finalization failed");
    }

    private sealed class BorrowedStream : TiffStream
    {
        public override void Close(object clientData) { }
    }
}
