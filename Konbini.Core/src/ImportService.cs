namespace Konbini.Core;

/// <summary>
/// One photo found on a card. RelativePath is relative to the scanned root, so the app can send
/// the record back unchanged for the copy.
/// </summary>
public sealed record ImportPhoto(string RelativePath, long Length, DateTime ModifiedUtc);
public sealed record ImportScan(IReadOnlyList<ImportPhoto> Photos);
/// <summary>
/// Copied holds the destination paths the app can open; Failures hold "name: message", one a file.
/// </summary>
public sealed record ImportResult(IReadOnlyList<string> Copied, IReadOnlyList<ImportPhoto> Skipped, IReadOnlyList<string> Failures);

/// <summary>
/// Finds the photos on a memory card and copies the chosen ones into a folder, never overwriting
/// a file that is already there.
/// </summary>
public sealed class ImportService
{
    public ImportScan Scan(string root, CancellationToken token, IProgress<TransferProgress>? progress = null)
    {
        progress?.Report(new TransferProgress("scanning", 0, true));
        // The default attributes to skip leave out hidden entries, such as the "._" companions and
        // ".Trashes" folders a Mac leaves on a card, and inaccessible folders do not stop the walk.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        var photos = new List<ImportPhoto>();
        foreach (var file in new DirectoryInfo(root).EnumerateFiles("*", options))
        {
            token.ThrowIfCancellationRequested();
            if (PhotoReader.Supported(file.Name)) photos.Add(new(Path.GetRelativePath(root, file.FullName), file.Length, file.LastWriteTimeUtc));
        }
        photos.Sort((a, b) => string.CompareOrdinal(a.RelativePath, b.RelativePath));
        return new(photos);
    }

    public async Task<ImportResult> CopyAsync(string root, IReadOnlyList<ImportPhoto> photos, string destination, CancellationToken token, IProgress<TransferProgress>? progress = null)
    {
        Directory.CreateDirectory(destination);
        var copied = new List<string>();
        var skipped = new List<ImportPhoto>();
        var failures = new List<string>();
        // The fraction is by bytes over the scanned lengths; a file that is skipped or fails still
        // counts as done, so the bar reaches the end.
        double total = Math.Max(1, photos.Sum(p => Math.Max(0, p.Length)));
        long before = 0;
        double reported = -1;
        var buffer = new byte[1 << 20];
        for (int i = 0; i < photos.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            var photo = photos[i];
            string name = Path.GetFileName(photo.RelativePath);
            string stage = $"{i + 1} / {photos.Count}: {name}";
            void Report(long bytes, bool force)
            {
                double fraction = Math.Min(1, (before + bytes) / total);
                // At most one line per percent, so a large card does not flood the app.
                if (!force && fraction - reported < .01) return;
                reported = fraction;
                progress?.Report(new TransferProgress(stage, fraction, false));
            }
            Report(0, true);
            string? partial = null;
            try
            {
                string source = Path.Combine(root, photo.RelativePath);
                var info = new FileInfo(source);
                if (!info.Exists) throw new FileNotFoundException("the photo is no longer on the card");
                string stem = Path.GetFileNameWithoutExtension(name), extension = Path.GetExtension(name);
                FileStream? output = null;
                // Tries "name", then "name (2)" and so on, as ExportService names its files. A
                // candidate of the same size is this photo from an earlier import, so it is
                // skipped; any other file is left alone.
                for (int attempt = 1; output is null; attempt++)
                {
                    string path = Path.Combine(destination, stem + (attempt == 1 ? "" : $" ({attempt})") + extension);
                    var existing = new FileInfo(path);
                    if (existing.Exists && existing.Length == info.Length) break;
                    // CreateNew makes the check and the creation one step, so a file appearing in
                    // between is never overwritten.
                    try { output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 16, FileOptions.Asynchronous); partial = path; }
                    catch (IOException) when (File.Exists(path)) { }
                }
                if (output is null) { skipped.Add(photo); continue; }
                await using (output)
                {
                    await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, FileOptions.Asynchronous | FileOptions.SequentialScan);
                    long done = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, token)) > 0)
                    {
                        await output.WriteAsync(buffer.AsMemory(0, read), token);
                        done += read;
                        Report(done, false);
                    }
                    token.ThrowIfCancellationRequested();
                    // Flushed to the disk before success, so the card can be removed once the
                    // reply arrives.
                    output.Flush(true);
                }
                copied.Add(partial!);
                partial = null;
            }
            catch (Exception error)
            {
                // Cleanup errors are ignored so the original error is what gets reported.
                if (partial is not null) { try { File.Delete(partial); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
                if (error is OperationCanceledException || token.IsCancellationRequested) throw new OperationCanceledException(token);
                failures.Add(name + ": " + error.Message);
            }
            finally { before += Math.Max(0, photo.Length); }
        }
        progress?.Report(new TransferProgress("complete", 1, false));
        return new(copied, skipped, failures);
    }
}
