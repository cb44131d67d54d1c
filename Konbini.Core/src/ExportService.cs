/*
 * Exports one photo to disk. It validates the options and the edit, decodes the source, renders
 * the edit, then reserves one output file per frame page before encoding each page into its
 * reserved stream. Names are reserved by creating files with CreateNew. When any page name already
 * exists, it retries with a " (2)", " (3)" suffix, so all pages of one export share a suffix. On
 * failure it deletes the files it created and returns an ExportResult carrying the error message,
 * while cancellation is rethrown as OperationCanceledException.
 */
using System.IO;
using System.Runtime.InteropServices;
using SkiaSharp;
namespace Konbini.Core;

public sealed record ExportItem(string Path, EditRecipe Edit, PhotoMetadata Metadata);
public sealed record ExportResult(string Source, IReadOnlyList<string> Files, string Error = "", string Warning = "");

public sealed class ExportService(IPhotoDecoder decoder)
{
    /// <summary>
    /// Shorthand overload that always uses JpegQuality 100 and never copies metadata.
    /// </summary>
    public ExportResult Export(ExportItem item, string folder, ExportFormat format, IPhotoLook look, CancellationToken cancellation = default) =>
        Export(item, folder, new ExportOptions { Format = format, JpegQuality = 100, PreserveMetadata = false }, look, cancellation);
    public ExportResult Export(ExportItem item, string folder, ExportOptions options, IPhotoLook look, CancellationToken cancellation = default, IProgress<TransferProgress>? progress = null)
    {
        var outputs = new List<string>();
        var streams = new List<FileStream>();
        try
        {
            cancellation.ThrowIfCancellationRequested();
            options.Validate();
            var format = options.Format;
            // The validated edit replaces the caller's, so every later step sees the recipe that
            // Validate returned.
            item = item with { Edit = item.Edit.Validate() };
            // Checked before decoding, so a look that is switched on with a positive amount but
            // cannot be resolved fails fast instead of after a full render.
            if (item.Edit.UseLook && item.Edit.LookAmount > 0 && LookCatalog.Resolve(item.Edit.LookId, look) is null)
                throw new InvalidOperationException($"install {LookCatalog.Describe(item.Edit.LookId).Name} or turn the look off before exporting");
            progress?.Report(new TransferProgress("decoding", 0, true));
            var original = decoder.Decode(item.Path, 20000, cancellation);
            progress?.Report(new TransferProgress("developing", .25, true));
            // Framed exports that print exposure text need that text, so an empty exposure string
            // is re-read from the file, but only in that case.
            if (item.Metadata.Exposure.Length == 0 && item.Edit.Frame != FrameMode.None && item.Edit.ExposureText)
                item = item with { Metadata = PhotoReader.RefreshMetadata(item.Path, item.Metadata) };
            // Only these two look ids receive RawExposureBias, and it is read from the file only
            // when the metadata lacks it; other looks get the metadata unchanged.
            var meta = item.Edit.LookId is "the-usual-native-v3" or "the-usual-native-v2"
                ? item.Metadata with { RawExposureBias = item.Metadata.RawExposureBias ?? FujiRawMetadata.ExposureBias(item.Path) }
                : item.Metadata;
            var developed = ImageEngine.Render(original, item.Edit, meta, look, cancellation);
            var metadata = options.PreserveMetadata ? ExportMetadata.Read(item.Path, options.IncludeLocation) : null;
            progress?.Report(new TransferProgress("preparing output", .5, false));
            var pages = FrameEngine.PageCount(developed.Width, developed.Height, item.Edit.Frame);
            var extension = format switch { ExportFormat.Png => ".png", ExportFormat.Tiff16 => ".tif", _ => ".jpg" };
            // Example: prefix "x-", source "IMG_1.RAF", no frame gives the stem "x-IMG_1-edited".
            var stem = options.NamePrefix + System.IO.Path.GetFileNameWithoutExtension(item.Path) + (item.Edit.Frame == FrameMode.None ? "-edited" : "-framed");
            Directory.CreateDirectory(folder);
            // Attempt 0 yields "stem.jpg", or "stem-1.jpg", "stem-2.jpg" for two pages; attempt 1
            // yields "stem (2).jpg" or "stem (2)-1.jpg". The loop ends only once every page is
            // reserved.
            for (var attempt = 0; ; attempt++)
            {
                var candidates = Enumerable.Range(0, pages).Select(i => System.IO.Path.Combine(folder, stem +
                    (attempt == 0 ? "" : $" ({attempt + 1})") + (pages == 1 ? "" : $"-{i + 1}") + extension)).ToArray();
                // Any candidate that resolves to the source path, compared case-insensitively,
                // skips the whole attempt, so the source file is never opened for writing.
                if (candidates.Any(p => System.IO.Path.GetFullPath(p).Equals(System.IO.Path.GetFullPath(item.Path),
                    StringComparison.OrdinalIgnoreCase))) continue;
                var exists = false;
                foreach (var path in candidates)
                {
                    // CreateNew fails if the file exists; the File.Exists filter lets other IO
                    // errors fall through to the outer catch, which cleans up.
                    try { streams.Add(new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None)); outputs.Add(path); }
                    catch (IOException) when (File.Exists(path)) { exists = true; break; }
                }
                if (!exists) break;
                // A clash on any page releases and deletes this attempt's earlier reservations, so
                // the retry starts with an empty list.
                foreach (var stream in streams) stream.Dispose();
                streams.Clear();
                foreach (var path in outputs) File.Delete(path);
                outputs.Clear();
            }
            // Stays null for the direct TIFF path, where the developed image is written as is;
            // otherwise one bitmap, float for TIFF16, is built once and shared by all pages.
            using var sharedBitmap = format == ExportFormat.Tiff16 && item.Edit.Frame == FrameMode.None && options.Resolution == ExportResolution.Original ? null : format == ExportFormat.Tiff16 ? ImageEngine.ToFloatBitmap(developed) : ImageEngine.ToBitmap(developed);
            for (var page = 0; page < pages; page++)
            {
                cancellation.ThrowIfCancellationRequested();
                // Encoding spans .5 to .99 across pages. Example: page 0 of 2 at fraction .5 gives
                // .5 + .49 × .5 / 2 = .6225.
                void ReportPage(double fraction) => progress?.Report(new TransferProgress($"encoding {page + 1} / {pages}", .5 + .49 * (page + fraction) / pages, false));
                ReportPage(0);
                if (format == ExportFormat.Tiff16 && item.Edit.Frame == FrameMode.None && options.Resolution == ExportResolution.Original)
                {
                    TiffCodec.Write(streams[page], developed, cancellation, ReportPage);
                    metadata?.ApplyTiff(streams[page], developed.Width, developed.Height);
                    cancellation.ThrowIfCancellationRequested();
                    // Flushing to disk before the page is reported as done means a reported page
                    // is on disk.
                    streams[page].Flush(true);
                    ReportPage(1);
                    continue;
                }
                // Unframed pages copy the shared bitmap so disposing this one leaves it intact for
                // the loop; framed pages render their page from it.
                using var unresized = item.Edit.Frame == FrameMode.None ? sharedBitmap!.Copy() : FrameEngine.Render(sharedBitmap!, item.Metadata, item.Edit, page, 4000);
                // Null at original resolution, in which case the next line falls back to the
                // unresized bitmap.
                using var resized = options.Resolution == ExportResolution.Original ? null : options.Resize(unresized);
                var rendered = resized ?? unresized;
                cancellation.ThrowIfCancellationRequested();
                if (format == ExportFormat.Tiff16)
                {
                    TiffCodec.Write(streams[page], ImageEngine.FromFloatBitmap(rendered), cancellation, ReportPage);
                    metadata?.ApplyTiff(streams[page], rendered.Width, rendered.Height);
                }
                else
                {
                    progress?.Report(new TransferProgress($"encoding {page + 1} / {pages}", .5 + .49 * page / pages, true));
                    using var image = SKImage.FromBitmap(rendered);
                    // A null encode result is turned into an IOException, which leads to the outer
                    // catch and removes the files.
                    using var data = image.Encode(format == ExportFormat.Png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, options.JpegQuality)
                        ?? throw new IOException("image encoding failed");
                    cancellation.ThrowIfCancellationRequested();
                    OutputColor.Write(data, streams[page], format, metadata?.Exif(rendered.Width, rendered.Height));
                }
                cancellation.ThrowIfCancellationRequested();
                streams[page].Flush(true);
                ReportPage(1);
            }
            // Closing and clearing the streams here leaves the finally block nothing to dispose
            // twice.
            foreach (var stream in streams) stream.Dispose();
            streams.Clear();
            progress?.Report(new TransferProgress("complete", 1, false));
            return new(item.Path, outputs.ToArray(), "", metadata?.Warning ?? "");
        }
        catch (Exception error)
        {
            foreach (var stream in streams) stream.Dispose();
            streams.Clear();
            foreach (var path in outputs) { try { File.Delete(path); } catch (IOException) { } }
            // Any failure after cancellation was requested is reported as cancellation, after the
            // partial files are removed; other errors become a result with no files.
            if (error is OperationCanceledException || cancellation.IsCancellationRequested) throw new OperationCanceledException(cancellation);
            return new(item.Path, [], error.Message);
        }
        finally { foreach (var stream in streams) stream.Dispose(); }
    }
}
